/*
 * Describes one source the program can scan: a physical drive found by Disks.Enumerate, or a disk
 * image file opened or made by the user (IsImageFile, Interface "plik"). Kind sorts it into card,
 * USB drive, disk or image, and Title and Info are the texts the drive list, the scan heading and
 * the recovery report show, built in the current language each time they are read.
 */
using System.Collections.Generic;

namespace RatownikDanych.Core
{
    public class DiskInfo
    {
        public string DevicePath = "", Model = "", Interface = "", Serial = "";
        public int Index = -1;
        public long Size;
        public bool Removable, IsSystem, IsImageFile;
        /// <summary>
        /// False for a drive that hung or reported not ready; it stays listed but cannot be scanned.
        /// </summary>
        public bool Responding = true;
        public List<string> Letters = new List<string>();
        public List<string> FileSystems = new List<string>();

        /// <summary>
        /// "Karta" for SD and MMC readers, "USB" for USB drives, "Obraz" for image files and "Dysk"
        /// for everything else; MainUi selects the first card or USB drive by this value.
        /// </summary>
        public string Kind
        {
            get
            {
                if (IsImageFile) return "Obraz";
                if (Interface == "SD" || Interface == "MMC") return "Karta";
                return Interface == "USB" ? "USB" : "Dysk";
            }
        }

        public string Title
        {
            get
            {
                string kind = Kind == "Karta" ? L.S("Karta pamięci", "Memory card") : Kind == "USB" ? L.S("Nośnik USB", "USB drive")
                            : Kind == "Obraz" ? L.S("Plik obrazu", "Image file") : L.S("Dysk", "Disk");
                return kind + " " + (Model.Length > 0 ? Model : Index.ToString());
            }
        }

        /// <summary>
        /// Second line of the drive list: size, interface, letters, file systems and warnings.
        /// </summary>
        public string Info
        {
            get
            {
                string s = (Size > 0 ? Format.Size(Size) : "?") + " · " + Interface;
                if (Letters.Count > 0) s += " · " + string.Join(" ", Letters);
                if (FileSystems.Count > 0) s += " · " + string.Join(", ", FileSystems);
                if (IsSystem) s += " · " + L.S("dysk systemowy", "system disk");
                if (!Responding) s += " · " + L.S("nie odpowiada", "not responding");
                return s;
            }
        }
    }
}
