using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RatownikDanych.Core;
using Xunit;

namespace RatownikDanych.Tests
{
    public class DirScanTests
    {
        static readonly VolumeInfo Vol = new VolumeInfo { Start = 0, Length = 1 << 20, HeapOffset = 4096, ClusterSize = 4096, ClusterCount = 200 };

        // A deleted FAT32 file "Zdjęcie.txt": one long-name part, then its short entry.
        static byte[] Fat32Pair(int cluster, int month)
        {
            var b = new byte[64];
            byte[] shortName = Encoding.ASCII.GetBytes("ZDJCIE~1TXT");
            int sum = 0;
            foreach (byte c in shortName) sum = (((sum & 1) << 7) + (sum >> 1) + c) & 0xFF;
            string name = "Zdjęcie.txt\0";
            b[0] = 0xE5; b[11] = 0x0F; b[13] = (byte)sum;
            for (int i = 0; i < 13; i++)
            {
                char ch = i < name.Length ? name[i] : '\uFFFF';
                int at = i < 5 ? 1 + 2 * i : i < 11 ? 14 + 2 * (i - 5) : 28 + 2 * (i - 11);
                BitConverter.GetBytes(ch).CopyTo(b, at);
            }
            shortName.CopyTo(b, 32);
            b[32] = 0xE5; b[43] = 0x20;
            BitConverter.GetBytes((ushort)(44 << 9 | month << 5 | 17)).CopyTo(b, 32 + 24);
            BitConverter.GetBytes((ushort)cluster).CopyTo(b, 32 + 26);
            BitConverter.GetBytes(5000).CopyTo(b, 32 + 28);
            return b;
        }

        static List<DirEntry> Fat32(byte[] pair, int analyze = 8192)
        {
            var buf = new byte[8192];
            pair.CopyTo(buf, 4096 + 64);
            var found = new List<DirEntry>();
            DirScan.ScanFat32(buf, buf.Length, analyze, 0, Vol, found);
            return found;
        }

        [Fact]
        public void EntriesFailingTheFormatChecksAreNotTakenForFiles()
        {
            DirEntry e = Fat32(Fat32Pair(10, 5)).Single();
            Assert.Equal("Zdjęcie.txt", e.Name);
            Assert.False(e.InUse);
            Assert.Equal(4096 + 96, e.EntryOffset);
            Assert.Equal(new DateTime(2024, 5, 17), e.Modified);
            Assert.Null(e.Created);
            Assert.Empty(Fat32(Fat32Pair(500, 5)));   // cluster past the volume
            Assert.Empty(Fat32(Fat32Pair(10, 13)));   // no month 13
            Assert.Empty(Fat32(Fat32Pair(10, 5), 4096 + 64));   // starts past the analysed part
            // a long-name part whose checksum fits no short name is dropped
            byte[] p = Fat32Pair(10, 5);
            p[13] ^= 0x55;
            Assert.Equal("_DJCIE~1.TXT", Fat32(p).Single().Name);

            // exFAT: a set whose checksum does not match is ignored
            var set = new byte[96];
            set[0] = 0x05; set[1] = 2; set[32] = 0x40; set[35] = 1; set[52] = 10; set[56] = 1; set[64] = 0x41; set[66] = (byte)'a';
            var buf = new byte[8192];
            set.CopyTo(buf, 4096);
            var found = new List<DirEntry>();
            DirScan.ScanExFat(buf, buf.Length, buf.Length, 0, Vol, found);
            Assert.Empty(found);
        }

        [Fact]
        public void GptPartitionIsFound()
        {
            string img = Path.Combine(Images.TempDir(), "gpt.img");
            using (var f = File.Create(img)) f.SetLength(150L << 20);
            Images.Run("mkfs.fat", "-F 32 -S 512 -s 2 --offset 2048 \"" + img + "\" 140000");
            var head = new byte[2048];
            head[446 + 4] = 0xEE; head[510] = 0x55; head[511] = 0xAA;
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(head, 512);
            BitConverter.GetBytes(2L).CopyTo(head, 512 + 72);
            BitConverter.GetBytes(4).CopyTo(head, 512 + 80);
            BitConverter.GetBytes(128).CopyTo(head, 512 + 84);
            head[1024] = 0xA2;
            BitConverter.GetBytes(2048L).CopyTo(head, 1024 + 32);
            BitConverter.GetBytes(2048L + 280000 - 1).CopyTo(head, 1024 + 40);
            using (var f = File.OpenWrite(img)) f.Write(head, 0, head.Length);

            using (Stream s = DevStream.Open(img, 150L << 20))
            {
                VolumeInfo v = Volumes.Detect(s, s.Length).Single();
                Assert.Equal(FsKind.Fat32, v.Fs);
                Assert.Equal(1L << 20, v.Start);
                Assert.Equal(140000L * 1024, v.Length);
            }
            // a damaged header with a zero entry size gives no partitions
            using (var f = File.OpenWrite(img)) { f.Position = 512 + 84; f.Write(new byte[4], 0, 4); }
            using (Stream s = DevStream.Open(img, 150L << 20))
                Assert.Empty(Volumes.Detect(s, s.Length));
        }
    }
}
