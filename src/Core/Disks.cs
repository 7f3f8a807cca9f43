/*
 * Builds the list of physical drives and switches write protection on them, all through kernel32
 * device I/O controls. Enumerate first walks the drive letters, resolving each fixed or removable
 * volume to a disk index and a file-system name. It then probes PhysicalDrive0 through 31 and
 * attaches those letters to the matching DiskInfo. Each device call made while enumerating,
 * resolving a path or changing protection runs through WithTimeout, so a hung device gives a
 * skipped volume, a placeholder entry or a failure result rather than a frozen caller.
 * SetProtected refuses the disk that Enumerate marked as holding the Windows system directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RatownikDanych.Core
{
    // Enumeration of physical drives with full identification.
    public static class Disks
    {
        /// <summary>
        /// Control codes passed to DeviceIoControl; the byte offsets read and written below follow
        /// the Windows structures each one returns or takes.
        /// </summary>
        const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
        const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        const uint IOCTL_DISK_SET_DISK_ATTRIBUTES = 0x0007C0F4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string n, uint a, uint s, IntPtr sa, uint d, uint f, IntPtr t);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint c, byte[] i, int il, byte[] o, int ol, out int r, IntPtr ov);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, int nameLen, out uint serial,
                                                out uint maxComp, out uint flags, System.Text.StringBuilder fs, int fsLen);
        [DllImport("kernel32.dll")] static extern uint GetLogicalDrives();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint GetDriveType(string root);

        // Run an action with a hard wall: if a drive hangs inside a driver it cannot be
        // interrupted from managed code, so we abandon the worker thread (it will finish or
        // leak harmlessly) and report failure. Returns true when the action completed.
        public static bool WithTimeout(Action a, int ms)
        {
            // Exceptions from the action are swallowed, so true means only that the action ended,
            // not that it succeeded, and callers check the values it wrote. IsBackground keeps an
            // abandoned thread from holding the process open at exit.
            var t = new System.Threading.Thread(() => { try { a(); } catch { } }) { IsBackground = true };
            t.Start();
            return t.Join(ms);
        }

        public static List<DiskInfo> Enumerate()
        {
            var list = new List<DiskInfo>();
            // Maps a disk index to {letter with colon, file-system name} pairs; the first loop
            // fills it and the second reads it.
            var volumesByDisk = new Dictionary<int, List<string[]>>();
            // Stays -1 when the system volume can't be resolved, and then no drive is flagged
            // IsSystem.
            int systemDisk = -1;

            // map drive letters to disk indexes (and remember file systems)
            uint mask = GetLogicalDrives();
            for (int i = 0; i < 26; i++)
            {
                // Bit i of the mask is drive letter 'A'+i, so for example bit 2 gives letter "C".
                if ((mask & (1 << i)) == 0) continue;
                string letter = ((char)('A' + i)).ToString();
                uint type = GetDriveType(letter + ":\\");
                if (type != 2 && type != 3) continue;   // fixed & removable only

                int disk = -1;
                string fs = "";
                // resolving extents and querying a volume can hang on dirty/failing
                // volumes — bound every call, and skip the volume if it doesn't answer
                if (!WithTimeout(() => disk = DiskOfVolume(letter), 4000)) continue;
                // -1 comes from a volume that could not be opened or did not report its extents.
                if (disk < 0) continue;
                // A timeout or failed query here is not fatal: the letter is still recorded, with
                // an empty file-system name that the second loop leaves out of FileSystems.
                WithTimeout(delegate
                {
                    var name = new System.Text.StringBuilder(64);
                    var fsn = new System.Text.StringBuilder(32);
                    uint serial, maxc, fl;
                    if (GetVolumeInformation(letter + ":\\", name, 64, out serial, out maxc, out fl, fsn, 32))
                        fs = fsn.ToString();
                }, 3000);
                if (!volumesByDisk.ContainsKey(disk)) volumesByDisk[disk] = new List<string[]>();
                volumesByDisk[disk].Add(new[] { letter + ":", fs });
                // The system volume is the root of the system directory, e.g. C:\Windows\System32
                // gives "C", and its disk is the one SetProtected later refuses.
                if (String.Equals(letter, Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 1), StringComparison.OrdinalIgnoreCase))
                    systemDisk = disk;
            }

            // probe physical drives 0..31; some real volumes never answer
            // IOCTL_DISK_GET_DRIVE_GEOMETRY_EX and must STILL be listed
            // — only stop on a genuinely missing device past index 8
            for (int n = 0; n < 32; n++)
            {
                DiskInfo di = null, probed = null; bool exists = true;
                // A copy of n, so the delegate captures this iteration's value rather than the
                // shared loop variable.
                int idx = n;
                // The worker writes only probed, so one abandoned after the timeout cannot change di.
                bool done = WithTimeout(delegate { probed = Probe(idx, out exists); }, 8000);
                // A drive that hangs past 8 s is still listed, as a placeholder with Responding
                // false and no size.
                if (done) di = probed;
                else di = new DiskInfo { DevicePath = @"\\.\PhysicalDrive" + n,
                    Index = n, Model = "Dysk " + n, Interface = "?", Responding = false };
                // A null result is skipped, and a device reported as missing ends the scan only
                // above index 8, so gaps among the first nine numbers are tolerated: a missing
                // PhysicalDrive3 continues, a missing PhysicalDrive9 stops.
                if (di == null) { if (exists || n <= 8) continue; else break; }
                List<string[]> vols;
                if (volumesByDisk.TryGetValue(n, out vols))
                    foreach (var v in vols) {
                        di.Letters.Add(v[0]);
                        // Duplicates are skipped, so two NTFS partitions give one "NTFS" entry
                        // while Letters holds both.
                        if (v[1].Length > 0 && !di.FileSystems.Contains(v[1])) di.FileSystems.Add(v[1]);
                    }
                di.IsSystem = n == systemDisk;
                list.Add(di);
            }
            return list;
        }

        /// <summary>
        /// Opens the drive with zero access rights, which is enough for query IOCTLs, and returns
        /// null to hide it; exists is false only when the open failed because the device was not
        /// found.
        /// </summary>
        static DiskInfo Probe(int n, out bool exists)
        {
            exists = true;
            string dev = @"\\.\PhysicalDrive" + n;
            using (var h = CreateFile(dev, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid)
                {
                    exists = Marshal.GetLastWin32Error() != 2;   // 2 = file not found
                    return null;
                }

                var di = new DiskInfo { DevicePath = dev, Index = n, Model = "", Interface = "?" };

                // -- identification (not mandatory: some volumes refuse it
                //    but still serve data) --
                var query = new byte[12];          // STORAGE_PROPERTY_QUERY, StandardQuery
                var buf = new byte[1024];
                int ret;
                // The all-zero query asks for the device descriptor; if it fails, Model stays
                // empty and Interface stays "?".
                if (DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, query, 12, buf, buf.Length, out ret, IntPtr.Zero))
                {
                    // Reads a string whose offset is stored at off; an offset of zero or at or
                    // beyond the returned byte count means the field is absent, and the text runs
                    // to the next zero byte or to the end of the returned data.
                    Func<int, string> ascii = (off) => {
                        int o = BitConverter.ToInt32(buf, off);
                        if (o <= 0 || o >= ret) return "";
                        int e = o; while (e < ret && buf[e] != 0) e++;
                        return System.Text.Encoding.ASCII.GetString(buf, o, e - o).Trim();
                    };
                    // STORAGE_DEVICE_DESCRIPTOR
                    di.Model = (ascii(12) + " " + ascii(16)).Trim();
                    di.Serial = ascii(24);
                    // Offset 10 is the descriptor's removable-media flag.
                    di.Removable = buf[10] != 0;
                    int busType = BitConverter.ToInt32(buf, 28);
                    di.Interface = busType == 7 ? "USB" : busType == 17 ? "NVMe"
                                  : busType == 11 ? "SATA" : busType == 3 ? "ATA"
                                  : busType == 1 ? "SCSI" : busType == 10 ? "SAS"
                                  : busType == 12 ? "SD" : busType == 13 ? "MMC"
                                  : busType == 14 ? "Wirtualny" : busType == 8 ? "RAID"
                                  : "inny";
                }

                // -- geometry (the part we depend on) --
                var g = new byte[256];
                // The size in bytes is the 64-bit field that follows the 24-byte DISK_GEOMETRY at
                // the start of the result.
                if (DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, g, 256, out ret, IntPtr.Zero))
                    di.Size = BitConverter.ToInt64(g, 24);
                else
                {
                    int gerr = Marshal.GetLastWin32Error();
                    if (gerr == 21) { // ERROR_NOT_READY: present but unresponsive right now
                        di.Responding = false;
                        return di;    // still listed
                    }
                    return null;      // other errors: hide the entry
                }

                // A drive that answers geometry with a size of 0 is hidden as well.
                return di.Size > 0 ? di : null;
            }
        }

        // which disk a volume lives on (for mapping C: etc.)
        public static int DiskOfVolume(string letter)
        {
            // Accepts "C" or "C:" and opens \\.\C: with zero access; the first extent's disk
            // number sits at offset 8, after the extent count and padding.
            using (var h = CreateFile(@"\\.\" + letter.TrimEnd(':') + ":", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return -1;
                var buf = new byte[256];
                int ret;
                if (!DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, buf, buf.Length, out ret, IntPtr.Zero))
                    return -1;
                return BitConverter.ToInt32(buf, 8); // >1 extents (spanning) not handled: first extent only
            }
        }

        // Disk index holding the volume of the given path, when it is a drive
        // letter path. -1 = undetermined.
        public static int DiskIndexOfPath(string path)
        {
            int idx = -1;
            try
            {
                // GetFullPath resolves relative paths against the current directory, and invalid
                // paths throw and end as -1; UNC roots such as \\server\share fail the colon test.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (root != null && root.Length >= 2 && root[1] == ':')
                    WithTimeout(() => idx = DiskOfVolume(root.Substring(0, 1)), 4000);
            }
            catch { }
            return idx;
        }

        // Enforce write-block (protect) or release it, through the driver
        // (IOCTL_DISK_SET_DISK_ATTRIBUTES).
        public static bool SetProtected(DiskInfo d, bool on, out string error)
        {
            error = null;
            // Null and image-file entries have no disk to lock, so they report success with no
            // error.
            if (d == null || d.IsImageFile) return true;
            if (d.IsSystem) { error = L.S("Dysku systemowego nie można zablokować.", "The system disk cannot be locked."); return false; }

            bool ok = false; int err = 0;
            bool done = WithTimeout(() =>
            {
                using (var h = CreateFile(d.DevicePath, 0xC0000000u /*R+W*/, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) { err = Marshal.GetLastWin32Error(); return; }
                    int ret;
                    // SET_DISK_ATTRIBUTES{Version,Persist,Attributes,AttributesMask}:
                    // set/clear OFFLINE+READ_ONLY, not persisted
                    byte[] m = new byte[40];
                    BitConverter.GetBytes(40).CopyTo(m, 0);
                    m[4] = 0;                                   // Persist = FALSE
                    // Mask 3 limits the change to those two bits, so on writes 3 to set them, off
                    // writes 0 to clear them, and other attributes are left untouched.
                    BitConverter.GetBytes(on ? 3L : 0L).CopyTo(m, 8);
                    BitConverter.GetBytes(3L).CopyTo(m, 16);
                    ok = DeviceIoControl(h, IOCTL_DISK_SET_DISK_ATTRIBUTES, m, 40, null, 0, out ret, IntPtr.Zero);
                    if (!ok) err = Marshal.GetLastWin32Error();
                }
            }, 15000);
            // The worker is not stopped on timeout, so the IOCTL may still complete after false
            // has been returned.
            if (!done) { error = L.S("nośnik nie odpowiada", "the drive is not responding"); return false; }
            if (!ok) error = L.S("kod błędu ", "error code ") + err;
            return ok;
        }
    }

    public static class Format
    {
        /// <summary>
        /// Uses binary units with up to one decimal below GB and two from GB up, formatted in the
        /// current culture; e.g. 1536 gives 1.5 KB and 1023 gives 1023 B.
        /// </summary>
        public static string Size(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.#") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.#") + " MB";
            return (b / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";
        }
    }
}
