/*
 * Turns a found item into a frozen WPF image in two steps: PreviewBytes chooses which bytes to
 * read from the stream for the item's type, and FromBytes decodes them, with null from either step
 * meaning no preview.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RatownikDanych.Core;

namespace RatownikDanych
{
    /// <summary>Helpers for file previews (application layer version, depends on System.Windows.Media.Imaging).</summary>
    public static class Thumbs
    {
        /// <summary>ImageSource from bytes (DecodePixelWidth for quick thumbnail decoding). Null for data that can't be decoded.</summary>
        public static ImageSource FromBytes(byte[] data, int decodeWidth)
        {
            // Data under 100 bytes is rejected without trying to decode it.
            if (data == null || data.Length < 100) return null;
            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes during EndInit, so the MemoryStream is not needed afterwards, and
                // Freeze makes the image usable across threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
                bi.StreamSource = new MemoryStream(data);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Preview bytes for a hit: embedded JPEG for RAW/TIFF, the file itself for JPG/PNG/GIF. Null when there is nothing to preview.</summary>
        public static byte[] PreviewBytes(Stream s, FoundItem it)
        {
            try
            {
                if (it.Size <= 0) return null;
                if (it.Category == "RAW" || it.Ext == "TIF" || it.Ext == "TIFF")
                    return Carver.EmbeddedJpeg(s, it.Offset, it.Size);
                if (it.Category == "Zdjęcie" && (it.Ext == "JPG" || it.Ext == "JPEG" || it.Ext == "PNG" || it.Ext == "BMP" || it.Ext == "GIF" || it.Ext == "WEBP"))
                {
                    // Files over 40 MiB (41,943,040 bytes) get no preview, which also keeps the
                    // int cast below in range.
                    if (it.Size > 40L * 1024 * 1024) return null; // do not preview huge files
                    return Volumes.ReadAt(s, it.Offset, (int)it.Size);
                }
                if (it.Ext == "HEIC" || it.Category == "Wideo") return null;
            }
            catch { }
            return null;
        }
    }
}
