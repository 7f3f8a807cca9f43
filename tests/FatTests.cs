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
    }
}
