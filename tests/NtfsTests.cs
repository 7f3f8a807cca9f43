/*
 * Builds 40 MiB NTFS images with mkntfs and ntfscp, scans them with Engine including existing
 * files, then recovers chosen items and compares them byte for byte with the originals. The first
 * test covers data stored in cluster runs, data resident in the file record, a deleted record
 * whose clusters are still allocated, and a recovery cut short by Cancel. The second uses
 * 4096-byte sectors with a small resident file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RatownikDanych.Core;
using Xunit;

namespace RatownikDanych.Tests
{
    public class NtfsTests
    {
        [Fact]
        public void FilesAreReadFromTheMftAndRecoveredFromRunsAndResidentData()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "ntfs.img");
            // mkntfs needs -F to format a plain file, and -f skips zeroing the image.
            using (var f = File.Create(img)) f.SetLength(40L << 20);
            Images.Run("mkntfs", "-F -f -q \"" + img + "\"");
            // 50000 bytes cannot fit in a file record, so that file's data are stored in runs. The
            // 15-byte note is small enough to stay resident.
            byte[] big = Images.Text(50000, 6), small = Encoding.ASCII.GetBytes("krótka notatka\n"), gone = Images.Text(30000, 7);
            foreach (var f in new[] { Tuple.Create("Raport roczny.txt", big), Tuple.Create("notatka.txt", small), Tuple.Create("stary.txt", gone) })
            {
                string local = Path.Combine(dir, f.Item1);
                File.WriteAllBytes(local, f.Item2);
                Images.Run("ntfscp", "-f \"" + img + "\" \"" + local + "\" \"" + f.Item1 + "\"");
            }
            // Clears the in-use flag of stary.txt's file record, as a deletion does, but leaves
            // its clusters marked used in $Bitmap, as if another file had taken them.
            byte[] all = File.ReadAllBytes(img), name = Encoding.Unicode.GetBytes("stary.txt");
            // Steps through the image in 1024-byte records. Offset 22 of an NTFS file record
            // header holds the flags, and bit 0 is the in-use bit. The search reads the unmodified
            // copy in all.
            for (int r = 0; r < all.Length; r += 1024)
                if (Encoding.ASCII.GetString(all, r, 4) == "FILE" && Find(all, r, 1024, name))
                    using (var f = File.OpenWrite(img)) { f.Position = r + 22; f.WriteByte((byte)(all[r + 22] & ~1)); }

            var engine = new Engine(img, all.Length);
            engine.Run(new ScanOptions { IncludeExisting = true });
            Assert.Equal(FsKind.Ntfs, engine.VolumesFound.Single().Fs);
            FoundItem b = engine.Items.Single(i => i.Name == "Raport roczny.txt"), s = engine.Items.Single(i => i.Name == "notatka.txt");
            FoundItem g = engine.Items.Single(i => i.Name == "stary.txt");
            // A file that was not deleted, stored in runs, with its exact length.
            Assert.True(b.Existing && b.Runs != null && b.Size == big.Length);
            Assert.NotNull(s.Resident);
            Assert.True(g.WasDeleted);
            // A deleted record whose clusters are still marked used is expected to be reported as
            // Overwritten.
            Assert.Equal(ItemStatus.Overwritten, g.Status);

            string outDir = Path.Combine(dir, "out");
            var paths = new System.Collections.Generic.Dictionary<string, string>();
            // The first callback reports progress and is ignored here. The second reports each
            // item's output path, which is kept by name.
            engine.Recover(new[] { b, s }, outDir, (i, n, nm) => { }, (it, p) => paths[it.Name] = p);
            Assert.Equal(big, File.ReadAllBytes(paths["Raport roczny.txt"]));
            Assert.Equal(small, File.ReadAllBytes(paths["notatka.txt"]));
            // A cancel while the runs are copied reports the cut-short file as an error.
            engine.Recover(new[] { b }, outDir, (i, n, nm) => engine.Cancel(), (it, p) => paths[it.Name] = p);
            Assert.StartsWith("!", paths["Raport roczny.txt"]);
        }

        [Fact]
        public void RecordsOfAVolumeWith4096ByteSectorsAreRestoredEvery512Bytes()
        {
            string dir = Images.TempDir(), img = Path.Combine(dir, "ntfs4k.img"), local = Path.Combine(dir, "lista.txt");
            using (var f = File.Create(img)) f.SetLength(40L << 20);
            // -s 4096 sets the sector size, yet the record fixups are still expected at every
            // 512-byte stride.
            Images.Run("mkntfs", "-F -f -q -s 4096 \"" + img + "\"");
            byte[] text = Images.Text(2000, 8);
            File.WriteAllBytes(local, text);
            Images.Run("ntfscp", "-f \"" + img + "\" \"" + local + "\" lista.txt");

            var engine = new Engine(img, 40L << 20);
            engine.Run(new ScanOptions { IncludeExisting = true });
            FoundItem it = engine.Items.Single(i => i.Name == "lista.txt");
            // The 2000 bytes stay inside the file record, so the byte-exact comparison also checks
            // that the fixups were put back correctly.
            Assert.NotNull(it.Resident);
            string path = null;
            engine.Recover(new[] { it }, Path.Combine(dir, "out"), (i, n, nm) => { }, (i, p) => path = p);
            Assert.Equal(text, File.ReadAllBytes(path));
        }

        /// <summary>
        /// Returns true only if what lies wholly within the len bytes starting at at. A match that
        /// runs past the end of that window is not found.
        /// </summary>
        static bool Find(byte[] a, int at, int len, byte[] what)
        {
            for (int i = at; i + what.Length <= at + len; i++)
                if (a.Skip(i).Take(what.Length).SequenceEqual(what)) return true;
            return false;
        }
    }
}
