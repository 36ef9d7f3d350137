using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Aoe4Alerts {
  class Cancelled : Exception { }

  class Chunk { public string H; public long S; public long R; }
  class FileEntry {
    public string P, H, Z;
    public long S;
    public List<Chunk> C = new List<Chunk>();
    /// <summary>
    /// Sum of chunk sizes; zero when C is empty.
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
    /// Atomically adds n to Done so several workers can report at once; positive progress clears
    /// Problem, and a set Cancel throws Cancelled to unwind the caller.
    /// </summary>
    public void Add(long n) {
      System.Threading.Interlocked.Add(ref Done, n);
      if (n > 0) Problem = null;
      if (Cancel) throw new Cancelled();
    }
  }
}
