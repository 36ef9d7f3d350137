/*
 * Downloads a JSON manifest, replaces each listed file whose size or SHA-256 differs, and then
 * starts the manifest's exe. Main runs Run on a background thread while Window polls the shared
 * Progress every 250 ms to show status lines in two languages, a progress bar and the time left.
 * The worker writes counts and text into Progress, and the window reads them. Closing the window
 * sets Cancel, so the worker's next Add throws Cancelled. The exe is started only if Finished was
 * set before the window closed.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO; using System.Net; using System.Text; using System.Drawing; using System.Diagnostics; using System.Configuration; using System.Security.Cryptography;

namespace Aoe4Alerts {
  class Cancelled : Exception { }

  /// <summary>
  /// S is the count of bytes read from the stream for this chunk, H is the lowercase hex SHA-256
  /// the decoded bytes must match, and R is handed to Lzma.Decode.
  /// </summary>
  class Chunk { public string H; public long S; public long R; }
  class FileEntry {
    public string P, H, Z;
    public long S;
    public List<Chunk> C = new List<Chunk>();
    /// <summary>
    /// Sums the bytes to download for this file, which Run adds into Total.
    /// </summary>
    public long Packed { get { long n = 0; foreach (Chunk c in C) n += c.S; return n; } }
  }
  class Manifest {
    public string Version, Exe, Json;
    public FileEntry Launcher;
    public List<FileEntry> Files = new List<FileEntry>();
  }

  class Progress {
    public long Total, Done;
    public volatile string LineEn = "", LineAr = "";
    public volatile bool Cancel, Finished;
    public Exception Error;
    public volatile string Problem;
    public DateTime T0 = DateTime.Now;

    /// <summary>
    /// n is negative when Retry rolls back a failed try, and any positive n clears the shown
    /// problem. Every call is also a point where cancellation is checked.
    /// </summary>
    public void Add(long n) {
      Interlocked.Add(ref Done, n);
      if (n > 0) Problem = null;
      if (Cancel) throw new Cancelled();
    }
  }

  static class Launcher {
    [STAThread] static void Main() {
      var p = new Progress(); string dir = AppDomain.CurrentDomain.BaseDirectory; Manifest m = null;
      var t = new Thread(() => m = Run(p, ConfigurationManager.AppSettings["Manifest"], dir)) { IsBackground = true }; t.Start();
      Application.Run(new Window(p));
      // m is read only after Join, once the worker has assigned it.
      if (p.Finished) { t.Join(); Process.Start(Path.Combine(dir, m.Exe)); }
    }

    /// <summary>
    /// Brings every file of the manifest at url up to date under dir; the outcome is left in p.
    /// </summary>
    public static Manifest Run(Progress p, string url, string dir) {
      Manifest m = null;
      try {
        p.LineEn = "Checking for updates"; p.LineAr = "جارٍ البحث عن التحديثات";
        m = Retry(p, () => new JavaScriptSerializer().Deserialize<Manifest>(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url)));
        var all = new List<FileEntry>(m.Files); if (m.Launcher != null) all.Add(m.Launcher);
        // Files that already match are skipped, so Total counts only what this run downloads.
        var todo = all.FindAll(f => !Current(Path.Combine(dir, f.P), f));
        foreach (FileEntry f in todo) p.Total += f.Packed;
        for (int i = 0; i < todo.Count; i++) {
          p.LineEn = string.Format("Downloading {0} ({1} of {2}) of version {3}", todo[i].P, i + 1, todo.Count, m.Version);
          p.LineAr = string.Format("جارٍ تنزيل {0} ({1} من {2}) من الإصدار {3}", todo[i].P, i + 1, todo.Count, m.Version);
          // Z resolves against the manifest URL, so a url ending in /v/manifest.json with Z
          // "a.bin" gives /v/a.bin.
          Get(p, new Uri(new Uri(url), todo[i].Z), Path.Combine(dir, todo[i].P), todo[i]);
        }
        p.LineEn = "Starting " + m.Exe; p.LineAr = "جارٍ تشغيل " + m.Exe;
        p.Finished = true;
      } catch (Cancelled) { } catch (Exception e) { p.Error = e; }
      return m;
    }

    /// <summary>
    /// A connection problem gives back what the failed try counted, shows its message and tries again
    /// after a short wait; Add throws Cancelled once Cancel is set.
    /// </summary>
    static T Retry<T>(Progress p, Func<T> f) {
      // d0 is taken once, so each rollback returns to the same count: if Done was 100 and a try
      // read 40 before failing, Add(-40) restores 100 and the retry does not count those bytes
      // twice.
      for (long d0 = p.Done;;)
        try { return f(); } catch (WebException e) {
          p.Add(d0 - p.Done); p.Problem = e.Message;
          // Waits 20 × 100 ms = 2 s, checking for cancellation every 100 ms.
          for (int i = 0; i < 20; i++) { Thread.Sleep(100); p.Add(0); }
        }
    }

    static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// The size check comes first so a file that surely differs is not hashed.
    /// </summary>
    static bool Current(string path, FileEntry f) {
      if (!File.Exists(path) || new FileInfo(path).Length != f.S) return false;
      using (var s = File.OpenRead(path)) return Hex(SHA256.Create().ComputeHash(s)) == f.H;
    }

    /// <summary>
    /// Moves the old file aside, since a running exe can be renamed but not overwritten, then writes
    /// the new one chunk by chunk as it is read.
    /// </summary>
    static void Get(Progress p, Uri z, string path, FileEntry f) {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Any earlier .old is deleted first, because File.Move fails if the target exists.
      if (File.Exists(path)) { File.Delete(path + ".old"); File.Move(path, path + ".old"); }
      Retry(p, () => {
        // File.Create truncates, so each retry rewrites the file from the start. With no chunks,
        // no request is made and the file is left empty.
        using (var w = File.Create(path)) using (var r = f.C.Count > 0 ? new WebClient().OpenRead(z) : null)
          foreach (Chunk c in f.C) {
            var b = new byte[c.S];
            for (int k = 0, j; k < b.Length; k += j) {
              // Turning a read failure into a WebException makes Retry restart the whole file.
              try { j = r.Read(b, k, b.Length - k); } catch (IOException e) { throw new WebException(e.Message, e); }
              if (j == 0) throw new WebException("The connection was closed early.");
              p.Add(j);
            }
            b = Lzma.Decode(b, c.R);
            // Retry does not catch this, so bad data ends Run with Error set.
            if (Hex(SHA256.Create().ComputeHash(b)) != c.H) throw new InvalidDataException("Wrong data in " + f.P);
            w.Write(b, 0, b.Length);
          }
        return true;
      });
    }
  }

  class Window : Form {
    Progress p; Label en = L(), ar = L(), info = L();
    ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Maximum = 1000 };
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
    static Label L() { return new Label { Dock = DockStyle.Top, Height = 26 }; }

    public Window(Progress p) {
      this.p = p; Text = "Launcher"; ClientSize = new Size(480, 140); ar.RightToLeft = RightToLeft.Yes;
      var cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom }; cancel.Click += (s, e) => Close();
      Controls.AddRange(new Control[] { info, bar, ar, en, cancel });
      FormClosed += (s, e) => p.Cancel = true;
      timer.Tick += Tick; timer.Start();
    }

    void Tick(object s, EventArgs e) {
      en.Text = p.LineEn; ar.Text = p.LineAr;
      long done = p.Done, total = p.Total; double mb = 1 << 20, secs = (DateTime.Now - p.T0).TotalSeconds;
      // The bar is scaled to 0–1000, so 3 MB done of 12 MB gives 250.
      bar.Value = total > 0 ? (int)(1000 * done / total) : 0;
      info.Text = p.Problem ?? string.Format("{0:0.0} of {1:0.0} MB, {2} left", done / mb, total / mb,
        done > 0 ? TimeSpan.FromSeconds((int)(secs * (total - done) / done)).ToString() : "?");
      // The timer stops before the modal box, so later ticks cannot open more boxes while it is
      // shown.
      if (p.Error != null) { timer.Stop(); MessageBox.Show(p.Error.Message, Text); Close(); }
      else if (p.Finished) Close();
    }
  }
}
