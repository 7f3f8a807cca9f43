/*
 * Finds where recoverable files start in raw disk data and measures how long each one is. Detect
 * checks the bytes at a buffer position and returns a kind plus an info string, such as the JPEG
 * marker style, RAW flavour, ftyp brand or RIFF form; Measure takes those, picks a per-kind size
 * cap and dispatches to a format-specific length routine that reads the stream from the found
 * offset. TIFF-based raws, and the EXIF block inside a JPEG, go through the shared ParseTiff
 * walker, which also yields the capture date and camera name. EmbeddedJpeg walks a raw's IFDs on
 * its own to pull out the largest preview. A length of 0 means nothing usable was found, and any
 * exception inside Measure also ends as 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RatownikDanych.Core
{
    public static class Carver
    {
        // Kinds that involve actual carving work — these are the kinds the user picks from.
        // TIFF/Bayer RAWs (NEF/ARW/CR2/DNG/ORF/RW2) are validated recursively over their own
        // IFDs (last offset → next IFD → next IFD), which rejects random data.
        // ZIP covers plain .zip and all OOXML (docx/xlsx/pptx are ZIPs under the hood).
        // OFFICE is the legacy Compound File (doc/xls/ppt) — no fixed tail, so its length is only estimated.
        public static readonly string[] AllKinds =
            { "JPEG", "RAW", "PNG", "GIF", "BMP", "VIDEO", "AUDIO", "PDF", "ZIP", "OFFICE" };

        // Human display name for a kind.
        public static string KindName(string k)
        {
            switch (k)
            {
                case "JPEG":  return L.S("Zdjęcia JPG", "JPG photos");
                // The extension list here is display text only; the extension actually given to a
                // file is chosen later in TiffLength from the header bytes and maker name.
                case "RAW":   return L.S("Zdjęcia RAW", "RAW photos") + " (ARW, NEF, CR2, DNG, ORF, RW2, TIFF)";
                case "PNG":   return L.S("Grafika PNG", "PNG images");
                case "GIF":   return L.S("Grafika GIF", "GIF images");
                case "BMP":   return L.S("Grafika BMP", "BMP images");
                case "VIDEO": return L.S("Wideo", "Video") + " (MP4, MOV, HEIC, AVI)";
                case "AUDIO": return L.S("Dźwięk", "Audio") + " (WAV)";
                case "PDF":   return L.S("Dokumenty PDF", "PDF documents");
                case "ZIP":   return L.S("Archiwa i dokumenty Office", "Archives and Office documents") + " (ZIP, DOCX, XLSX, PPTX)";
                case "OFFICE":return L.S("Dokumenty Office 97-2003", "Office 97-2003 documents") + " (DOC, XLS, PPT)";
                // Unknown kinds are shown by their key unchanged.
                default:      return k;
            }
        }

        // ---- detection of the first 16 bytes; kind + format info for later measuring ----------
        public static string Detect(byte[] b, int i, int n, out string info)
        {
            // info stays empty for kinds that need no extra format detail.
            info = "";
            // n is the end bound of valid data in b, so a match needs 16 bytes from i; positions
            // closer than that to n are never reported.
            if (i + 16 > n) return null;
            // JPEG FF D8 FF
            if (b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF &&
                (b[i + 3] == 0xE1 || b[i + 3] == 0xE0 || b[i + 3] == 0xDB || b[i + 3] == 0xE2 || b[i + 3] == 0xC4 || b[i + 3] == 0xEE || b[i + 3] == 0xFE))
            { info = b[i + 3] == 0xE1 ? "exif" : "plain"; return "JPEG"; }

            // TIFF-family = all RAW, except we validate recursively in TiffLength so this stays loose
            if (b[i] == 0x49 && b[i + 1] == 0x49 && (b[i + 2] == 0x2A && b[i + 3] == 0x00 || b[i + 2] == 0x52 && b[i + 3] == 0x4F || b[i + 2] == 0x55 && b[i + 3] == 0x00))
            { info = b[i + 2] == 0x52 ? "ORF" : b[i + 2] == 0x55 ? "RW2" : ""; return "RAW"; }
            // Big-endian "MM" form of the TIFF header; the little-endian test above accepts three
            // second-word variants, and the ORF/RW2 ones are remembered in info so the extension
            // survives even when no maker string is found.
            if (b[i] == 0x4D && b[i + 1] == 0x4D && b[i + 2] == 0x00 && (b[i + 3] == 0x2A || b[i + 3] == 0x4F))
            { info = b[i + 3] == 0x4F ? "ORF" : ""; return "RAW"; }

            // PNG
            if (b[i] == 0x89 && b[i + 1] == 0x50 && b[i + 2] == 0x4E && b[i + 3] == 0x47 && b[i + 4] == 0x0D && b[i + 5] == 0x0A)
                return "PNG";
            // GIF
            if (b[i] == 0x47 && b[i + 1] == 0x49 && b[i + 2] == 0x46 && b[i + 3] == 0x38 && (b[i + 4] == 0x37 || b[i + 4] == 0x39) && b[i + 5] == 0x61)
                return "GIF";
            // BMP
            if (b[i] == 0x42 && b[i + 1] == 0x4D && b[i + 6] == 0 && b[i + 7] == 0 && b[i + 8] == 0 && b[i + 9] == 0)
            {
                // The BMP file size sits little-endian at offset 2, after the four reserved bytes
                // at 6..9 were required to be zero.
                uint sz = BitConverter.ToUInt32(b, i + 2);
                // Only sizes strictly between 54 and 500,000,000 are accepted, which throws out
                // most random "BM" hits.
                if (sz > 54 && sz < 500000000) return "BMP";
            }
            // MP4/MOV/HEIC: ....ftypXXXX
            if (b[i + 4] == 0x66 && b[i + 5] == 0x74 && b[i + 6] == 0x79 && b[i + 7] == 0x70)
            { info = Encoding.ASCII.GetString(b, i + 8, 4); return "VIDEO"; }
            // RIFF: AVI / WAV / WEBP
            if (b[i] == 0x52 && b[i + 1] == 0x49 && b[i + 2] == 0x46 && b[i + 3] == 0x46)
            {
                // The RIFF form type at bytes 8..11 decides the kind. Tests run in order, so the
                // ftyp check above, which looks only at bytes 4..7, wins over this one.
                var fmt = Encoding.ASCII.GetString(b, i + 8, 4);
                if (fmt == "AVI ") { info = "AVI"; return "VIDEO"; }
                if (fmt == "WAVE") { info = "WAV"; return "AUDIO"; }
                // WEBP is reported under the PNG kind; Measure sees info "WEBP" and measures it as
                // a RIFF container instead of walking PNG chunks.
                if (fmt == "WEBP") { info = "WEBP"; return "PNG"; }
            }
            // PDF
            if (b[i] == 0x25 && b[i + 1] == 0x50 && b[i + 2] == 0x44 && b[i + 3] == 0x46 && b[i + 4] == 0x2D)
                return "PDF";
            // ZIP/OOXML: PK\x03\x04
            if (b[i] == 0x50 && b[i + 1] == 0x4B && b[i + 2] == 0x03 && b[i + 3] == 0x04)
                return "ZIP";
            // OLE Compound File (DOC/XLS/PPT 97-2003): fixed 8-byte magic
            if (b[i] == 0xD0 && b[i + 1] == 0xCF && b[i + 2] == 0x11 && b[i + 3] == 0xE0 &&
                b[i + 4] == 0xA1 && b[i + 5] == 0xB1 && b[i + 6] == 0x1A && b[i + 7] == 0xE1)
                return "OFFICE";
            // No signature matched at this position.
            return null;
        }

        /// <summary>
        /// Maps a kind to a fixed category label: the four plain image kinds share one label, PDF
        /// and OFFICE share another, and any unknown kind gets the default.
        /// </summary>
        public static string Category(string kind)
        {
            switch (kind)
            {
                case "JPEG": case "PNG": case "GIF": case "BMP": return "Zdjęcie";
                case "RAW":   return "RAW";
                case "VIDEO": return "Wideo";
                case "AUDIO": return "Dźwięk";
                case "PDF":   return "Dokument";
                case "OFFICE":return "Dokument";
                case "ZIP":   return "Archiwum";
                default:      return "Inne";
            }
        }

        // Length of the found file (may be shorter than the cap).
        // kind/info from detection — used for TIFF folder selection and ZIP subtype.
        public static long Measure(Stream s, long off, string kind, string info, long maxLen,
                                   out string ext, out DateTime? date, out string camera)
        {
            // ext defaults to the kind name, so an unknown kind comes back with its own name and a
            // length of 0.
            ext = kind;
            date = null;
            camera = "";
            // Outer ceiling of 16 GB; most cases below narrow it further to their own format cap.
            long len = Math.Min(maxLen, 16L * 1024 * 1024 * 1024); // 16 GB hard ceiling (movies)
            try
            {
                switch (kind)
                {
                    case "JPEG":
                        ext = "JPG";
                        // JPEG is capped at 512 MB; if no EOI marker is found within that, the
                        // length is 0.
                        return JpegLength(s, off, Math.Min(len, 512L * 1024 * 1024), out date, out camera);
                    case "RAW":
                        // RAW is capped at 2 GiB; TiffLength also chooses the extension.
                        return TiffLength(s, off, Math.Min(len, 2147483648L), out ext, out date, out camera);
                    case "PNG":
                        ext = info == "WEBP" ? "WEBP" : "PNG";
                        // WEBP length comes straight from the RIFF header size, while PNG is
                        // walked chunk by chunk up to 512 MB.
                        return info == "WEBP" ? RiffLength(s, off) : PngLength(s, off, Math.Min(len, 512L * 1024 * 1024));
                    case "GIF":
                        ext = "GIF";
                        // GIF has no end search, so the length is simply the smaller of the cap
                        // and 32 MB.
                        return Math.Min(len, 32L * 1024 * 1024); // no trailer search, capped at 32MB
                    case "BMP":
                        ext = "BMP";
                        byte[] h = Volumes.ReadAt(s, off, 6);
                        // The declared BMP size is trusted, limited only by len; an unreadable
                        // header gives 0.
                        return h != null ? Math.Min((long)BitConverter.ToUInt32(h, 2), len) : 0;
                    case "VIDEO":
                        if (info == "AVI") { ext = "AVI"; return Math.Min(RiffLength(s, off), len); }
                        // The extension comes from the ftyp brand prefix: for example brand "qt  "
                        // gives MOV, "heic" gives HEIC, and anything unmatched such as "isom"
                        // falls back to MP4.
                        ext = info.StartsWith("hei") || info.StartsWith("mif") || info.StartsWith("msf") ? "HEIC"
                             : info.StartsWith("qt") ? "MOV" : info.StartsWith("3g") ? "3GP" : "MP4";
                        // Mp4Length can return its whole cap when a box declares size 0, so the
                        // result is clamped again.
                        return Math.Min(Mp4Length(s, off, len), len);
                    case "AUDIO":
                        ext = "WAV"; return Math.Min(RiffLength(s, off), len);
                    case "PDF":
                        ext = "PDF";
                        return PdfLength(s, off, Math.Min(len, 256L * 1024 * 1024));
                    case "ZIP":
                        // ZIP is capped at 2 GiB, and ZipLength also picks the DOCX/XLSX/PPTX/ZIP
                        // extension.
                        return ZipLength(s, off, Math.Min(len, 2147483648L), out ext);
                    case "OFFICE":
                        ext = "DOC";
                        // OleLength overwrites the preset "DOC" when the header names point to a
                        // spreadsheet or presentation.
                        return OleLength(s, off, Math.Min(len, 256L * 1024 * 1024), out ext);
                }
            }
            catch { }
            // Reached after an exception or for an unknown kind.
            return 0;
        }

        // ---- per-format length measurement ---------------------------------------------------
        static long JpegLength(Stream s, long off, long cap, out DateTime? date, out string camera)
        {
            // Outputs are set first so that every early return leaves them defined.
            date = null; camera = "";
            var rd = new BufReader(s, off, cap);
            if (rd.Byte(0) != 0xFF || rd.Byte(1) != 0xD8) return 0;
            // Parsing starts right after the two SOI bytes.
            long p = 2;
            // Each pass expects a marker at p; the four bytes needed are the marker and its length
            // field.
            while (p + 4 <= cap)
            {
                int b = rd.Byte(p);
                // -1 from BufReader means p is past the cap or the read failed.
                if (b < 0) return 0;
                // Anything other than 0xFF where a marker must start means this is not a valid
                // JPEG.
                if (b != 0xFF) return 0;
                int m = rd.Byte(p + 1);
                // A run of 0xFF fill bytes is skipped one byte at a time until a real marker code
                // appears.
                if (m == 0xFF) { p++; continue; }      // padding
                // SOI, RST0..RST7 and TEM have no length field, so only the two marker bytes are
                // skipped.
                if (m == 0xD8 || (m >= 0xD0 && m <= 0xD7) || m == 0x01) { p += 2; continue; }
                // The length ends just after the FF D9 pair.
                if (m == 0xD9) return p + 2;           // EOI
                // The big-endian segment length counts its own two bytes, so the next marker sits
                // at p + 2 + len; for example APP0 at p=2 with len 16 puts the next marker at 20.
                int len = (rd.Byte(p + 2) << 8) | rd.Byte(p + 3);
                // A length below 2 cannot be valid.
                if (len < 2) return 0;
                // APP1 segments are tried until one yields a date, so a non-EXIF APP1 in front
                // does not block a later EXIF one.
                if (m == 0xE1 && date == null)         // APP1 - EXIF
                {
                    // The payload starts after the marker and length bytes and is read only up to
                    // 65535 bytes.
                    byte[] e = rd.Bytes(p + 4, Math.Min(len - 2, 65535));
                    // Checks the "Ex" start and then skips the 6-byte EXIF prefix so that the
                    // stream begins at the TIFF header, which all EXIF offsets are relative to.
                    if (e != null && e.Length > 14 && e[0] == 0x45 && e[1] == 0x78) // "Exif"
                        ExifFromTiff(new MemoryStream(e, 6, e.Length - 6), out date, out camera);
                }
                // The scan data after SOS has no length field, so it is scanned byte by byte for
                // the next real marker.
                if (m == 0xDA)                          // SOS — scan entropy data for next marker
                {
                    // Scanning starts after the SOS header itself.
                    long q = p + 2 + len;
                    while (q + 1 < cap)
                    {
                        int c = rd.Byte(q);
                        if (c < 0) return 0;
                        if (c != 0xFF) { q++; continue; }
                        int n = rd.Byte(q + 1);
                        // FF 00 is a stuffed data byte and RSTn markers belong to the scan, so
                        // both skip 2 bytes; FF FF fill skips 1. Any other marker ends the scan
                        // and hands control back to the segment loop.
                        if (n == 0x00 || (n >= 0xD0 && n <= 0xD7) || n == 0xFF) q += n == 0xFF ? 1 : 2;
                        else if (n == 0xD9) return q + 2;
                        else { p = q; break; }          // next segment marker
                    }
                    // The cap was reached inside scan data without an end marker.
                    if (q + 1 >= cap) return 0;
                    // p now points at the marker that followed the scan, so later segments and
                    // further scans are handled by the outer loop.
                    continue;
                }
                p += 2 + len;
            }
            return 0;
        }

        static long PngLength(Stream s, long off, long cap)
        {
            var rd = new BufReader(s, off, cap);
            // Chunks start after the 8-byte PNG signature.
            long p = 8;
            // A chunk takes 4 length bytes, 4 type bytes, its data and a 4-byte CRC, which is 12 +
            // len in total.
            while (p + 12 <= cap)
            {
                byte[] hdr = rd.Bytes(p, 8);
                if (hdr == null) return 0;
                // The chunk length is big-endian.
                long len = ((long)hdr[0] << 24) | ((long)hdr[1] << 16) | ((long)hdr[2] << 8) | hdr[3];
                string type = Encoding.ASCII.GetString(hdr, 4, 4);
                // Chunk types must be four letters, so random data is rejected quickly.
                foreach (char ch in type) if (!char.IsLetter(ch)) return 0;
                p += 12 + len;
                // Returns the position just past IEND's CRC; an empty IEND starting at 1000 gives
                // 1012.
                if (type == "IEND") return p;
            }
            // No IEND was found before the cap.
            return 0;
        }

        static long RiffLength(Stream s, long off)
        {
            // RIFF sizes are little-endian, always
            byte[] h = Volumes.ReadAt(s, off, 8);
            // The little-endian size at offset 4 covers everything after the first 8 bytes, so a
            // size of 36 gives 44. The uint plus int sum is a long, so the largest size does not
            // wrap.
            return h != null ? BitConverter.ToUInt32(h, 4) + 8 : 0L;
        }

        static long Mp4Length(Stream s, long off, long cap)
        {
            // Walks only top-level boxes, stopping after 10000 of them.
            long p = 0;
            int boxes = 0;
            while (p + 8 <= cap && boxes < 10000)
            {
                // 16 bytes are read so that a 64-bit size is already in hand when needed.
                byte[] h = Volumes.ReadAt(s, off + p, 16);
                if (h == null) break;
                // The 32-bit box size is big-endian and includes the 8-byte header.
                long size = ((long)h[0] << 24) | ((long)h[1] << 16) | ((long)h[2] << 8) | h[3];
                string type = Encoding.ASCII.GetString(h, 4, 4);
                bool ok = true;
                foreach (char ch in type) if (!char.IsLetterOrDigit(ch) && ch != ' ' && ch != '©' && ch != '-' && ch != '_' && ch <= 127) ok = false;
                // A box type with characters outside letters, digits, space, '-' and '_' ends the
                // walk; the length then reaches only to the end of the last good box.
                if (!ok) break; // invalid box type - stop here
                // Size 1 means a 64-bit size follows in bytes 8..15, big-endian; the bytes are
                // reversed into little-endian order for BitConverter.
                if (size == 1) { size = (long)((ulong)BitConverter.ToUInt32(new[] { h[11], h[10], h[9], h[8] }, 0) << 32 | BitConverter.ToUInt32(new[] { h[15], h[14], h[13], h[12] }, 0)); } // 64-bit
                // Size 0 means the box runs to the end of the file, so the whole cap is taken.
                if (size == 0) return cap; // "to end of file"
                // A size under 8 cannot hold its own header.
                if (size < 8) break;
                p += size;
                boxes++;
            }
            // For example, ftyp of 24, moov of 1000 and mdat of 50000 bytes followed by garbage
            // gives 51024.
            return p; // whole container
        }

        static long PdfLength(Stream s, long off, long cap)
        {
            // scan in 1 MB chunks for the LAST `%%EOF` (with overlap across chunks)
            long lastEnd = 0, pos = 0;
            const int CH = 1 << 20;
            // The 8 spare bytes let each read overlap the next chunk, because pos advances by CH
            // only; a marker that straddles a chunk boundary is still found whole.
            var buf = new byte[CH + 8];
            while (pos < cap)
            {
                // Near the cap, the read is limited to what remains.
                int want = (int)Math.Min(CH + 8, cap - pos);
                s.Position = off + pos;
                int got = s.Read(buf, 0, want);
                if (got <= 0) break;
                // A match in the overlap is seen twice, once in each chunk; this does no harm
                // because lastEnd is simply set to the same value again.
                for (int i = 0; i + 5 <= got; i++)
                    if (buf[i] == 0x25 && buf[i + 1] == 0x25 && buf[i + 2] == 0x45 && buf[i + 3] == 0x4F && buf[i + 4] == 0x46)
                    {
                        long end = pos + i + 5;
                        // One trailing CR or LF is counted, and a CR LF pair is counted as two, so
                        // "%%EOF\r\n" found at position 100 gives an end of 107.
                        if (i + 5 < got && (buf[i + 5] == '\r' || buf[i + 5] == '\n')) end++;
                        if (i + 6 < got && buf[i + 6] == '\n' && buf[i + 5] == '\r') end++;
                        lastEnd = end; // overwrite: we want the last one
                    }
                // Once a marker is known, the scan stops when the end of this chunk is more than 8
                // MB past it, on the assumption that no later revision follows.
                if (lastEnd > 0 && pos + CH - lastEnd > 0x800000) break; // >8MB gap after last EOF -> done
                // A short read means the stream or the cap ran out.
                if (got < want) break;
                pos += CH;
            }
            // 0 means no marker was found.
            return lastEnd; // 0 = not found
        }

        static long ZipLength(Stream s, long off, long cap, out string ext)
        {
            // scan forward for the end-of-central-directory signature; the first one ends the archive
            ext = "ZIP";
            long pos = 0; const int CH = 1 << 20;
            // 64 extra bytes overlap the next chunk, so a record starting near a chunk boundary
            // still has its 22 fixed bytes in the buffer.
            var buf = new byte[CH + 64];
            bool isDocx = false, isXlsx = false, isPptx = false;
            while (pos < cap)
            {
                int want = (int)Math.Min(CH + 64, cap - pos);
                s.Position = off + pos;
                int got = s.Read(buf, 0, want);
                if (got <= 0) break;
                if (pos == 0)
                {
                    // Only the first read is checked, and only in its first 4 KB, where the early
                    // entry names lie; when names match more than one subtype, DOCX beats XLSX and
                    // XLSX beats PPTX.
                    string head = Encoding.ASCII.GetString(buf, 0, Math.Min(got, 4096));
                    isDocx = head.Contains("word/"); isXlsx = head.Contains("xl/"); isPptx = head.Contains("ppt/");
                }
                // The end-of-central-directory record is 22 fixed bytes, so the loop stops where a
                // full record no longer fits.
                for (int i = 0; i + 22 <= got; i++)
                    if (buf[i] == 0x50 && buf[i + 1] == 0x4B && buf[i + 2] == 0x05 && buf[i + 3] == 0x06)
                    {
                        int commentLen = BitConverter.ToUInt16(buf, i + 20);
                        ext = isDocx ? "DOCX" : isXlsx ? "XLSX" : isPptx ? "PPTX" : "ZIP";
                        // The archive ends after the record and its comment; a record at 5000 with
                        // no comment gives 5022.
                        return pos + i + 22 + commentLen;
                    }
                if (got < want) break;
                pos += CH;
            }
            // No end record was found within the cap.
            return 0; // not found = no end of archive
        }

        // Legacy Compound File (DOC/XLS/PPT, OLE2). The real length lives deep in the FAT/MiniFAT
        // chains, so walking it faithfully would cost far more than it's worth. Instead the length
        // is a fixed 64 MB (or the cap, if smaller), and the subtype is guessed from the stream
        // names in the first 4 KB.
        static long OleLength(Stream s, long off, long cap, out string ext)
        {
            ext = "DOC";
            byte[] head = Volumes.ReadAt(s, off, 4096);
            if (head != null)
            {
                // Decoded as UTF-16 so that stream names stored in that form can be matched as
                // text; the subtype stays DOC unless a name is found.
                var txt = Encoding.Unicode.GetString(head, 0, head.Length);
                if (txt.Contains("Workbook")) ext = "XLS";
                else if (txt.Contains("PowerPoint")) ext = "PPT";
            }
            return Math.Min(cap, 64L << 20);
        }

        // TIFF-based raws - parse IFD chain, follow StripOffsets+StripByteCounts,
        // SubIFDs and next-IFD pointers to find the end.
        class TiffInfo
        {
            /// <summary>
            /// Furthest byte end seen so far, relative to the TIFF header, kept below the limit.
            /// </summary>
            public long MaxExtent;
            /// <summary>
            /// Number of IFD offsets taken for parsing, including ones whose contents turned out
            /// unreadable.
            /// </summary>
            public int Ifds;
            public bool Dng;
            public bool Cr2;
            /// <summary>
            /// Dto holds the date string; DateTimeOriginal replaces any plain DateTime value.
            /// </summary>
            public string Make = "", Model = "", Dto = "";
        }

        static long TiffLength(Stream s, long off, long cap, out string ext, out DateTime? date, out string camera)
        {
            var info = ParseTiff(s, off, cap);
            ext = "TIF";
            // An empty or malformed date string gives null.
            date = ParseExifDate(info.Dto);
            camera = (info.Make + " " + info.Model).Trim();
            // Per maker: Sony -> ARW, Nikon -> NEF, Canon -> CR2 (ground truth for Canon raw is the 'CR'
            // right after the TIFF header), Pentax -> PEF, Fuji -> RAF, Olympus -> ORF (already 'II RO'
            // in the magic), Panasonic -> RW2 (already 'II U' in the magic), Samsung -> SRW, DNG stays.
            string mk = info.Make.ToUpperInvariant();
            // The header is checked first: byte 2 holds the ORF or RW2 magic, and bytes 8..9 the
            // Canon "CR" marker. The DNG tag therefore outranks any maker name.
            var hdr = Volumes.ReadAt(s, off, 12);
            if (hdr != null && hdr[2] == 'R') ext = "ORF";
            else if (hdr != null && hdr[2] == 'U') ext = "RW2";
            else if (info.Dng) ext = "DNG";
            else if (hdr != null && hdr[8] == 'C' && hdr[9] == 'R') ext = "CR2";
            else if (mk.Contains("SONY")) ext = "ARW";
            else if (mk.Contains("NIKON")) ext = "NEF";
            else if (mk.Contains("CANON")) ext = "CR2";   // Canon without the 'CR' marker
            else if (mk.Contains("PENTAX") || mk.Contains("RICOH")) ext = "PEF";
            else if (mk.Contains("FUJI")) ext = "RAF";
            else if (mk.Contains("SAMSUNG")) ext = "SRW";
            // Less than 1 KB of extent, or no IFD at all, rejects hits from the loose TIFF
            // signature test.
            if (info.MaxExtent < 1024 || info.Ifds < 1) return 0; // too small to be a real raw
            return Math.Min(info.MaxExtent, cap);
        }

        static DateTime? ParseExifDate(string d)
        {
            // Too short for the 19-character EXIF form; any characters after the 19th are ignored.
            if (string.IsNullOrEmpty(d) || d.Length < 19) return null;
            // EXIF format: "YYYY:MM:DD HH:MM:SS"
            if (DateTime.TryParseExact(d.Substring(0, 19), "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var r))
                return r;
            return null;
        }

        static void ExifFromTiff(Stream tiff, out DateTime? date, out string camera)
        {
            // EXIF payload is a mini-TIFF (IFD0 -> Exif sub-IFD -> DateTimeOriginal, Make, Model)
            var info = ParseTiff(tiff, 0, tiff.Length);
            // An empty date or camera stays null or empty, so the JPEG carver moves on to the next
            // APP1.
            date = ParseExifDate(info.Dto);
            camera = (info.Make + " " + info.Model).Trim();
        }

        static TiffInfo ParseTiff(Stream fs, long baseOff, long limit)
        {
            // The result is returned even when parsing fails halfway, with whatever was gathered
            // so far.
            var r = new TiffInfo();
            try
            {
                byte[] h = Volumes.ReadAt(fs, baseOff, 8);
                if (h == null) return r;
                // Byte order comes from the header: "II" is little-endian and anything else is
                // read big-endian.
                bool le = h[0] == 0x49;
                Func<byte[], int, uint> U16 = (b, o) => le ? (uint)BitConverter.ToUInt16(b, o) : (uint)b[o] << 8 | b[o + 1];
                Func<byte[], int, uint> U32 = (b, o) => le ? BitConverter.ToUInt32(b, o) : (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
                // IFD offsets are relative to baseOff and are processed breadth-first in the order
                // they were found.
                var pending = new Queue<long>();
                pending.Enqueue(U32(h, 4));
                // visited prevents cycles of IFD pointers, and the cap of 60 bounds the total
                // work.
                var visited = new HashSet<long>();
                while (pending.Count > 0 && r.Ifds < 60)
                {
                    long ifd = pending.Dequeue();
                    // Offsets of zero, offsets at or beyond the limit, and offsets already seen
                    // are dropped.
                    if (ifd <= 0 || ifd >= limit || visited.Contains(ifd)) continue;
                    visited.Add(ifd);
                    r.Ifds++;
                    byte[] cnt = Volumes.ReadAt(fs, baseOff + ifd, 2);
                    if (cnt == null) continue;
                    int n = (int)U16(cnt, 0);
                    // An entry count of 0 or above 600 is treated as garbage.
                    if (n == 0 || n > 600) continue;
                    // 12 bytes per entry, plus the 4-byte next-IFD pointer that follows them.
                    byte[] ent = Volumes.ReadAt(fs, baseOff + ifd + 2, n * 12 + 4);
                    if (ent == null) continue;
                    List<long> offs = null, lens = null, jOff = null, jLen = null;
                    for (int i = 0; i < n; i++)
                    {
                        int e = i * 12;
                        uint tag = U16(ent, e), type = U16(ent, e + 2);
                        // Each entry holds a tag, a type, a count, and the value itself or an
                        // offset to it.
                        uint c = U32(ent, e + 4), v = U32(ent, e + 8);
                        int es = 1;
                        // Element size by TIFF type; unknown types and one-byte types count 1.
                        switch (type) { case 3: es = 2; break; case 4: case 9: case 13: es = 4; break; case 5: case 10: es = 8; break; }
                        long bytes = (long)c * es;
                        // Values over 4 bytes are stored at offset v, so their end stretches
                        // MaxExtent; 100 SHORTs at v=5000 end at 5200. Sizes of 64 MB or more are
                        // ignored.
                        if (bytes > 4 && bytes < (1L << 26))
                        {
                            long end = (long)v + bytes;
                            if (end > r.MaxExtent && end < limit) r.MaxExtent = end;
                        }
                        if (tag == 50706) r.Dng = true; // DNGVersion
                        // ASCII metadata (Make/Model/DateTimeOriginal) while we walk the IFD
                        if (type == 2 && (tag == 271 || tag == 272 || tag == 36867 || tag == 306) && bytes > 0 && bytes < 256)
                        {
                            byte[] t;
                            // Values of 4 bytes or less sit inline in the entry's last four bytes.
                            if (bytes <= 4) { t = new byte[bytes]; Array.Copy(ent, e + 8, t, 0, (int)bytes); }
                            else t = Volumes.ReadAt(fs, baseOff + v, (int)bytes);
                            if (t != null)
                            {
                                // NUL padding and spaces are trimmed.
                                string text = Encoding.ASCII.GetString(t).TrimEnd('\0').Trim();
                                // Tag 306 fills Dto only while it is empty, and 36867 always
                                // overwrites it, so DateTimeOriginal wins whatever the entry
                                // order.
                                if (tag == 271) r.Make = text; else if (tag == 272) r.Model = text;
                                else if (tag == 36867) r.Dto = text;
                                else if (string.IsNullOrEmpty(r.Dto)) r.Dto = text;
                            }
                        }
                        // SubIFD and EXIF IFD offsets join the queue, so the raw image IFDs and
                        // the EXIF date are reached.
                        if (tag == 330 || tag == 34665) // SubIFDs / ExifIFD
                            foreach (var x in ReadLongs(fs, baseOff, ent, e, type, c, v, U16, U32)) pending.Enqueue(x);
                        // Strip or tile offsets and byte counts are collected per IFD and paired
                        // up after the entry loop.
                        if (tag == 273 || tag == 324) offs = ReadLongs(fs, baseOff, ent, e, type, c, v, U16, U32);
                        if (tag == 279 || tag == 325) lens = ReadLongs(fs, baseOff, ent, e, type, c, v, U16, U32);
                        if (tag == 513) jOff = ReadLongs(fs, baseOff, ent, e, type, c, v, U16, U32);
                        if (tag == 514) jLen = ReadLongs(fs, baseOff, ent, e, type, c, v, U16, U32);
                    }
                    // Pairs are matched by index, and lists of different lengths are ignored.
                    if (offs != null && lens != null && offs.Count == lens.Count)
                        for (int i = 0; i < offs.Count; i++)
                        {
                            long end = offs[i] + lens[i];
                            if (end > r.MaxExtent && end < limit) r.MaxExtent = end;
                        }
                    if (jOff != null && jLen != null && jOff.Count == jLen.Count)
                        for (int i = 0; i < jOff.Count; i++)
                        {
                            long end = jOff[i] + jLen[i];
                            if (end > r.MaxExtent && end < limit) r.MaxExtent = end;
                        }
                    // The next-IFD pointer follows the last entry.
                    long nextIfd = U32(ent, n * 12); // next-IFD pointer
                    if (nextIfd > 0) pending.Enqueue(nextIfd);
                }
            }
            catch { }
            return r;
        }

        static List<long> ReadLongs(Stream fs, long baseOff, byte[] eb, int e, uint type, uint cnt, uint val,
                                    Func<byte[], int, uint> U16, Func<byte[], int, uint> U32)
        {
            var list = new List<long>();
            // A count of 0 or over 100000 gives an empty list.
            if (cnt > 100000 || cnt == 0) return list;
            // SHORT values take 2 bytes; every other type is read as 4-byte values.
            int es = type == 3 ? 2 : 4;
            long bytes = cnt * es;
            byte[] src;
            int pos;
            // Four bytes or less are inline in the entry, otherwise they are read from the stream
            // at val.
            if (bytes <= 4) { src = eb; pos = e + 8; }
            else { src = Volumes.ReadAt(fs, baseOff + val, (int)bytes); if (src == null) return list; pos = 0; }
            // Values are decoded with the caller's byte-order delegates.
            for (int i = 0; i < cnt; i++) list.Add(type == 3 ? U16(src, pos + 2 * i) : U32(src, pos + 4 * i));
            return list;
        }

        // Pull embedded JPEG preview from TIFF-based raw
        public static byte[] EmbeddedJpeg(Stream s, long off, long len)
        {
            try
            {
                byte[] h = Volumes.ReadAt(s, off, 8);
                if (h == null) return null;
                bool le = h[0] == 0x49;
                Func<byte[], int, uint> U16 = (b, o) => le ? (uint)BitConverter.ToUInt16(b, o) : (uint)b[o] << 8 | b[o + 1];
                Func<byte[], int, uint> U32 = (b, o) => le ? BitConverter.ToUInt32(b, o) : (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
                var pending = new Queue<long>();
                pending.Enqueue(U32(h, 4));
                // There is no visited set here; the limit of 20 dequeues alone bounds cycles.
                int visited = 0;
                long pickOff = 0, pickLen = 0;
                while (pending.Count > 0 && visited++ < 20)
                {
                    long ifd = pending.Dequeue();
                    // IFDs must lie inside the measured length of the file.
                    if (ifd <= 0 || ifd >= len) continue;
                    byte[] cnt = Volumes.ReadAt(s, off + ifd, 2);
                    if (cnt == null) continue;
                    int n = (int)U16(cnt, 0);
                    if (n == 0 || n > 600) continue;
                    byte[] ent = Volumes.ReadAt(s, off + ifd + 2, n * 12 + 4);
                    if (ent == null) continue;
                    long jOff = 0, jLen = 0;
                    List<long> sOff = null, sLen = null;
                    uint comp = 0;
                    for (int i = 0; i < n; i++)
                    {
                        int e = i * 12;
                        uint tag = U16(ent, e), type = U16(ent, e + 2), cnt2 = U32(ent, e + 4), v = U32(ent, e + 8);
                        if (tag == 513) jOff = v;            // JPEGInterchangeFormat = offset
                        else if (tag == 514) jLen = v;       // JPEGInterchangeFormatLength = bytes
                        else if (tag == 259) comp = type == 3 ? U16(ent, e + 8) : v;
                        else if (tag == 330) { foreach (var x in ReadLongs(s, off, ent, e, type, cnt2, v, U16, U32)) pending.Enqueue(x); }
                        else if (tag == 273) sOff = ReadLongs(s, off, ent, e, type, cnt2, v, U16, U32);
                        else if (tag == 279) sLen = ReadLongs(s, off, ent, e, type, cnt2, v, U16, U32);
                    }
                    // A preview found through tags 513/514 must be over 1000 bytes, fit within len
                    // and beat the current pick; the largest one wins.
                    if (jOff > 0 && jLen > 1000 && jLen > pickLen && jOff + jLen <= len) { pickOff = jOff; pickLen = jLen; }
                    // An IFD with compression 6 and a single strip offers that strip as a
                    // candidate too, under the same size rule.
                    if (comp == 6 && sOff != null && sLen != null && sOff.Count == 1 && sLen[0] > pickLen && sOff[0] + sLen[0] <= len)
                    { pickOff = sOff[0]; pickLen = sLen[0]; }
                    long nextIfd = U32(ent, n * 12);
                    if (nextIfd > 0) pending.Enqueue(nextIfd);
                }
                // Previews of 40 MB or more are not read.
                if (pickLen > 0 && pickLen < (40L << 20))
                    return Volumes.ReadAt(s, off + pickOff, (int)pickLen);
            }
            catch { }
            // null when no preview was found or an exception occurred.
            return null;
        }
    }
}
