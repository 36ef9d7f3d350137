/*
 * Checks the updater's unpacking, its progress counting and full update runs against a manifest
 * written to a temp folder and read through a file URI. Serve builds the manifest and a pack file
 * of two copies of Packed. The update tests call Launcher.Run on that manifest with a fresh
 * Progress, then inspect Progress and the install folder. The retry test runs Launcher.Run on its
 * own thread, polls Progress.Problem, then sets Cancel and joins the thread.
 */
using System; using System.IO; using System.Linq; using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace Aoe4Alerts {
public class Tests {
  // lzma.compress(Data, format=lzma.FORMAT_ALONE) from Python: literals, then repeats.
  internal static readonly byte[] Data = System.Text.Encoding.ASCII.GetBytes("abcabcabcabc, hello hello hello!");
  /// <summary>
  /// Packed holds Data compressed as the comment above says; the tests only compare what
  /// Lzma.Decode returns against Data.
  /// </summary>
  internal static readonly byte[] Packed = Convert.FromBase64String("XQAAgAD//////////wAwmIin6lnxegIQ+mbq1aSj5+f///OpgAA=");

  [Fact] public void LzmaDecodes() {
    Assert.Equal(Data, Lzma.Decode(Packed, Data.Length));
    // Only the first 20 bytes of the stream must be rejected as cut short, and so must a request
    // for one byte more than Data holds.
    Assert.Throws<InvalidDataException>(() => Lzma.Decode(Packed.Take(20).ToArray(), Data.Length));
    Assert.Throws<InvalidDataException>(() => Lzma.Decode(Packed, Data.Length + 1));
  }

  [Fact] public void ProgressAdd() {
    var p = new Progress { Problem = "x" };
    // Add(-1) then Add(2) leaves Done at 1, so negative counts take progress back; only the
    // positive call clears Problem.
    p.Add(-1); Assert.Equal("x", p.Problem);
    p.Add(2); Assert.Null(p.Problem); Assert.Equal(1, p.Done);
    // Once Cancel is set, even Add(0) throws Cancelled.
    p.Cancel = true; Assert.Throws<Cancelled>(() => p.Add(0));
  }

  static string Hex(byte[] b) { return BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

  // A file of two chunks in a subfolder, an empty file and a launcher entry, served from a folder.
  static string Serve(string root, string chunkHash) {
    // Each chunk is one copy of Packed: S is its packed size, R its unpacked size, and H the given
    // hash, so a wrong hash makes every chunk fail.
    Func<Chunk> c = () => new Chunk { H = chunkHash, S = Packed.Length, R = Data.Length };
    var m = new Manifest { Version = "2", Exe = "sub/a.bin", Launcher = new FileEntry { P = "L.exe", S = 32, H = Hex(Data), Z = "d.lzma", C = { c() } } };
    m.Files.Add(new FileEntry { P = "sub/a.bin", S = 64, H = Hex(Data.Concat(Data).ToArray()), Z = "d.lzma", C = { c(), c() } });
    // e.txt has no chunks and names a pack that is never written, yet the run is expected to leave
    // it as an empty file.
    m.Files.Add(new FileEntry { P = "e.txt", S = 0, H = Hex(new byte[0]), Z = "missing" });
    Directory.CreateDirectory(root);
    File.WriteAllBytes(Path.Combine(root, "d.lzma"), Packed.Concat(Packed).ToArray());
    File.WriteAllText(Path.Combine(root, "manifest.json"), new JavaScriptSerializer().Serialize(m));
    return new Uri(Path.Combine(root, "manifest.json")).AbsoluteUri;
  }

  [Fact] public void UpdateFetchesWhatIsNotCurrent() {
    string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), dir = Path.Combine(root, "install");
    string url = Serve(root, Hex(Data));
    Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "L.exe"), "old");
    var p = new Progress();
    Assert.Equal("sub/a.bin", Launcher.Run(p, url, dir).Exe);
    // Total counts three packed chunks, one for the launcher and two for sub/a.bin, so it is 3 *
    // Packed.Length; e.txt adds nothing.
    Assert.True(p.Finished); Assert.Null(p.Error); Assert.Equal(3 * Packed.Length, p.Total); Assert.Equal(p.Total, p.Done);
    Assert.Equal(Data.Concat(Data), File.ReadAllBytes(Path.Combine(dir, "sub/a.bin")));
    Assert.Equal(Data, File.ReadAllBytes(Path.Combine(dir, "L.exe")));
    Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "L.exe.old")));
    Assert.Empty(File.ReadAllBytes(Path.Combine(dir, "e.txt")));
    // A second run over the now current folder is expected to fetch nothing, so Total stays 0.
    p = new Progress(); Launcher.Run(p, url, dir);
    Assert.True(p.Finished); Assert.Equal(0, p.Total);
  }

  [Fact] public void WrongChunkHashIsAnError() {
    string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    var p = new Progress();
    Launcher.Run(p, Serve(root, Hex(new byte[1])), Path.Combine(root, "install"));
    // A hash mismatch is expected to end in Error rather than a retry, unlike the connection cases
    // below.
    Assert.IsType<InvalidDataException>(p.Error); Assert.False(p.Finished);
  }

  // Nothing behind the address, then packed data cut short: what was counted is given back.
  [Fact] public void ConnectionProblemRetriesUntilCancel() {
    string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), cut = Serve(root, Hex(Data));
    File.WriteAllBytes(Path.Combine(root, "d.lzma"), Packed);
    foreach (string url in new[] { new Uri(root + "/none.json").AbsoluteUri, cut }) {
      var p = new Progress();
      var t = new Thread(() => Launcher.Run(p, url, Path.Combine(root, "install")));
      t.Start();
      // Waits up to about 5 seconds (100 × 50 ms) for a problem to be reported.
      for (int i = 0; i < 100 && p.Problem == null; i++) Thread.Sleep(50);
      Assert.NotNull(p.Problem); Assert.Equal(0, p.Done);
      p.Cancel = true; Assert.True(t.Join(5000));
      Assert.Null(p.Error); Assert.False(p.Finished);
    }
  }
}
}
