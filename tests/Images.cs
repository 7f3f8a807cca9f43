// Test helper: makes disk-image files with Debian's dosfstools, mtools and exfatprogs.
using System;
using System.Diagnostics;
using System.IO;

namespace RatownikDanych.Tests
{
    static class Images
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ratownik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(tool + " " + args + ": " + err);
            }
        }

        /// <summary>
        /// Bytes that match no file signature, different for each seed.
        /// </summary>
        public static byte[] Text(int size, int seed)
        {
            var b = new byte[size];
            for (int i = 0; i < size; i++) b[i] = (byte)('a' + (i * 7 + seed + i / 97) % 26);
            return b;
        }

        /// <summary>
        /// Writes data to dir/name with the given modification time and copies it into the FAT
        /// image at path, keeping that time.
        /// </summary>
        public static void Copy(string img, string dir, string path, byte[] data, DateTime modified)
        {
            string local = Path.Combine(dir, "in-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, data);
            File.SetLastWriteTime(local, modified);
            Run("mcopy", "-m -i \"" + img + "\" \"" + local + "\" \"::" + path + "\"");
        }
    }
}
