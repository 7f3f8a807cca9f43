using System;
using System.IO;
using RatownikDanych.Core;
using Xunit;

namespace RatownikDanych.Tests
{
    public class DevStreamTests
    {
        [Fact]
        public void ReadsAnImageFileAtAnyOffsetWithinTheGivenLengthAndNeverWrites()
        {
            string img = Path.Combine(Images.TempDir(), "card.img");
            byte[] data = Images.Text(10000, 3);
            File.WriteAllBytes(img, data);

            using (Stream s = DevStream.Open(img, 9000))
            {
                Assert.Equal(9000, s.Length);
                var b = new byte[100];
                // an unaligned read inside one block and one across a block boundary
                s.Position = 5000;
                Assert.Equal(16, s.Read(b, 0, 16));
                Assert.Equal(data[5000], b[0]);
                Assert.Equal(data[5015], b[15]);
                s.Position = 4090;
                Assert.Equal(12, s.Read(b, 0, 12));
                Assert.Equal(data[4101], b[11]);
                // the given length bounds reads, though the file goes on
                s.Position = 8950;
                Assert.Equal(50, s.Read(b, 0, 100));
                Assert.Equal(data[8999], b[49]);
                Assert.Equal(0, s.Read(b, 0, 100));
                Assert.False(s.CanWrite);
                Assert.Throws<NotSupportedException>(() => s.Write(b, 0, 1));
            }
            // a length past the end of the file gives only what is there
            using (Stream s = DevStream.Open(img, 12000))
            {
                var b = new byte[4096];
                s.Position = 8192;
                Assert.Equal(1808, s.Read(b, 0, 4096));
            }
            Assert.Equal(data, File.ReadAllBytes(img));
            Assert.Equal(0, DevStream.BadBlocks);
        }

        [Fact]
        public void UnreadableBlocksReadAsZerosAndAreCounted()
        {
            // The first pages of a process's address space are never mapped, so reading them
            // through /proc/self/mem fails the way a damaged sector does.
            DevStream.BadBlocks = 0;
            using (Stream s = DevStream.Open("/proc/self/mem", 1 << 20))
            {
                var b = new byte[8192];
                for (int i = 0; i < b.Length; i++) b[i] = 0xAA;
                s.Position = 100;
                Assert.Equal(8192, s.Read(b, 0, 8192));
                Assert.All(b, x => Assert.Equal(0, x));
                Assert.Equal(8292, s.Position);
            }
            Assert.Equal(3, DevStream.BadBlocks);
            DevStream.BadBlocks = 0;
        }
    }
}
