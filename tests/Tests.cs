using System; using System.IO; using System.Linq;
using Xunit;

namespace Aoe4Alerts {
public class Tests {
  // lzma.compress(Data, format=lzma.FORMAT_ALONE) from Python: literals, then repeats.
  internal static readonly byte[] Data = System.Text.Encoding.ASCII.GetBytes("abcabcabcabc, hello hello hello!");
  internal static readonly byte[] Packed = Convert.FromBase64String("XQAAgAD//////////wAwmIin6lnxegIQ+mbq1aSj5+f///OpgAA=");

  [Fact] public void LzmaDecodes() {
    Assert.Equal(Data, Lzma.Decode(Packed, Data.Length));
    Assert.Throws<InvalidDataException>(() => Lzma.Decode(Packed.Take(20).ToArray(), Data.Length));
    Assert.Throws<InvalidDataException>(() => Lzma.Decode(Packed, Data.Length + 1));
  }

  [Fact] public void ProgressAdd() {
    var p = new Progress { Problem = "x" };
    p.Add(-1); Assert.Equal("x", p.Problem);
    p.Add(2); Assert.Null(p.Problem); Assert.Equal(1, p.Done);
    p.Cancel = true; Assert.Throws<Cancelled>(() => p.Add(0));
  }
}
}
