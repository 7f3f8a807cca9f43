/*
 * Finds FAT32 and exFAT directory entries, in use and deleted, anywhere in a chunk of the source,
 * and follows a file's cluster chain in the FAT. Directories hold 32-byte entries at cluster
 * starts, so every 32-byte step of the volume's cluster heap is tested. A FAT32 file is a short
 * entry (first byte 0xE5 once deleted) with its long-name parts stored just before it; an exFAT
 * file is a set of a file entry, a stream extension and name entries, whose type bit 0x80 is
 * cleared on deletion. Each candidate must pass the format's own checks (attributes, cluster
 * range, size, dates, checksums) before it becomes a DirEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RatownikDanych.Core
{
    public class DirEntry
    {
        public string Name;
        public long Size, FirstCluster;
        public bool IsDir, InUse;
        public VolumeInfo Volume;
        public DateTime? Modified, Created;
        /// <summary>
        /// Absolute offset of the entry (the short entry, or the exFAT file entry) on the source.
        /// </summary>
        public long EntryOffset;
        /// <summary>
        /// exFAT: the clusters are contiguous and the FAT holds no chain for them.
        /// </summary>
        public bool NoFatChain;
    }

    public static class DirScan
    {
        public static void ScanFat32(byte[] buf, int read, int analyze, long pos, VolumeInfo v, List<DirEntry> entries)
        {
            foreach (int bo in Slots(read, analyze, pos, v))
            {
                byte first = buf[bo], attr = buf[bo + 11];
                if (first == 0 || first == (byte)'.' || attr == 0x0F || (attr & 0xC8) != 0) continue;
                if (!ShortName(buf, bo)) continue;
                long cluster = (BitConverter.ToUInt16(buf, bo + 20) << 16) | BitConverter.ToUInt16(buf, bo + 26);
                long size = BitConverter.ToUInt32(buf, bo + 28);
                bool dir = (attr & 0x10) != 0;
                if (!ClusterOk(v, cluster, size) || size > v.Length || (dir && size != 0)) continue;
                DateTime? mod = Dos(BitConverter.ToUInt16(buf, bo + 24), BitConverter.ToUInt16(buf, bo + 22), 0);
                if (mod == null) continue;
                entries.Add(new DirEntry
                {
                    Name = LongName(buf, bo) ?? ShortText(buf, bo),
                    Size = size, FirstCluster = cluster, IsDir = dir, InUse = first != 0xE5, Volume = v,
                    Modified = mod, Created = Dos(BitConverter.ToUInt16(buf, bo + 16), BitConverter.ToUInt16(buf, bo + 14), buf[bo + 13]),
                    EntryOffset = pos + bo
                });
            }
        }

        public static void ScanExFat(byte[] buf, int read, int analyze, long pos, VolumeInfo v, List<DirEntry> entries)
        {
            foreach (int bo in Slots(read, analyze, pos, v))
            {
                byte type = buf[bo];
                if ((type & 0x7F) != 0x05) continue;
                int count = buf[bo + 1];
                if (count < 2 || count > 18 || bo + (count + 1) * 32 > read) continue;
                int st = bo + 32;
                // The whole set shares the in-use bit, and the stream and name entries follow.
                if (buf[st] != (0x40 | (type & 0x80))) continue;
                bool bad = false;
                for (int i = 2; i <= count; i++) if (buf[bo + i * 32] != (0x41 | (type & 0x80))) bad = true;
                if (bad || Checksum(buf, bo, count) != BitConverter.ToUInt16(buf, bo + 2)) continue;
                int nameLen = buf[st + 3];
                long cluster = BitConverter.ToUInt32(buf, st + 20);
                long size = BitConverter.ToInt64(buf, st + 24);
                if (nameLen == 0 || nameLen > (count - 1) * 15 || size < 0 || size > v.Length || !ClusterOk(v, cluster, size)) continue;
                var name = new StringBuilder();
                for (int i = 2; i <= count; i++) name.Append(Encoding.Unicode.GetString(buf, bo + i * 32 + 2, 30));
                entries.Add(new DirEntry
                {
                    Name = name.ToString(0, nameLen), Size = size, FirstCluster = cluster,
                    IsDir = (buf[bo + 4] & 0x10) != 0, InUse = (type & 0x80) != 0, Volume = v,
                    Created = Dos(BitConverter.ToUInt16(buf, bo + 10), BitConverter.ToUInt16(buf, bo + 8), buf[bo + 20]),
                    Modified = Dos(BitConverter.ToUInt16(buf, bo + 14), BitConverter.ToUInt16(buf, bo + 12), buf[bo + 21]),
                    EntryOffset = pos + bo, NoFatChain = (buf[st + 1] & 2) != 0
                });
            }
        }

        /// <summary>
        /// The file's clusters in order, as far as the FAT links them, for at most size bytes; a
        /// free, reserved or out-of-range link ends the list early. Null when the first cluster
        /// lies outside the volume.
        /// </summary>
        public static List<long> FatChain(Stream s, VolumeInfo v, long firstCluster, long size)
        {
            if (firstCluster < 2 || firstCluster > v.ClusterCount + 1) return null;
            long need = Math.Max(1, (size + v.ClusterSize - 1) / v.ClusterSize);
            var chain = new List<long> { firstCluster };
            byte[] fat = null;
            long fatAt = -1;
            long c = firstCluster;
            while (chain.Count < need)
            {
                long at = v.FatOffset + c * 4;
                if (fat == null || at < fatAt || at + 4 > fatAt + fat.Length)
                {
                    fatAt = at - at % 4096;
                    fat = Volumes.ReadAt(s, fatAt, 4096);
                    if (fat == null) break;
                }
                long next = BitConverter.ToUInt32(fat, (int)(at - fatAt));
                if (v.Fs == FsKind.Fat32) next &= 0x0FFFFFFF;
                if (next < 2 || next > v.ClusterCount + 1) break;
                chain.Add(next);
                c = next;
            }
            return chain;
        }

        /// <summary>
        /// Buffer offsets of the 32-byte slots of v's cluster heap that start within the analysed
        /// part of the chunk and end within the bytes read.
        /// </summary>
        static IEnumerable<int> Slots(int read, int analyze, long pos, VolumeInfo v)
        {
            long from = Math.Max(pos, v.HeapOffset);
            from += (32 - (from - v.HeapOffset) % 32) % 32;
            long to = Math.Min(pos + analyze, v.Start + v.Length);
            for (long off = from; off < to; off += 32)
                if (off - pos + 32 <= read) yield return (int)(off - pos);
        }

        static bool ClusterOk(VolumeInfo v, long cluster, long size)
        {
            return cluster == 0 ? size == 0 : cluster >= 2 && cluster <= v.ClusterCount + 1;
        }

        /// <summary>
        /// FAT date and time words; null when the fields do not form a real date.
        /// </summary>
        static DateTime? Dos(int date, int time, int tenMs)
        {
            int y = 1980 + (date >> 9), mo = (date >> 5) & 15, d = date & 31, h = time >> 11, mi = (time >> 5) & 63, sec = (time & 31) * 2;
            if (mo < 1 || mo > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo) || h > 23 || mi > 59 || sec > 59 || tenMs > 199) return null;
            return new DateTime(y, mo, d, h, mi, sec).AddMilliseconds(tenMs * 10);
        }

        static bool ShortName(byte[] b, int bo)
        {
            const string bad = "\"*+,./:;<=>?[\\]|";
            for (int i = 0; i < 11; i++)
            {
                byte c = b[bo + i];
                if (i == 0 && c == 0xE5) continue;
                if (c < 0x20 || c == 0x7F || bad.IndexOf((char)c) >= 0) return false;
            }
            return b[bo] != (byte)' ';
        }

        /// <summary>
        /// NAME.EXT from the 8.3 fields, lower-cased where the NT flags say so; a deleted entry's
        /// lost first character shows as '_'.
        /// </summary>
        static string ShortText(byte[] b, int bo)
        {
            string n = Encoding.ASCII.GetString(b, bo, 8).TrimEnd(), e = Encoding.ASCII.GetString(b, bo + 8, 3).TrimEnd();
            if (b[bo] == 0xE5) n = "_" + n.Substring(1);
            if ((b[bo + 12] & 0x08) != 0) n = n.ToLowerInvariant();
            if ((b[bo + 12] & 0x10) != 0) e = e.ToLowerInvariant();
            return e.Length > 0 ? n + "." + e : n;
        }

        /// <summary>
        /// Joins the long-name parts stored before the short entry, nearest first. Their checksum
        /// must fit the short name.
        /// </summary>
        static string LongName(byte[] b, int bo)
        {
            var sb = new StringBuilder();
            int sum = -1;
            bool last = false;
            for (int o = bo - 32; o >= 0 && !last && b[o + 11] == 0x0F && b[o + 26] == 0 && b[o + 27] == 0; o -= 32)
            {
                if (sum >= 0 && b[o + 13] != sum) return null;
                sum = b[o + 13];
                if (b[bo] != 0xE5 && (b[o] & 0x1F) != (bo - o) / 32) return null;
                last = b[bo] != 0xE5 && (b[o] & 0x40) != 0;
                sb.Append(Encoding.Unicode.GetString(b, o + 1, 10)).Append(Encoding.Unicode.GetString(b, o + 14, 12)).Append(Encoding.Unicode.GetString(b, o + 28, 4));
            }
            if (sum < 0) return null;
            string s = sb.ToString();
            int end = s.IndexOf('\0');
            if (end >= 0) s = s.Substring(0, end);
            if (s.Length == 0) return null;
            // A deleted entry lost its first byte; a generated short name begins with the long
            // name's first character upper-cased, or '_' for one outside ASCII.
            int c = b[bo] != 0xE5 ? b[bo] : s[0] > 0x7F ? '_' : char.ToUpperInvariant(s[0]);
            for (int i = 1; i < 11; i++) c = (((c & 1) << 7) + (c >> 1) + b[bo + i]) & 0xFF;
            return c == sum ? s : null;
        }

        /// <summary>
        /// exFAT entry-set checksum, taken with the in-use bit set in every type byte, so a deleted
        /// set checks against the value written while it was in use.
        /// </summary>
        static int Checksum(byte[] b, int bo, int count)
        {
            int sum = 0;
            for (int i = 0; i < (count + 1) * 32; i++)
            {
                if (i == 2 || i == 3) continue;
                int x = i % 32 == 0 ? b[bo + i] | 0x80 : b[bo + i];
                sum = (((sum & 1) != 0 ? 0x8000 : 0) + (sum >> 1) + x) & 0xFFFF;
            }
            return sum;
        }
    }
}
