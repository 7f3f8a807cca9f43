using System;
using System.IO;
using System.Linq;
using RatownikDanych.Core;
using Xunit;

namespace RatownikDanych.Tests
{
    public class FatTests
    {
        static readonly DateTime When = new DateTime(2024, 5, 17, 14, 23, 36);

        static Engine Scan(string img, bool existing)
        {
            var engine = new Engine(img, new FileInfo(img).Length);
            engine.Run(new ScanOptions { IncludeExisting = existing });
            return engine;
        }

        static byte[] Recover(Engine engine, FoundItem item, string dir)
        {
            string path = null;
            engine.Recover(new[] { item }, Path.Combine(dir, "out"), (i, n, name) => { }, (it, p) => path = p);
            Assert.False(path.StartsWith("!"), path);
            return File.ReadAllBytes(path);
        }

        [Fact]
        public void Fat32DeletedFileIsFoundByLongNameAndRecoveredExactly()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "fat32.img");
            Images.Run("mkfs.fat", "-F 32 -S 512 -s 8 -C \"" + img + "\" 300000");
            byte[] lost = Images.Text(70000, 1);
            Images.Run("mmd", "-i \"" + img + "\" ::/Dokumenty");
            Images.Copy(img, dir, "/Dokumenty/keep one.txt", Images.Text(5000, 2), When);
            Images.Copy(img, dir, "/Dokumenty/Sprawozdanie z wyjazdu.txt", lost, When);
            Images.Copy(img, dir, "/keep two.txt", Images.Text(9000, 3), When);
            Images.Run("mdel", "-i \"" + img + "\" \"::/Dokumenty/Sprawozdanie z wyjazdu.txt\"");

            Engine engine = Scan(img, false);
            Assert.Equal(FsKind.Fat32, engine.VolumesFound.Single().Fs);
            FoundItem it = engine.Items.Single(i => i.Source == ItemSource.Directory);
            Assert.Equal("Sprawozdanie z wyjazdu.txt", it.Name);
            Assert.Equal(lost.Length, it.Size);
            Assert.Equal(When, it.Date);
            Assert.Equal("Dokumenty", it.Folder);
            Assert.Equal(ItemStatus.Complete, it.Status);
            Assert.Contains(L.S("skasowany, nazwa z katalogu", "deleted, name from directory"), it.SubLine);
            Assert.Equal(lost, Recover(engine, it, dir));
        }

        [Fact]
        public void Fat32FragmentedFileFollowsItsFatChain()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "frag.img");
            Images.Run("mkfs.fat", "-F 32 -S 512 -s 8 -C \"" + img + "\" 300000");
            Images.Copy(img, dir, "/a.txt", Images.Text(3000, 1), When);
            Images.Copy(img, dir, "/b.txt", Images.Text(3000, 2), When);
            Images.Run("mdel", "-i \"" + img + "\" ::/a.txt");
            // With the FSInfo next-free hint set back to cluster 2, c.txt takes a.txt's freed
            // cluster, then the ones after b.txt.
            using (var f = File.OpenWrite(img)) { f.Position = 512 + 492; f.Write(BitConverter.GetBytes(2), 0, 4); }
            byte[] c = Images.Text(12000, 3);
            Images.Copy(img, dir, "/c.txt", c, When);

            Engine engine = Scan(img, true);
            FoundItem it = engine.Items.Single(i => i.Name == "c.txt");
            Assert.True(it.Existing);
            Assert.Equal(ItemStatus.Fragmented, it.Status);
            Assert.Equal(2, it.CountFragments());
            Assert.Equal(c, Recover(engine, it, dir));
            // a deleted file whose cluster was reused has no chain left to follow
            var v = engine.VolumesFound[0];
            using (Stream s = DevStream.Open(img, new FileInfo(img).Length))
                Assert.Null(DirScan.FatChain(s, v, v.ClusterCount + 2, 100));
        }

        [Fact]
        public void ExFatDeletedFileIsFoundByNameAndRecoveredExactly()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "exfat.img");
            using (var f = File.Create(img)) f.SetLength(64L << 20);
            Images.Run("mkfs.exfat", "-c 4096 \"" + img + "\"");
            byte[] lost = Images.Text(10000, 5);
            VolumeInfo v;
            using (var s = File.OpenRead(img)) v = Volumes.Detect(s, s.Length).Single();
            Assert.Equal(FsKind.ExFat, v.Fs);

            // A deleted entry set (types 0x05, 0x40, 0x41), as exFAT leaves it, written into the
            // root directory after the entries mkfs made, and the file's data in free clusters.
            const long cluster = 200;
            var set = new byte[96];
            set[0] = 0x85; set[1] = 2; set[4] = 0x20;
            uint ts = (uint)((When.Year - 1980) << 25 | When.Month << 21 | When.Day << 16 | When.Hour << 11 | When.Minute << 5 | When.Second / 2);
            BitConverter.GetBytes(ts).CopyTo(set, 8);
            BitConverter.GetBytes(ts).CopyTo(set, 12);
            set[32] = 0xC0; set[33] = 3; set[35] = (byte)"Wakacje.txt".Length;
            BitConverter.GetBytes((long)lost.Length).CopyTo(set, 40);
            BitConverter.GetBytes((uint)cluster).CopyTo(set, 52);
            BitConverter.GetBytes((long)lost.Length).CopyTo(set, 56);
            set[64] = 0xC1;
            System.Text.Encoding.Unicode.GetBytes("Wakacje.txt").CopyTo(set, 66);
            int sum = 0;
            for (int i = 0; i < set.Length; i++) if (i != 2 && i != 3) sum = (((sum & 1) != 0 ? 0x8000 : 0) + (sum >> 1) + set[i]) & 0xFFFF;
            BitConverter.GetBytes((ushort)sum).CopyTo(set, 2);
            set[0] &= 0x7F; set[32] &= 0x7F; set[64] &= 0x7F;
            using (var s = new FileStream(img, FileMode.Open, FileAccess.ReadWrite))
            {
                long root = v.ClusterToOffset(v.RootCluster);
                var r = new byte[4096];
                s.Position = root; s.Read(r, 0, r.Length);
                int free = 0;
                while (r[free] != 0) free += 32;
                s.Position = root + free; s.Write(set, 0, set.Length);
                s.Position = v.ClusterToOffset(cluster); s.Write(lost, 0, lost.Length);
            }

            Engine engine = Scan(img, false);
            FoundItem it = engine.Items.Single(i => i.Source == ItemSource.Directory);
            Assert.Equal("Wakacje.txt", it.Name);
            Assert.Equal(lost.Length, it.Size);
            Assert.Equal(When, it.Date);
            Assert.True(it.WasDeleted);
            Assert.Equal(lost, Recover(engine, it, dir));
        }
    
        [Fact]
        public void SignatureScanFindsAPngInAnMbrPartitionAfterReformatting()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "mbr.img");
            using (var f = File.Create(img)) f.SetLength(150L << 20);
            string fmt = "-F 32 -S 512 -s 2 --offset 2048 \"" + img + "\" 140000";
            Images.Run("mkfs.fat", fmt);
            var png = new byte[8 + 25 + 6012 + 12];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            new byte[] { 0, 0, 0x17, 0x70, (byte)'I', (byte)'D', (byte)'A', (byte)'T' }.CopyTo(png, 33);
            Images.Text(6000, 4).CopyTo(png, 41);
            new byte[] { 0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D' }.CopyTo(png, 6045);
            Images.Copy(img + "@@1M", dir, "/IMG_0001.PNG", png, When);
            // a movie whose mdat box gives its size in the 64-bit form
            var mp4 = new byte[24 + 16 + 3000];
            new byte[] { 0, 0, 0, 24, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m' }.CopyTo(mp4, 0);
            new byte[] { 0, 0, 0, 1, (byte)'m', (byte)'d', (byte)'a', (byte)'t', 0, 0, 0, 0, 0, 0, 0x0B, 0xC8 }.CopyTo(mp4, 24);
            Images.Text(3000, 6).CopyTo(mp4, 40);
            Images.Copy(img + "@@1M", dir, "/MOV_0001.MP4", mp4, When);
            Images.Copy(img + "@@1M", dir, "/notes.txt", Images.Text(20000, 5), When);
            Images.Run("mkfs.fat", fmt);
            // one MBR entry, FAT32 LBA (0x0C), from sector 2048
            using (var f = File.OpenWrite(img))
            {
                var mbr = new byte[512];
                mbr[446 + 4] = 0x0C;
                BitConverter.GetBytes(2048).CopyTo(mbr, 446 + 8);
                BitConverter.GetBytes(280000).CopyTo(mbr, 446 + 12);
                mbr[510] = 0x55; mbr[511] = 0xAA;
                f.Write(mbr, 0, 512);
            }

            Engine engine = Scan(img, false);
            Assert.Equal(1L << 20, engine.VolumesFound.Single().Start);
            Assert.Equal(2, engine.Items.Count);
            FoundItem it = engine.Items.Single(i => i.Ext == "PNG");
            Assert.Equal(ItemSource.Signature, it.Source);
            Assert.Equal(png.Length, it.Size);
            Assert.Equal(ItemStatus.Complete, it.Status);
            Assert.Equal(png, Recover(engine, it, dir));
            Assert.Equal(mp4, Recover(engine, engine.Items.Single(i => i.Ext == "MP4"), dir));
        }
    }
}
