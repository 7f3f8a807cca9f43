/*
 * Gives random access to the bytes of the window from off to off+cap of a stream, served from a 1
 * MB buffer that is refilled on a miss. Byte returns -1 past the cap or on a failed or short read,
 * and Bytes returns null when any requested byte is unavailable.
 */
using System;
using System.IO;

namespace RatownikDanych.Core
{
    // Chunked reader for carved-file measurement, with bounds check.
    class BufReader
    {
        Stream s;
        long off, cap;
        byte[] buf = new byte[1 << 20];
        long bufStart = -1;
        int bufLen;
        public BufReader(Stream s, long off, long cap) { this.s = s; this.off = off; this.cap = cap; }
        public int Byte(long p)
        {
            if (p < 0 || p >= cap) return -1;
            if (bufStart < 0 || p < bufStart || p >= bufStart + bufLen)
            {
                // Refills start at the 4096-aligned position at or below p, so nearby lower
                // offsets stay cached.
                bufStart = p - p % 4096;
                int want = (int)Math.Min(buf.Length, cap - bufStart);
                try { s.Position = off + bufStart; bufLen = s.Read(buf, 0, want); }
                catch { bufLen = 0; }
                if (bufLen <= 0 || p >= bufStart + bufLen) return -1;
            }
            return buf[p - bufStart];
        }
        public byte[] Bytes(long p, int n)
        {
            var r = new byte[n];
            for (int i = 0; i < n; i++)
            {
                int b = Byte(p + i);
                if (b < 0) return null;
                r[i] = (byte)b;
            }
            return r;
        }
    }
}
