/*
 * Decodes an LZMA stream into a buffer of exactly the caller-given length. Byte 0 holds the packed
 * literal and position parameters, and range-coded data starts at offset 13. Decode keeps adaptive
 * probability tables, a state number and the last four match distances (d1 to d4) across its loop.
 * Each step either decodes a literal or copies earlier output as a match. Rc owns the read cursor
 * and range-coder registers, and LenDec decodes lengths.
 */
using System; using System.IO;

namespace Aoe4Alerts {
static class Lzma {
  const int kNumStates = 12, kMatchMinLen = 2, kEndPosModelIndex = 14, kNumFullDistances = 128, kNumAlignBits = 4;
  /// <summary>
  /// Every probability starts at 1024, which is half of the 11-bit scale used by Rc.Bit.
  /// </summary>
  static ushort[] P(int n){ var a = new ushort[n]; for (int i = 0; i < n; i++) a[i] = 1024; return a; }
  public static byte[] Decode(byte[] src, long outSize){
    if (src.Length < 13 || outSize < 0 || outSize > int.MaxValue) throw new InvalidDataException("lzma header");
    int props = src[0]; if (props >= 9 * 5 * 5) throw new InvalidDataException("lzma props");
    // For example, props 93 gives lc 3, then 10 gives lp 0 and pb 2.
    int lc = props % 9; props /= 9; int lp = props % 5; int pb = props / 5;
    uint dictSize = BitConverter.ToUInt32(src, 1);
    var b = new byte[outSize];
    // Empty output returns before the range coder reads any byte.
    if (outSize == 0) return b;
    var rc = new Rc(src, 13);
    var isMatch = P(kNumStates << 4);
    var isRep = P(kNumStates);
    var isRep0 = P(kNumStates);
    var isRep1 = P(kNumStates);
    var isRep2 = P(kNumStates);
    var isRep0Long = P(kNumStates << 4);
    var litProbs = P(0x300 << (lc + lp));
    var posSlot = P(4 << 6);
    var specPos = P(1 + kNumFullDistances - kEndPosModelIndex);
    var align = P(1 << kNumAlignBits);
    var lenDec = new LenDec();
    var repLenDec = new LenDec();
    uint d1=0,d2=0,d3=0,d4=0; int state=0;
    int posMask = (1 << pb) - 1, lpMask = (1 << lp) - 1;
    long o = 0;
    while (o < outSize) {
      int pos = (int)(o & posMask);
      if (rc.Bit(isMatch, (state << 4) + pos) == 0) {
        int prev = o > 0 ? b[o-1] : 0;
        // Picks a 0x300-entry table from the low lp bits of the position and the top lc bits of
        // the previous byte. With lc 3, lp 0 and prev 0xE5, the base is 0x300*7.
        int litBase = 0x300 * (((int)(o & lpMask) << lc) + (prev >> (8 - lc)));
        int sym = 1;
        // States 7 and up follow a match, so the byte at distance d1 steers the offset 0x100 or
        // 0x200 tables. This lasts until a decoded bit differs from it, and the plain tree then
        // finishes the byte.
        if (state >= 7){
          if (d1 >= o) throw new InvalidDataException("lzma dist");
          int matchByte = b[o - d1 - 1];
          do {
            int mb = (matchByte >> 7) & 1; matchByte <<= 1;
            int bit = rc.Bit(litProbs, litBase + ((1 + mb) << 8) + sym);
            sym = (sym << 1) | bit;
            if (mb != bit) break;
          } while (sym < 0x100);
        }
        while (sym < 0x100) sym = (sym << 1) | rc.Bit(litProbs, litBase + sym);
        b[o++] = (byte)(sym - 0x100);
        // After a literal, states 0-3 go to 0, states 4-9 drop by 3 and states 10-11 drop by 6.
        state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
      } else {
        int len;
        if (rc.Bit(isRep, state) != 0) {
          if (o == 0) throw new InvalidDataException("lzma rep at 0");
          // A short rep copies one byte from distance d1 and skips length decoding.
          if (rc.Bit(isRep0, state) == 0){ if (rc.Bit(isRep0Long, (state << 4) + pos) == 0){ state = state < 7 ? 9 : 11; b[o] = b[o - d1 - 1]; o++; continue; } }
          else {
            uint dist;
            if (rc.Bit(isRep1, state) == 0) dist = d2;
            else { if (rc.Bit(isRep2, state) == 0) dist = d3; else { dist = d4; d4 = d3; } d3 = d2; }
            d2 = d1; d1 = dist;
          }
          len = repLenDec.Decode(rc, pos);
          state = state < 7 ? 8 : 11;
        } else {
          d4 = d3; d3 = d2; d2 = d1;
          len = lenDec.Decode(rc, pos);
          state = state < 7 ? 7 : 10;
          int lenState = len < 3 ? len : 3;
          int slot = rc.Tree(posSlot, lenState << 6, 6);
          if (slot < 4) {
            d1 = (uint)slot;
          } else {
            int n = (slot >> 1) - 1;
            // For slot 9, n is 3 and the base is 24. Three reversed bits are read from specPos at
            // offset 15, giving d1 in 24..31.
            uint dist = (uint)((2 | (slot & 1)) << n);
            if (slot < kEndPosModelIndex) {
              dist += (uint)rc.Reverse(specPos, (int)dist - slot, n);
            } else {
              dist += rc.Direct(n - kNumAlignBits) << kNumAlignBits;
              dist += (uint)rc.Reverse(align, 0, kNumAlignBits);
            }
            d1 = dist;
          }
          // The end marker stops the loop early, and the check after the loop then requires full
          // output.
          if (d1 == 0xFFFFFFFFu) break; // end marker
          if (d1 >= o) throw new InvalidDataException("lzma dist");
        }
        len += kMatchMinLen;
        if (o + len > outSize) throw new InvalidDataException("lzma overrun");
        // d1 is stored minus one, so d1 0 copies the previous byte.
        long from = o - d1 - 1;
        // The copy goes byte by byte so an overlapping source repeats recent output.
        for (int i = 0; i < len; i++) b[o++] = b[from + i];
      }
    }
    if (o != outSize) throw new InvalidDataException("lzma short");
    return b;
  }
  class Rc {
    byte[] b; int pos;
    public uint Range = 0xFFFFFFFFu, Code;
    /// <summary>
    /// The first byte must be zero, and the next four bytes fill Code.
    /// </summary>
    public Rc(byte[] buf, int start){ b = buf; pos = start; if (Next() != 0) throw new InvalidDataException("lzma rc"); for (int i = 0; i < 4; i++) Code = (Code << 8) | Next(); if (Code == Range) throw new InvalidDataException("lzma rc"); }
    uint Next(){ if (pos >= b.Length) throw new InvalidDataException("lzma truncated"); return b[pos++]; }
    void Norm(){ if (Range < (1 << 24)) { Range <<= 8; Code = (Code << 8) | Next(); } }
    /// <summary>
    /// When Code wraps below zero, t becomes all ones, Code is restored and the bit is 0. Otherwise
    /// the bit is 1.
    /// </summary>
    public uint Direct(int n){ uint r = 0; do { Range >>= 1; Code -= Range; uint t = 0u - (Code >> 31); Code += Range & t; Norm(); r = (r << 1) + t + 1; } while (--n > 0); return r; }
    public int Bit(ushort[] p, int i){ uint pr = p[i]; uint bound = (Range >> 11) * pr; int bit; if (Code < bound){ pr += (uint)(((1 << 11) - pr) >> 5); Range = bound; bit = 0; } else { pr -= pr >> 5; Code -= bound; Range -= bound; bit = 1; } p[i] = (ushort)pr; Norm(); return bit; }
    /// <summary>
    /// Reads bits most significant first and strips the leading 1 from the node index.
    /// </summary>
    public int Tree(ushort[] p, int off, int bits){ int m = 1; for (int i = 0; i < bits; i++) m = (m << 1) + Bit(p, off + m); return m - (1 << bits); }
    /// <summary>
    /// Reads bits least significant first into s.
    /// </summary>
    public int Reverse(ushort[] p, int off, int bits){ int m = 1, s = 0; for (int i = 0; i < bits; i++) { int bit = Bit(p, off + m); m = (m << 1) + bit; s |= bit << i; } return s; }
  }
  class LenDec {
    /// <summary>
    /// Lengths 0-7 and 8-15 use 3-bit trees per position state, and 16-271 use one shared 8-bit
    /// tree. The caller adds 2.
    /// </summary>
    readonly ushort[] choice = P(2), low = P(128), mid = P(128), high = P(256);
    public int Decode(Rc rc, int posState){
      if (rc.Bit(choice, 0) == 0) return rc.Tree(low, posState << 3, 3);
      if (rc.Bit(choice, 1) == 0) return 8 + rc.Tree(mid, posState << 3, 3);
      return 16 + rc.Tree(high, 0, 8);
    }
  }
}
}
