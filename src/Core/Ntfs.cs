/*
 * Reads an NTFS volume's boot sector, then walks the whole MFT and turns each file record into a
 * listed item with name, folder, date, size and cluster runs. Analyze drives everything: it sets
 * the geometry fields that Fixup, ParseRecord and the run readers rely on, so they may only run
 * after the boot sector is parsed. Records are repaired with Fixup, parsed into Rec objects keyed
 * by record number, and the runs held in extension records are merged into their base records
 * afterwards. The allocation bitmap is loaded last so IsAllocated can tell whether a deleted
 * file's clusters have since been reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RatownikDanych.Core
{
    /// <summary>
    /// Czytnik NTFS. Obejmuje tylko fragment specyfikacji potrzebny do odczytu tablicy MFT
    /// i odnalezienia plików (w tym skasowanych).
    /// </summary>
    public class Ntfs
    {
        private readonly Stream s;
        private readonly VolumeInfo v;
        /// <summary>
        /// bps is bytes per sector, cs the cluster size in bytes, mftLcn the MFT's first cluster,
        /// recSize the MFT record size in bytes and clusters the volume's cluster count; all stay
        /// zero until Analyze reads the boot sector.
        /// </summary>
        private int bps;
        private long cs, mftLcn, recSize, clusters;
        /// <summary>
        /// One bit per cluster, least significant bit first, set when the cluster is in use; stays
        /// null when record 6 or its data cannot be read.
        /// </summary>
        private byte[] bitmap;

        public long ClusterSize { get { return cs; } }

        public Ntfs(Stream stream, VolumeInfo vol) { s = stream; v = vol; }

        /// <summary>
        /// Maps a byte offset to cluster (offset - Start) / cs, then tests bit c &amp; 7 of byte c
        /// &gt;&gt; 3; for example Start + 10 * 4096 with 4096-byte clusters gives cluster 10, byte
        /// 1, mask 4. A missing bitmap, an offset before the volume or past its clusters counts as
        /// free.
        /// </summary>
        public bool IsAllocated(long offset)
        {
            if (bitmap == null || offset < v.Start) return false;
            long c = (offset - v.Start) / cs;
            if (c >= clusters || c >> 3 >= bitmap.Length) return false;
            return (bitmap[c >> 3] & (1 << (int)(c & 7))) != 0;
        }

        /// <summary>
        /// Returns an empty list when the boot sector or $MFT record is unreadable, and also when
        /// cancelled during the MFT scan, because items are only built after the scan. progress
        /// receives bytes of MFT read so far and the total MFT bytes.
        /// </summary>
        public List<FoundItem> Analyze(bool includeExisting, Action<string> say, Func<bool> cancelled, Action<long, long> progress)
        {
            var list = new List<FoundItem>();
            byte[] boot = Volumes.ReadAt(s, v.Start, 512);
            if (boot == null || System.Text.Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ")
            { say(L.S("NTFS: sektor rozruchowy nieczytelny", "NTFS: boot sector unreadable")); return list; }
            bps = BitConverter.ToUInt16(boot, 11);
            int spc = boot[13];
            // Values above 128 encode a power of two: 244 gives 1 << 12 sectors per cluster, while
            // 8 stays 8; with 512-byte sectors the latter makes 4096-byte clusters.
            int perCluster = spc > 128 ? 1 << (256 - spc) : spc;
            cs = (long)bps * perCluster;
            mftLcn = BitConverter.ToInt64(boot, 48);
            sbyte recBytes = (sbyte)boot[64];
            // A negative byte means the record size is 2 to that power, so -10 gives 1024 bytes; a
            // positive one counts clusters per record.
            recSize = recBytes < 0 ? 1L << -recBytes : (long)recBytes * cs;
            // The boot sector holds the total sector count, so dividing by sectors per cluster
            // yields clusters.
            clusters = BitConverter.ToInt64(boot, 40) / perCluster;
            // The 65536 cap also keeps the later (int)recSize casts and per-record buffers in
            // range.
            if (bps < 512 || cs < 512 || recSize < 512 || recSize > 65536)
            { say(L.S("NTFS: nieprawidłowe parametry woluminu", "NTFS: invalid volume parameters")); return list; }

            // Rekord $MFT – najpierw trzeba poznać miejsca przechowywania całej tablicy MFT.
            byte[] mftRec = Volumes.ReadAt(s, v.Start + mftLcn * cs, (int)recSize);
            // Fixup must run before the runs are read, since the last two bytes of each sector
            // hold the check value instead of record data.
            if (mftRec == null || !Fixup(mftRec, 0))
            { say(L.S("NTFS: rekord $MFT nieczytelny – pliki zostaną wyszukane tylko po sygnaturach", "NTFS: $MFT record unreadable – files will be searched by signature only")); return list; }
            long realSize;
            // Record 0 describes the MFT itself, so its unnamed $DATA runs locate every fragment
            // of the table.
            var mftRuns = DataRuns(mftRec, 0, out realSize);
            long mftSize = mftRuns.Sum(r => r[0]) * cs;
            // Allocated clusters can exceed the attribute's real size, so the smaller value bounds
            // the scan.
            if (realSize > 0) mftSize = Math.Min(mftSize, realSize);
            say(L.F("NTFS: tablica MFT {0} ({1} rekordów), {2} fragment(ów)", "NTFS: MFT {0} ({1} records), {2} fragment(s)", Format.Size(mftSize), mftSize / recSize, mftRuns.Count));

            // recs maps record number to parsed record; ext collects (base record number, starting
            // VCN, runs) from extension records for merging after the scan.
            var recs = new Dictionary<long, Rec>();
            var ext = new List<Tuple<long, long, List<long[]>>>();
            long recCount = 0, done = 0;
            int damaged = 0;
            var buf = new byte[1024 * 1024 * 4];
            // Bytes of a record split between two fragments, passed over at the next one's start.
            long carry = 0;
            foreach (var rn in mftRuns)
            {
                // A sparse run has no data on disk, but its slots still advance recCount so record
                // numbers keep matching positions in the table.
                if (rn[1] < 0) { recCount += rn[0] * cs / recSize; continue; }
                long pos = v.Start + rn[1] * cs + carry, left = rn[0] * cs - carry;
                carry = 0;
                while (left > 0 && recCount * recSize < mftSize)
                {
                    if (cancelled()) return list;
                    // Rounding down to whole records keeps every record inside one buffer; with a
                    // 4 MiB buffer and 1024-byte records no rounding is needed. A record that
                    // runs on into the next fragment is counted and skipped.
                    int chunk = (int)Math.Min(buf.Length, left);
                    chunk -= (int)(chunk % recSize);
                    if (chunk == 0) { carry = recSize - left; recCount++; break; }
                    s.Position = pos;
                    int got = 0;
                    // Stream.Read may return fewer bytes than asked, so it is repeated until the
                    // chunk is full or the stream stops yielding data.
                    while (got < chunk) { int k = s.Read(buf, got, chunk - got); if (k <= 0) break; got += k; }
                    // recCount grows for every slot, including skipped ones, so it is the record
                    // number that parent references and base references point to.
                    for (int p = 0; p + recSize <= got && recCount * recSize < mftSize; p += (int)recSize, recCount++)
                    {
                        // Empty or wiped slots lack the signature and are passed over without
                        // counting as damaged.
                        if (BitConverter.ToUInt32(buf, p) != 0x454C4946) continue; // "FILE"
                        if (!Fixup(buf, p)) { damaged++; continue; }
                        ParseRecord(buf, p, recCount, recs, ext);
                    }
                    pos += chunk; left -= chunk; done += chunk;
                    progress(done, mftSize);
                }
            }
            // Rekordy wielofragmentowe – dodaj przebiegi danych z rekordów rozszerzeń do właściwych rekordów
            foreach (var g in ext.GroupBy(x => x.Item1))
            {
                Rec tgt;
                // Resident data has no runs to extend, and extensions whose base record is missing
                // are dropped.
                if (!recs.TryGetValue(g.Key, out tgt) || tgt.Resident != null) continue;
                if (tgt.Runs == null) tgt.Runs = new List<long[]>();
                long have = tgt.Runs.Sum(r => r[0]);
                // have is the next VCN already covered; an extension starting at VCN 100 after 100
                // clusters is appended, while one starting at VCN 50 repeats covered clusters and
                // is ignored.
                foreach (var e in g.OrderBy(x => x.Item2))
                    if (e.Item2 >= have) { tgt.Runs.AddRange(e.Item3); have += e.Item3.Sum(r => r[0]); }
            }
            if (damaged > 0) say(L.S("NTFS: uszkodzonych rekordów MFT: ", "NTFS: damaged MFT records: ") + damaged);

            // Mapa zajętości – żeby oszacować, ile danych ze skasowanych plików przetrwało
            Rec bm;
            // Record 6 is the NTFS $Bitmap file, whose data holds one bit per cluster.
            if (recs.TryGetValue(6, out bm) && bm.Runs != null)
            {
                var ms = new MemoryStream();
                // One byte per eight clusters, rounded up: 1,000,003 clusters need 125,001 bytes.
                long need = (clusters + 7) / 8;
                foreach (var rn in bm.Runs)
                {
                    if (ms == null || ms.Length >= need) break;
                    // Sparse runs get p = -1 and are filled with zero bytes, which read as free
                    // clusters.
                    long todo = Math.Min(rn[0] * cs, need - ms.Length + cs), p = rn[1] < 0 ? -1 : v.Start + rn[1] * cs;
                    while (todo > 0)
                    {
                        int c = (int)Math.Min(todo, 16 * 1024 * 1024);
                        byte[] data = p < 0 ? new byte[c] : Volumes.ReadAt(s, p, c);
                        // Any failed read discards the whole bitmap so that no estimate rests on
                        // partial data.
                        if (data == null) { ms = null; break; }
                        ms.Write(data, 0, c);
                        todo -= c; if (p >= 0) p += c;
                    }
                }
                if (ms != null) bitmap = ms.ToArray();
            }
            if (bitmap == null) say(L.S("NTFS: mapa zajętości nieczytelna – stan skasowanych plików nie zostanie oceniony", "NTFS: allocation bitmap unreadable – the state of deleted files will not be assessed"));

            var cache = new Dictionary<long, string>();
            // Builds a folder path by following parent references up to 64 levels, stopping at
            // record 5, the root, or at a self-parent or unknown parent; a missing or nameless
            // ancestor adds the localized no-folder marker. Parts are reversed, joined with
            // backslashes and cached under the starting record number.
            Func<long, string> folder = no =>
            {
                string f;
                if (cache.TryGetValue(no, out f)) return f;
                var parts = new List<string>();
                long cur = no;
                for (int k = 0; k < 64; k++)
                {
                    if (cur == 5) break; // korzeń systemu
                    Rec r2;
                    if (!recs.TryGetValue(cur, out r2) || r2.Name == null) { parts.Add(L.S("_bez_folderu", "_no_folder")); break; }
                    parts.Add(r2.Name);
                    if (r2.Parent == cur || r2.Parent < 0) break;
                    cur = r2.Parent;
                }
                parts.Reverse();
                f = string.Join("\\", parts);
                cache[no] = f; return f;
            };

            int namedDeleted = 0, namedTotal = 0;
            foreach (var r in recs.Values)
            {
                // Record numbers below 24 are reserved for NTFS metadata; directories, nameless
                // records and records with no $DATA are not listed.
                if (r.Dir || r.No < 24 || r.Name == null || !r.HasData) continue;
                if (r.InUse) namedTotal++; else namedDeleted++;
                // The counts are taken before this filter, so the summary reports existing files
                // even when they are hidden.
                if (r.InUse && !includeExisting) continue;
                // Names starting with $ directly under the root are metadata files such as $MFT.
                if (r.Name.StartsWith("$") && r.Parent == 5) continue; // pliki systemowe NTFS
                var it = new FoundItem
                {
                    Name = r.Name, Volume = v, Source = ItemSource.Directory,
                    Date = r.Mtime, WasDeleted = !r.InUse,
                    Folder = r.Parent == 5 ? "" : folder(r.Parent), Existing = r.InUse
                };
                // The extension is upper-cased without its dot, and "?" marks a name with none.
                it.Ext = (Path.GetExtension(r.Name) ?? "").TrimStart('.').ToUpperInvariant();
                if (it.Ext.Length == 0) it.Ext = "?";
                it.Category = Engine.CategoryForExt(it.Ext);

                // Resident data was copied out of the record, so no clusters exist; Cluster 0 and
                // the volume start fill the location fields.
                if (r.Resident != null) { it.Resident = r.Resident; it.Size = it.DeclaredSize = r.Resident.Length; it.Offset = v.Start; it.Cluster = 0; it.SetNote("Mały plik zapisany w całości w tablicy MFT.", "Small file stored entirely in the MFT."); }
                else
                {
                    // Size stays -1 when no VCN-0 header was seen, so such records are dropped,
                    // while a genuine size of 0 is listed as an empty file.
                    if (r.Runs == null || r.Runs.Count == 0 || r.Size <= 0)
                    {
                        // pliki o zerowym rozmiarze (puste dokumenty) – pokaż
                        if (r.Size == 0) { it.Resident = new byte[0]; it.Size = 0; list.Add(it); }
                        continue;
                    }
                    it.Runs = r.Runs; it.Size = it.DeclaredSize = r.Size;
                    // Sparse runs carry -1 instead of a cluster, so the first real run gives the
                    // starting cluster; an all-sparse file falls back to cluster 0.
                    var first = r.Runs.FirstOrDefault(rn => rn[1] >= 0);
                    it.Cluster = first != null ? first[1] : 0;
                    it.Offset = v.Start + it.Cluster * cs;
                    // Only runs with real clusters count, so one data run plus sparse gaps is not
                    // marked fragmented.
                    if (r.Runs.Count(rn => rn[1] >= 0) > 1) it.Status = ItemStatus.Fragmented;
                    // ile klastrów zostało zajętych przez inne dane po skasowaniu
                    if (!r.InUse && bitmap != null)
                    {
                        long tot = 0, hit = 0, left = r.Size;
                        foreach (var rn in r.Runs)
                        {
                            // Only clusters covering the real size are tested: size 10000 with
                            // 4096-byte clusters and a 5-cluster run checks ceil(10000/4096) = 3
                            // clusters.
                            long n = Math.Min(rn[0], (left + cs - 1) / cs);
                            left -= n * cs;
                            if (rn[1] >= 0)
                                for (long i = 0; i < n; i++)
                                {
                                    tot++;
                                    if (IsAllocated(v.Start + (rn[1] + i) * cs)) hit++;
                                }
                            if (left <= 0) break;
                        }
                        // If 1 of 3 checked clusters is in use, the note reports 100 * 1 / 3 = 33
                        // percent using integer division.
                        if (tot > 0 && hit == tot) { it.Status = ItemStatus.Overwritten; it.SetNote("Wszystkie klastry pliku są już zajęte przez inne dane.", "All clusters of the file are already used by other data."); }
                        else if (hit > 0) { it.Status = ItemStatus.Partial; it.SetNoteF("Część danych ({0}%) mogła zostać nadpisana – plik może być uszkodzony.", "Part of the data ({0}%) may have been overwritten – the file may be damaged.", 100 * hit / tot); }
                    }
                    // These checks run after the overwrite estimate, so they set Partial even when
                    // Overwritten was chosen.
                    if (r.Compressed) { it.Status = ItemStatus.Partial; it.SetNote("Plik skompresowany przez NTFS – zostaną zapisane surowe (skompresowane) dane.", "File compressed by NTFS – raw (compressed) data will be saved."); }
                    if (r.Encrypted) { it.Status = ItemStatus.Partial; it.SetNote("Plik zaszyfrowany (EFS) – bez klucza użytkownika dane będą nieczytelne.", "Encrypted file (EFS) – without the user's key the data will be unreadable."); }
                }
                list.Add(it);
            }
            say(L.F("NTFS: plików skasowanych z nazwą: {0}, istniejących: {1}", "NTFS: deleted files with names: {0}, existing: {1}", namedDeleted, namedTotal) + (includeExisting ? "" : L.S(" (istniejące pominięte – włącz opcję, aby je pokazać)", " (existing files skipped – enable the option to show them)")));
            return list;
        }

        /// <summary>
        /// Parent -1 means no name attribute was read, NameNs 9 ranks below any real namespace so
        /// the first name is always taken, and Size -1 means no VCN-0 data header was seen.
        /// </summary>
        private class Rec
        {
            public long No, Parent = -1;
            public string Name;
            public bool Dir, InUse, Compressed, Encrypted, HasData;
            public DateTime? Mtime;
            public int NameNs = 9;
            public long Size = -1;
            public List<long[]> Runs;
            public byte[] Resident;
        }

        /// <summary>
        /// Reads one fixed-up record at offset p; extension records only add their data runs to
        /// ext, while base records are walked attribute by attribute into a Rec stored under no.
        /// </summary>
        private void ParseRecord(byte[] b, int p, long no, Dictionary<long, Rec> recs, List<Tuple<long, long, List<long[]>>> ext)
        {
            int flags = BitConverter.ToUInt16(b, p + 22);
            // Only the low 48 bits of an NTFS file reference are the record number; the upper 16
            // hold a sequence number.
            long baseRecord = BitConverter.ToInt64(b, p + 32) & 0xFFFFFFFFFFFFL;
            // A nonzero base reference marks an extension record, which carries no name or flags
            // of its own.
            if (baseRecord != 0)
            {
                long rs, vcn;
                var r = DataRunsV(b, p, out rs, out vcn);
                if (r.Count > 0) ext.Add(Tuple.Create(baseRecord, vcn, r));
                return;
            }
            // Header flag bit 0 means the record is in use, bit 1 that it is a directory.
            var rec = new Rec { No = no, InUse = (flags & 1) != 0, Dir = (flags & 2) != 0 };
            int attrOff = p + BitConverter.ToUInt16(b, p + 20);
            int end = p + (int)recSize;
            bool gotData = false;
            // Stops at the end marker or at any length that is too short or runs past the record,
            // so a corrupt attribute cannot move the walk outside it.
            while (attrOff + 16 <= end)
            {
                uint type = BitConverter.ToUInt32(b, attrOff);
                if (type == 0xFFFFFFFFu) break;
                int len = BitConverter.ToInt32(b, attrOff + 4);
                if (len < 16 || attrOff + len > end) break;
                bool nonres = b[attrOff + 8] == 1;
                int nameLen = b[attrOff + 9];
                int attrFlags = BitConverter.ToUInt16(b, attrOff + 12);
                if (!nonres)
                {
                    // Only $STANDARD_INFORMATION (0x10), $FILE_NAME (0x30) and $DATA (0x80) are
                    // read; other resident attributes are skipped.
                    if (type == 0x10 || type == 0x30 || type == 0x80)
                    {
                        int vlen = BitConverter.ToInt32(b, attrOff + 16);
                        int vo = BitConverter.ToUInt16(b, attrOff + 20);
                        int vStart = attrOff + vo;
                        // A value that would extend past its attribute is skipped rather than
                        // read.
                        if (vo < 16 || vStart + vlen > attrOff + len) { attrOff += len; continue; }
                        if (type == 0x10 && vlen >= 48)
                        {
                            // The second timestamp in $STANDARD_INFORMATION is the modification
                            // time.
                            rec.Mtime = Ft(BitConverter.ToInt64(b, vStart + 8));
                            // 0x4000 is the Windows encrypted file attribute.
                            if ((BitConverter.ToUInt32(b, vStart + 32) & 0x4000) != 0) rec.Encrypted = true;
                        }
                        if (type == 0x30 && vlen >= 66)
                        {
                            int nl = b[vStart + 64];
                            int ns = b[vStart + 65];
                            // Lower rank wins, and only a strictly better rank replaces the name:
                            // a DOS name read first gets rank 3, and a later Win32 name (rank 0)
                            // takes its place.
                            int rank = ns == 1 ? 0 : ns == 3 ? 1 : ns == 0 ? 2 : 3; // pełny Win32 > Win32+DOS > POSIX > DOS
                            if (rank < rec.NameNs && 66 + nl * 2 <= vlen)
                            {
                                rec.NameNs = rank;
                                rec.Name = System.Text.Encoding.Unicode.GetString(b, vStart + 66, nl * 2);
                                // Parent and time come from the same name attribute as the chosen
                                // name; the time is used only when $STANDARD_INFORMATION supplied
                                // none.
                                rec.Parent = BitConverter.ToInt64(b, vStart) & 0xFFFFFFFFFFFFL;
                                if (rec.Mtime == null) rec.Mtime = Ft(BitConverter.ToInt64(b, vStart + 16));
                            }
                        }
                        // Only the first unnamed $DATA counts; named attributes are alternate
                        // streams, not the file's content.
                        if (type == 0x80 && nameLen == 0 && !gotData)
                        {
                            gotData = true; rec.HasData = true;
                            rec.Resident = new byte[vlen];
                            Array.Copy(b, vStart, rec.Resident, 0, vlen);
                        }
                    }
                }
                else
                {
                    if (type == 0x80 && nameLen == 0 && !gotData)
                    {
                        gotData = true; rec.HasData = true;
                        // Attribute flag bit 0 marks NTFS compression, so the runs hold compressed
                        // data.
                        if ((attrFlags & 1) != 0) rec.Compressed = true;
                        long realSize, vcn0;
                        rec.Runs = DataRunsAt(b, attrOff, len, out realSize, out vcn0);
                        // Only the header starting at VCN 0 carries the stream's real size, so
                        // other pieces leave Size at -1.
                        if (vcn0 == 0) rec.Size = realSize;
                    }
                }
                attrOff += len;
            }
            if (!gotData && !rec.Dir) rec.HasData = false;
            recs[no] = rec;
        }

        /// <summary>
        /// Converts a FILETIME to local time; zero, negative, unconvertible values or years outside
        /// 1980 to 2100 give null so no date is shown.
        /// </summary>
        private static DateTime? Ft(long ft)
        {
            try
            {
                if (ft <= 0) return null;
                var d = DateTime.FromFileTime(ft);
                return d.Year >= 1980 && d.Year <= 2100 ? d : (DateTime?)null;
            }
            catch { return null; }
        }

        // Usunięcie przeplotu kontroli sektorów – bez tego dane byłyby przemieszane co 512 bajtów
        private bool Fixup(byte[] r, int p)
        {
            // The header holds the update sequence array offset and its entry count, the first
            // entry being the check value itself.
            if (BitConverter.ToUInt32(r, p) != 0x454C4946) return false;
            int usaOff = BitConverter.ToUInt16(r, p + 4);
            int usaCount = BitConverter.ToUInt16(r, p + 6);
            // Fewer than two entries leaves no sector to restore, and an array reaching past the
            // record cannot be trusted.
            if (usaCount < 2 || usaOff + usaCount * 2 > recSize) return false;
            ushort seq = BitConverter.ToUInt16(r, p + usaOff);
            for (int i = 1; i < usaCount; i++)
            {
                // The last two bytes of each 512-byte stride must hold the check value, whatever
                // the sector size: with 1024-byte records these sit at p + 510 and p + 1022.
                int at = p + i * 512 - 2;
                if (at + 2 > p + recSize) break;
                if (BitConverter.ToUInt16(r, at) != seq) return false; // uszkodzony rekord
                // Restores the original bytes saved in the array; the buffer is changed in place,
                // so a record must not be fixed twice.
                r[at] = r[p + usaOff + i * 2]; r[at + 1] = r[p + usaOff + i * 2 + 1];
            }
            return true;
        }

        /// <summary>
        /// Returns the runs of the first unnamed non-resident $DATA in the record at p, discarding
        /// the starting VCN.
        /// </summary>
        private List<long[]> DataRuns(byte[] r, int p, out long realSize)
        {
            long vcn0;
            return DataRunsV(r, p, out realSize, out vcn0);
        }

        /// <summary>
        /// Gives an empty list, realSize -1 and startVcn 0 when the record has no unnamed
        /// non-resident $DATA; otherwise defers to DataRunsAt for the first one found.
        /// </summary>
        private List<long[]> DataRunsV(byte[] r, int p, out long realSize, out long startVcn)
        {
            realSize = -1;
            startVcn = 0;
            int attrOff = p + BitConverter.ToUInt16(r, p + 20);
            int end = p + (int)recSize;
            while (attrOff + 16 <= end)
            {
                uint type = BitConverter.ToUInt32(r, attrOff);
                if (type == 0xFFFFFFFFu) break;
                int len = BitConverter.ToInt32(r, attrOff + 4);
                if (len < 16 || attrOff + len > end) break;
                if (type == 0x80 && r[attrOff + 8] == 1 && r[attrOff + 9] == 0)
                    return DataRunsAt(r, attrOff, len, out realSize, out startVcn);
                attrOff += len;
            }
            return new List<long[]>();
        }

        /// <summary>
        /// Decodes the mapping pairs of a non-resident attribute at a into {length in clusters,
        /// LCN}, with LCN -1 for sparse runs. Parsing stops at a zero byte, a bad header, the
        /// attribute's end or a negative LCN, keeping the runs read so far.
        /// </summary>
        private static List<long[]> DataRunsAt(byte[] r, int a, int len, out long realSize, out long startVcn)
        {
            var runs = new List<long[]>();
            startVcn = BitConverter.ToInt64(r, a + 16);
            realSize = BitConverter.ToInt64(r, a + 48); // realny rozmiar atrybutu
            // The run list offset is relative to the attribute start.
            int p = a + BitConverter.ToUInt16(r, a + 32);
            long lcn = 0;
            while (p < a + len && r[p] != 0)
            {
                int hdr = r[p];
                // The low nibble gives the byte count of the length field, the high nibble that of
                // the signed offset field; header 0x21 means 1 length byte and 2 offset bytes.
                int lenSize = hdr & 0xF, offSize = hdr >> 4;
                p++;
                if (lenSize == 0 || lenSize > 8 || offSize > 8 || p + lenSize + offSize > a + len) break;
                long rlen = 0;
                for (int i = 0; i < lenSize; i++) rlen |= (long)r[p + i] << (8 * i);
                p += lenSize;
                long off = 0;
                for (int i = 0; i < offSize; i++) off |= (long)r[p + i] << (8 * i);
                // Offsets are signed and relative to the previous run: a one-byte offset of 0xF0
                // becomes 240 - 256 = -16, moving 16 clusters back.
                if (offSize > 0 && offSize < 8 && (r[p + offSize - 1] & 0x80) != 0) off -= 1L << (8 * offSize);
                p += offSize;
                if (rlen <= 0) break;
                // A run without an offset field is sparse and leaves the running LCN unchanged.
                if (offSize == 0) runs.Add(new long[] { rlen, -1 }); // przebieg rzadki (sparse)
                else { lcn += off; if (lcn < 0) break; runs.Add(new long[] { rlen, lcn }); }
            }
            return runs;
        }
    }
}
