/*
 * Finds volumes on a raw device stream and describes each one's geometry. A boot sector at byte 0
 * is tried first, since unpartitioned media start there; otherwise the MBR table is read and, when
 * it holds a protective entry, the GPT entry array as well. Every candidate start is passed to
 * Probe, which recognizes exFAT, NTFS and FAT32 boot sectors, and ReadAt serves all these reads,
 * returning null instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RatownikDanych.Core
{
    public enum FsKind { Unknown, ExFat, Fat32, Ntfs }

    public class VolumeInfo
    {
        /// <summary>
        /// Offsets and lengths are absolute byte positions on the device; ClusterCount and
        /// RootCluster are cluster numbers.
        /// </summary>
        public long Start, Length, FatOffset, FatLength, HeapOffset, ClusterCount, RootCluster;
        public FsKind Fs = FsKind.Unknown;
        public int BytesPerSector = 512, ClusterSize = 4096;
        public string Label = "";

        /// <summary>
        /// Cluster numbering starts at 2, so with HeapOffset at 1 MiB and 4096-byte clusters,
        /// cluster 5 lies at 1 MiB + 12288.
        /// </summary>
        public long ClusterToOffset(long c) { return HeapOffset + (c - 2) * ClusterSize; }
        public long OffsetToCluster(long off) { return (off - HeapOffset) / ClusterSize + 2; }
        public bool IsClusterAligned(long off) { return off >= HeapOffset && (off - HeapOffset) % ClusterSize == 0; }

        public string FsName
        {
            get
            {
                switch (Fs)
                {
                    case FsKind.ExFat: return "exFAT";
                    case FsKind.Fat32: return "FAT32";
                    case FsKind.Ntfs: return "NTFS";
                    default: return L.S("nieznany", "unknown");
                }
            }
        }
    }

    public static class Volumes
    {
        /// <summary>
        /// Znajduje woluminy. Gołe nośniki, karty i dyski danych są sformatowane bez tablicy partycji –
        /// sektor rozruchowy zaczyna się od razu w bajcie 0 i właśnie ten przypadek jest najważniejszy.
        /// Dla dysków systemowych szuka się MBR/GPT.
        /// </summary>
        public static List<VolumeInfo> Detect(Stream s, long total)
        {
            var r = new List<VolumeInfo>();
            byte[] first = ReadAt(s, 0, 512);
            if (first == null) return r;

            // A recognized boot sector at byte 0 makes the device a single volume and its
            // partition table is not read.
            VolumeInfo same = Probe(s, 0, total);
            if (same != null) { r.Add(same); return r; }

            // Without the 0x55 0xAA boot signature, sector 0 is not treated as an MBR and no
            // volumes are reported.
            if (first[510] != 0x55 || first[511] != 0xAA) return r;
            var starts = new List<long[]>();
            bool gpt = false;
            for (int i = 0; i < 4; i++)
            {
                // Four 16-byte MBR entries start at byte 446, with type at +4, first sector at +8
                // and sector count at +12; 512-byte sectors are assumed.
                int o = 446 + i * 16;
                byte type = first[o + 4];
                uint lba = BitConverter.ToUInt32(first, o + 8), cnt = BitConverter.ToUInt32(first, o + 12);
                // Type 0xEE is the GPT protective entry, whose real partitions are listed in the
                // GPT.
                if (type == 0xEE) { gpt = true; continue; }
                if (type != 0 && lba > 0) starts.Add(new long[] { (long)lba * 512, (long)cnt * 512 });
            }
            if (gpt)
            {
                // The GPT header sits in sector 1 and gives the entry array's sector (72), entry
                // count (80) and entry size (84); at most 16 KiB of entries are read. An entry size
                // under the 128 bytes that GPT requires marks a damaged header, whose entries are
                // not read.
                byte[] hdr = ReadAt(s, 512, 512);
                if (hdr != null && System.Text.Encoding.ASCII.GetString(hdr, 0, 8) == "EFI PART")
                {
                    long arr = BitConverter.ToInt64(hdr, 72);
                    int n = BitConverter.ToInt32(hdr, 80), es = BitConverter.ToInt32(hdr, 84);
                    byte[] p = ReadAt(s, arr * 512, Math.Min(n * es, 16384));
                    if (p != null && es >= 128)
                        for (int i = 0; i + es <= p.Length; i += es)
                        {
                            // Each entry holds first and last sectors at 32 and 40, both
                            // inclusive: 2048 to 4095 gives 2048 sectors, 1 MiB.
                            long a = BitConverter.ToInt64(p, i + 32), z = BitConverter.ToInt64(p, i + 40);
                            bool nonEmpty = false;
                            // An all-zero type GUID in the first 16 bytes marks an unused entry.
                            for (int k = 0; k < 16; k++) if (p[i + k] != 0) { nonEmpty = true; break; }
                            if (nonEmpty && a > 0 && z >= a) starts.Add(new long[] { a * 512, (z - a + 1) * 512 });
                        }
                }
            }
            // Partitions with an unrecognized boot sector are still returned as Unknown so they
            // remain visible.
            foreach (long[] st in starts)
            {
                VolumeInfo v = Probe(s, st[0], st[1]);
                if (v != null) r.Add(v);
                else r.Add(new VolumeInfo { Start = st[0], Length = st[1], Fs = FsKind.Unknown });
            }
            return r;
        }

        /// <summary>
        /// Returns null when the sector is unreadable or matches none of the three file systems.
        /// </summary>
        private static VolumeInfo Probe(Stream s, long start, long length)
        {
            byte[] b = ReadAt(s, start, 512);
            if (b == null) return null;
            string oem = System.Text.Encoding.ASCII.GetString(b, 3, 8);
            if (oem == "EXFAT   ")
            {
                var v = new VolumeInfo { Start = start, Fs = FsKind.ExFat };
                // exFAT stores sector and cluster sizes as powers of two: 9 and 3 give 512-byte
                // sectors and 4096-byte clusters.
                v.BytesPerSector = 1 << b[108];
                v.ClusterSize = v.BytesPerSector * (1 << b[109]);
                v.Length = BitConverter.ToInt64(b, 72) * v.BytesPerSector;
                // These boot sector fields count sectors from the volume start, so each is scaled
                // and offset by start.
                v.FatOffset = start + BitConverter.ToUInt32(b, 80) * v.BytesPerSector;
                v.FatLength = BitConverter.ToUInt32(b, 84) * v.BytesPerSector;
                v.HeapOffset = start + BitConverter.ToUInt32(b, 88) * v.BytesPerSector;
                v.ClusterCount = BitConverter.ToUInt32(b, 92);
                v.RootCluster = BitConverter.ToUInt32(b, 96);
                return v;
            }
            if (oem == "NTFS    ")
            {
                var v = new VolumeInfo { Start = start, Fs = FsKind.Ntfs };
                v.BytesPerSector = BitConverter.ToUInt16(b, 11);
                int spc = b[13];
                int perCluster = spc > 128 ? 1 << (256 - spc) : spc;
                v.ClusterSize = v.BytesPerSector * perCluster;
                v.Length = BitConverter.ToInt64(b, 40) * v.BytesPerSector;
                // HeapOffset is the volume start for NTFS, as its clusters count from the start of
                // the volume.
                v.HeapOffset = start;
                v.ClusterCount = v.Length / Math.Max(1, v.ClusterSize);
                return v;
            }
            // FAT32 has no OEM marker to test, so the type text at 82 plus the boot signature
            // identify it.
            if (b[510] == 0x55 && b[511] == 0xAA && System.Text.Encoding.ASCII.GetString(b, 82, 5) == "FAT32")
            {
                var v = new VolumeInfo { Start = start, Fs = FsKind.Fat32 };
                v.BytesPerSector = BitConverter.ToUInt16(b, 11);
                int spc = b[13];
                v.ClusterSize = v.BytesPerSector * spc;
                int rsvd = BitConverter.ToUInt16(b, 14);
                int fats = b[16];
                // The 16-bit total sector count is zero on large volumes, which use the 32-bit
                // field at 32.
                long tsec = BitConverter.ToUInt16(b, 19);
                if (tsec == 0) tsec = BitConverter.ToUInt32(b, 32);
                long fsz = BitConverter.ToUInt32(b, 36);
                v.Length = tsec * v.BytesPerSector;
                v.FatOffset = start + (long)rsvd * v.BytesPerSector;
                v.FatLength = fsz * v.BytesPerSector;
                // Data follows the reserved sectors and all FAT copies: 32 reserved sectors and
                // two 1000-sector FATs put the heap 2032 sectors in.
                v.HeapOffset = start + (rsvd + fats * fsz) * v.BytesPerSector;
                v.ClusterCount = (tsec - rsvd - fats * fsz) / spc;
                v.RootCluster = BitConverter.ToUInt32(b, 44);
                v.Label = System.Text.Encoding.ASCII.GetString(b, 71, 11).Trim();
                return v;
            }
            return null;
        }

        /// <summary>
        /// Makes one Read call; a short read or any exception, such as seeking outside the stream,
        /// yields null, so callers test for null instead of catching.
        /// </summary>
        public static byte[] ReadAt(Stream s, long off, int len)
        {
            try
            {
                var b = new byte[len];
                s.Position = off;
                int got = s.Read(b, 0, len);
                return got == len ? b : null;
            }
            catch { return null; }
        }
    }
}
