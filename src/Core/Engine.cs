/*
 * Reads a source drive in 8 MiB chunks, collecting FAT32 and exFAT directory entries and
 * file-signature hits at cluster-aligned or 4 kB-aligned offsets, then reads each NTFS volume's
 * file table. Analyze merges these into one list. Named directory entries are judged complete,
 * fragmented, partial or overwritten from their FAT chain and the next signature start. NTFS items
 * are added as they come. Signature hits that fall outside every known file are measured up to the
 * next start. Recover writes a chosen list into a folder tree, reading resident bytes, NTFS runs,
 * one contiguous span or a cluster chain. Run and Recover share one cancel flag and one source
 * stream opener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RatownikDanych.Core {
    public class Engine {
        public readonly string SourcePath;
        /// <summary>
        /// Bounds the read loop, is passed to the stream opener and to volume detection, and caps
        /// container ranges in Analyze.
        /// </summary>
        public readonly long   SourceLength;

        /// <summary>
        /// Set by Cancel and polled in the loops of Run, Analyze and Recover; volatile so a write
        /// from another thread is seen by a running loop. Run and Recover reset it on entry, so a
        /// Cancel made before a call has no effect on that call.
        /// </summary>
        volatile bool cancel;

        public event Action<ScanProgress> Progress;
        public event Action<string> Log;
        public void Cancel() { cancel = true; }

        /// <summary>
        /// Replaced by Run. Items is replaced only when Analyze reaches its end; a cancel seen
        /// inside its loops leaves the previous list in place.
        /// </summary>
        public List<VolumeInfo> VolumesFound = new List<VolumeInfo>();
        public List<FoundItem>  Items = new List<FoundItem>();

        public Engine(string path, long length) { SourcePath = path; SourceLength = length; }

        Stream Open() { return DevStream.Open(SourcePath, SourceLength); }

        /// <summary>
        /// The handler is copied to a local first so that an unsubscribe on another thread cannot
        /// null it between the check and the call.
        /// </summary>
        void Say(string s) { var l = Log; if (l != null) l(s); }

        /// <summary>
        /// One pass over the whole source collects entries and hits, then NTFS volumes are read,
        /// then Analyze builds Items. Analyze still runs after a cancel during reading, using
        /// whatever was gathered.
        /// </summary>
        public void Run(ScanOptions opt) {
            cancel = false;
            using (Stream s = Open()) {
                // 1) wykrywanie struktur
                VolumesFound = Volumes.Detect(s, SourceLength);
                foreach (var v in VolumesFound)
                    Say(L.S("Wolumin: ", "Volume: ") + v.FsName + L.S(", początek ", ", start ") + Format.Size(v.Start)
                        + L.S(", rozmiar ", ", size ") + Format.Size(v.Length)
                        + (v.ClusterSize > 0 ? L.S(", klaster ", ", cluster ") + Format.Size(v.ClusterSize) : ""));
                if (VolumesFound.Count == 0) Say(L.S("Nie rozpoznano systemu plików – skanowanie po sygnaturach na całym nośniku.", "No file system recognised – scanning the whole drive by file signatures."));

                var entries = new List<DirEntry>();
                var hits = new List<SigHit>();

                long total = SourceLength;
                // 8 << 20 is 8 MiB. The buffer holds 1024 more bytes so detectors near the chunk
                // end can look past it, while only offsets below analyze count as starts.
                const int BufSize = 8 << 20;
                var buf = new byte[BufSize + 1024];
                long pos = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long lastReport = 0;

                while (pos < total && !cancel) {
                    s.Position = pos;
                    // A short read shrinks both the overlap and analyze; a result of zero or less
                    // ends the loop early, leaving pos below total.
                    int read = s.Read(buf, 0, buf.Length);
                    if (read <= 0) break;
                    int analyze = Math.Min(read, BufSize);
                    // Volumes overlapping the chunk [pos, pos + analyze).
                    var vols = VolumesFound.Where(v => v.Start < pos + analyze && v.Start + v.Length > pos).ToList();

                    // NTFS volumes are not scanned here; their file table is read after the loop.
                    if (opt.DirectoryEntries)
                        foreach (var v in vols) {
                            if (v.Fs == FsKind.ExFat) DirScan.ScanExFat(buf, read, analyze, pos, v, entries);
                            else if (v.Fs == FsKind.Fat32) DirScan.ScanFat32(buf, read, analyze, pos, v, entries);
                        }

                    if (opt.Signatures) {
                        // zakresy startów: wyrównane do klastra systemu plików,
                        // a poza systemami plików – przesuwne okno co 4 kB
                        var ranges = new List<long[]>();
                        // Fine grain tests every 512 bytes of the chunk, with no regard to
                        // volumes.
                        if (opt.FineGrain) {
                            ranges.Add(new long[] { pos, 512, pos + analyze });
                        }
                        else {
                            foreach (var v in vols) {
                                // Volumes with an unknown file system or clusters under 512 bytes
                                // get no cluster-aligned range.
                                if (v.ClusterSize < 512 || v.Fs == FsKind.Unknown) continue;
                                long cs = v.ClusterSize;
                                long from = Math.Max(pos, v.HeapOffset);
                                long to = Math.Min(pos + analyze, v.Start + v.Length);
                                long rel = from - v.HeapOffset;
                                // Rounds from up to the next cluster boundary counted from
                                // HeapOffset. Example: heap 1,049,600, cluster 32,768, pos
                                // 8,388,608 gives rel 7,339,008, rel % cs 31,744 and a step of
                                // 1,024, so from is 8,389,632.
                                from += (cs - rel % cs) % cs;
                                ranges.Add(new long[] { from, cs, to });
                            }
                            // The fourth element marks the range as lying outside file systems.
                            // Its start is the first 4096 multiple at or after pos: pos 10,000
                            // gives 12,288.
                            ranges.Add(new long[] { pos + (4096 - pos % 4096) % 4096, 4096, pos + analyze, 1 });
                        }
                        // An offset reached by more than one range is tested only once.
                        var seen = new HashSet<long>();
                        foreach (var r in ranges) {
                            for (long off = r[0]; off < r[2]; off += r[1]) {
                                // Marked ranges skip offsets in a recognised volume's data area,
                                // from HeapOffset to the volume end, leaving those to the
                                // per-volume cluster ranges.
                                if (r.Length > 3 && vols.Any(v => v.Fs != FsKind.Unknown && off >= v.HeapOffset && off < v.Start + v.Length)) continue;
                                int bo = (int)(off - pos);
                                // Detection needs at least 16 bytes present in the buffer from the
                                // tested offset.
                                if (bo < 0 || bo + 16 > read || !seen.Add(off)) continue;
                                string kind, info;
                                // A hit is kept only when its kind is among the requested kinds.
                                if ((kind = Carver.Detect(buf, bo, read, out info)) != null && opt.Kinds.Contains(kind))
                                    hits.Add(new SigHit { Offset = off, Kind = kind, Info = info });
                            }
                        }
                    }

                    // Advancing by analyze rather than read means the overlap tail is read again
                    // as the start of the next chunk.
                    pos += analyze;

                    // Progress is sent only when more than 400 ms have passed since the last
                    // report.
                    if (sw.ElapsedMilliseconds - lastReport > 400) {
                        lastReport = sw.ElapsedMilliseconds;
                        Report(new ScanProgress {
                            Done = pos, Total = total, Entries = entries.Count, Signatures = hits.Count,
                            Phase = L.S("Odczyt nośnika", "Reading drive"),
                            MBps = (pos / 1048576.0) / Math.Max(0.001, sw.Elapsed.TotalSeconds)
                        });
                    }
                }
                Report(new ScanProgress { Done = pos, Total = total, Entries = entries.Count, Signatures = hits.Count, Phase = L.S("Analiza znalezisk", "Analysing findings"), MBps = 0 });
                Say(L.F("Odczytano {0} w {1}. Wpisów katalogów: {2}, sygnatur: {3}",
                    "Read {0} in {1}. Directory entries: {2}, signatures: {3}",
                    Format.Size(pos), sw.Elapsed.ToString("hh\\:mm\\:ss"), entries.Count, hits.Count) + (DevStream.BadBlocks > 0 ? L.S(", nieczytelnych bloków: ", ", unreadable blocks: ") + DevStream.BadBlocks : ""));

                // 3) NTFS – osobna ścieżka (tablica plików)
                var ntfsItems = new List<FoundItem>();
                // An Ntfs object is kept for every NTFS volume even when directory entries are
                // off, because Analyze asks it which offsets are allocated.
                var ntfsVols = new List<Ntfs>();
                foreach (var v in VolumesFound.Where(x => x.Fs == FsKind.Ntfs)) {
                    if (cancel) break;
                    var nv = new Ntfs(s, v);
                    ntfsVols.Add(nv);
                    if (!opt.DirectoryEntries) continue;
                    // IOException is rethrown and aborts Run. Other errors are logged, that volume
                    // adds no items, and the loop goes on.
                    try {
                        // Total is kept at least 1 in these progress reports.
                        ntfsItems.AddRange(nv.Analyze(opt.IncludeExisting, Say, () => cancel,
                            (d, t) => Report(new ScanProgress { Done = d, Total = Math.Max(1, t), Entries = entries.Count + ntfsItems.Count, Signatures = hits.Count, Phase = L.S("Odczyt tablicy plików NTFS (MFT)", "Reading the NTFS file table (MFT)") })));
                    }
                    catch (IOException) { throw; }
                    catch (Exception ex) { Say(L.S("NTFS: błąd odczytu tablicy plików – ", "NTFS: error reading the file table – ") + ex.Message); }
                }

                Analyze(s, entries, hits, opt, ntfsItems, ntfsVols);
            }
        }

        VolumeInfo VolumeAt(long pos) {
            foreach (var v in VolumesFound) if (pos >= v.Start && pos < v.Start + v.Length) return v;
            return null;
        }

        void Report(ScanProgress p) { var pr = Progress; if (pr != null) pr(p); }

        //  --------  analiza wyników i połączenie wpisów katalogu z sygnaturami  --------

        void Analyze(Stream s, List<DirEntry> entries, List<SigHit> hits, ScanOptions opt, List<FoundItem> ntfsItems, List<Ntfs> ntfsVols) {
            var items = new List<FoundItem>();
            // Sorted by offset, which the coveredTo skip in step 3 depends on.
            hits.Sort((a, b) => a.Offset.CompareTo(b.Offset));

            //  pliki-kontenery (RAW, sekwencje video) – ich zakresy służą do pomijania
            //  JPEG-ów siedzących w ich wnętrzu przy wyliczaniu granic
            var containers = new List<long[]>();
            // RAW and VIDEO hits are measured with no limit. A container is kept only if it has a
            // positive length and ends within the source.
            foreach (var h in hits)
                if (h.Kind == "RAW" || h.Kind == "VIDEO") {
                    long ml = Carver.Measure(s, h.Offset, h.Kind, h.Info, long.MaxValue, out _, out _, out _);
                    if (ml > 0 && h.Offset + ml <= SourceLength) containers.Add(new[] { h.Offset, h.Offset + ml });
                }
            // A directory entry whose first cluster starts with a RAW or VIDEO signature also
            // spans a container over its declared size.
            foreach (var e in entries)
                if (!e.IsDir && e.Size > 0) {
                    long off = e.Volume.ClusterToOffset(e.FirstCluster);
                    var hd = Volumes.ReadAt(s, off, 16);
                    string k = hd == null ? null : Carver.Detect(hd, 0, 16, out _);
                    if (k == "RAW" || k == "VIDEO") containers.Add(new[] { off, off + e.Size });
                }
            containers.Sort((a, b) => a[0].CompareTo(b[0]));
            var contStarts = containers.Select(c => c[0]).ToList();
            // Finds the last container start below o (an exact match steps back one) and tests at
            // most 8 starts going backward. Example: starts 0, 100, 500 and o = 300 give i = 1, so
            // ranges 1 and 0 are tested.
            Func<long, bool> insideContainer = o => {
                // zakresy uporządkowane po początku – wystarczy sprawdzić kilka najbliższych startów
                int i = contStarts.BinarySearch(o); if (i < 0) i = ~i - 1; else i--;
                // Strict comparisons: an offset equal to a container's start or end is not inside
                // it.
                for (int k = i; k >= 0 && k > i - 8; k--) if (o > containers[k][0] && o < containers[k][1]) return true;
                return false;
            };

            // offsety sygnatur posortowane (do wyliczania dostępnego rozmiaru skasowanych plików);
            // pomijamy JPEG-i bez danych EXIF wewnątrz RAW/VIDEO
            var sigOffsets = hits.Where(h => !(h.Kind == "JPEG" && h.Info != "exif" && insideContainer(h.Offset))).Select(h => h.Offset).ToList();
            // Must stay sorted for the BinarySearch calls in AvailableUntilNextStart and the chain
            // conflict test.
            sigOffsets.Sort();
            // Maps a start offset to its item. Whichever source claims an offset first keeps it:
            // directory entries, then NTFS, then signatures.
            var bySigOffset = new Dictionary<long, FoundItem>();

            // mapowanie adres→nazwa folderu, żeby pliki trafiły do katalogów tak jak na dysku
            var dirNames = new Dictionary<long, string>();
            // Keyed by the byte offset of each directory's first cluster; on a duplicate offset
            // the first name wins.
            foreach (var e in entries) if (e.IsDir) { long off = e.Volume.ClusterToOffset(e.FirstCluster); if (!dirNames.ContainsKey(off)) dirNames[off] = e.Name; }

            int done = 0;

            // 1) najpierw pliki z katalogów (kasowane pierwszeństwo, by z ntfsItems nie duplikować)
            var existingPos = new List<long[]>();
            foreach (var e in entries) {
                if (cancel) return;
                if (e.IsDir || e.Size <= 0) continue;
                // Existing files that are not wanted are still recorded as occupied, so signature
                // hits inside them are dropped later.
                if (e.InUse && !opt.IncludeExisting) { long o0 = e.Volume.ClusterToOffset(e.FirstCluster); existingPos.Add(new[] { o0, o0 + e.Size }); continue; }
                long off = e.Volume.ClusterToOffset(e.FirstCluster);
                if (bySigOffset.ContainsKey(off)) continue; // ten sam plik widziany dwa razy

                var fi = new FoundItem {
                    Name = e.Name, Size = e.Size, DeclaredSize = e.Size, Offset = off, Cluster = e.FirstCluster,
                    Volume = e.Volume, Source = ItemSource.Directory, Date = e.Modified ?? e.Created,

                    WasDeleted = !e.InUse, Existing = e.InUse
                };
                // Upper-case extension without the dot, or "?" when there is none.
                fi.Ext = (Path.GetExtension(e.Name) ?? "").TrimStart('.').ToUpperInvariant();
                if (fi.Ext.Length == 0) fi.Ext = "?";
                fi.Category = CategoryForExt(fi.Ext);
                // folder z tablicy plików
                long entrySector = e.EntryOffset - (e.EntryOffset - e.Volume.HeapOffset) % e.Volume.ClusterSize;
                if (dirNames.TryGetValue(entrySector, out var dname)) fi.Folder = dname;

                // Rounded up: 100,000 bytes in 32,768-byte clusters need 4.
                long clusters = (e.Size + e.Volume.ClusterSize - 1) / e.Volume.ClusterSize;
                List<long> chain = e.NoFatChain ? null : DirScan.FatChain(s, e.Volume, e.FirstCluster, e.Size);
                // The chain is trusted only if it exists and has exactly that many clusters.
                bool chainOk = chain != null && chain.Count == clusters;
                bool chainConflict = false;
                if (chainOk)
                    for (int i = 1; i < chain.Count; i++) {
                        long co = e.Volume.ClusterToOffset(chain[i]);
                        // From the second cluster on, a signature start at a cluster's offset
                        // means another file has begun there.
                        if (sigOffsets.BinarySearch(co) >= 0) { chainConflict = true; break; }
                    }
                // Stays true when there is no chain; it is read only if the chain is trusted.
                bool contiguous = true;
                if (chain != null)
                    for (int i = 1; i < chain.Count; i++)
                        if (chain[i] != chain[i - 1] + 1) { contiguous = false; break; }

                // Bytes from off to the next signature start after it, or to the volume end.
                long availEnd = AvailableUntilNextStart(off, sigOffsets, e.Volume);
                if (chainOk && !chainConflict) {
                    if (contiguous) { fi.Chain = null; fi.Status = ItemStatus.Complete; }
                    else { fi.Chain = chain; fi.Status = ItemStatus.Fragmented; }
                }
                else {
                    fi.Chain = null;
                    // Without a trusted chain the file is taken as contiguous up to the next
                    // start. Example: 5,000,000 bytes with the next start 3,145,728 bytes on gives
                    // Size 3,145,728 and Partial; an availEnd of 0 gives Overwritten.
                    if (e.Size <= availEnd) fi.Status = ItemStatus.Complete;
                    else {
                        fi.Size = Math.Max(availEnd, 0);
                        fi.Status = fi.Size > 0 ? ItemStatus.Partial : ItemStatus.Overwritten;
                        fi.SetNoteF("Dane za pozycją {0} zostały nadpisane przez inny plik.", "Data after {0} was overwritten by another file.", Format.Size(availEnd));
                    }
                }

                // sprawdź początek na dysku (mógł zostać nadpisany)
                var head = Volumes.ReadAt(s, off, 16);
                string hk = head == null ? null : Carver.Detect(head, 0, 16, out _);
                // Only photo, RAW and video extensions are marked lost when the first 16 bytes
                // match no signature; a failed read leaves the status as it was.
                if (head != null && hk == null && IsMediaExt(fi.Ext)) {
                    fi.Status = ItemStatus.Overwritten;
                    fi.SetNote("Początek pliku został nadpisany – dane niedostępne.", "The start of the file was overwritten – data unavailable.");
                    fi.Size = 0;
                }
                if (hk == "RAW" || hk == "JPEG") {
                    // Reads only the date and camera; the measured length is discarded.
                    Carver.Measure(s, off, hk, "", Math.Max(fi.Size, 1), out _, out var d1, out var c1);
                    if (d1.HasValue) fi.Date = d1;
                    fi.Camera = c1;
                }
                items.Add(fi);
                bySigOffset[off] = fi;
                // Every 200 entries; Done equals Total because reading is over.
                if (++done % 200 == 0) Report(new ScanProgress{Done=SourceLength,Total=SourceLength,Entries=entries.Count,Signatures=hits.Count,Phase=L.S("Analiza wpisów ", "Analysing entries ") + done + "/" + entries.Count});
            }

            // 2) wpisy NTFS
            foreach (var fi in ntfsItems) {
                items.Add(fi);
                // Resident items hold their data in the file record and have no disk span, so they
                // claim no offset.
                if (fi.Resident == null && !bySigOffset.ContainsKey(fi.Offset)) bySigOffset[fi.Offset] = fi;
            }

            //  zakresy zajęte przez znane pliki
            var existing = new List<long[]>(existingPos);
            foreach (var fi in items) {
                if (fi.Size <= 0 || fi.Resident != null) continue;
                // Each run is [length in clusters, start cluster from the volume start], and a
                // negative start is a sparse hole. Example: Size 70,000, cluster 4,096, runs
                // [10,100] and [20,-1] add [Start+409,600, Start+450,560) and leave 29,040 bytes
                // in the hole, adding nothing more.
                if (fi.Runs != null) {
                    long cs = fi.Volume.ClusterSize; long left = fi.Size;
                    foreach (var rn in fi.Runs) {
                        long c = Math.Min(rn[0] * cs, left);
                        if (rn[1] >= 0) existing.Add(new[] { fi.Volume.Start + rn[1] * cs, fi.Volume.Start + rn[1] * cs + c });
                        left -= c;
                        if (left <= 0) break;
                    }
                    continue;
                }
                // With no chain the item is one span; with a chain each cluster is a full-size
                // range.
                if (fi.Chain == null) { existing.Add(new[] { fi.Offset, fi.Offset + fi.Size }); continue; }
                foreach (var cn in fi.Chain) {
                    long o = fi.Volume.ClusterToOffset(cn);
                    existing.Add(new[] { o, o + fi.Volume.ClusterSize });
                }
            }
            // Sorted by start for the BinarySearch in step 3.
            existing.Sort((a, b) => a[0].CompareTo(b[0]));
            var exStart = existing.Select(e => e[0]).ToList();
            // The furthest end among the ranges up to each index, so a long range still covers
            // offsets past a shorter one that starts after it.
            var exEnd = new List<long>();
            foreach (var e in existing) exEnd.Add(Math.Max(e[1], exEnd.Count > 0 ? exEnd[exEnd.Count - 1] : 0));

            // 3) reszta sygnatur – tylko te, których nie ma w tablicy plików
            long coveredTo = -1;
            done = 0;
            foreach (var h in hits) {
                if (cancel) return;
                if (bySigOffset.ContainsKey(h.Offset)) continue;
                if (h.Offset < coveredTo) continue;

                int ei = exStart.BinarySearch(h.Offset);
                if (ei < 0) ei = ~ei - 1;
                // Every range starting at or before the offset is tested through its furthest end.
                if (ei >= 0 && h.Offset < exEnd[ei] && h.Offset >= existing[ei][0]) continue; // wewnątrz istniejącego
                if (ntfsVols.Any(nv => nv.IsAllocated(h.Offset))) continue;

                var vol = VolumeAt(h.Offset);
                long availEnd = AvailableUntilNextStart(h.Offset, sigOffsets, vol);
                // Measuring stops at the next signature start; a result of zero or less drops the
                // hit.
                long measured = Carver.Measure(s, h.Offset, h.Kind, h.Info, Math.Max(availEnd, 1), out var ext, out var date, out var cam);
                if (measured <= 0) continue;

                var fi = new FoundItem {
                    Size = measured, DeclaredSize = measured, Offset = h.Offset, Volume = vol,
                    Source = ItemSource.Signature, Date = date, Camera = cam, Ext = ext,
                    Category = Carver.Category(h.Kind)
                };
                // Cluster number inside a volume, or 512-byte sector number outside all volumes.
                // The name marks this with "k" or "s", so offset 1,048,576 outside volumes gives
                // s2048.
                fi.Cluster = vol != null ? vol.OffsetToCluster(h.Offset) : h.Offset / 512;
                string ds = date.HasValue ? date.Value.ToString("yyyy-MM-dd_HH-mm-ss") : L.S("bez_daty", "no_date");
                fi.Name = L.S("odzyskany_", "recovered_") + ds + "_" + (vol != null ? "k" : "s") + fi.Cluster + "." + ext;

                if (h.Kind == "RAW" || h.Kind == "JPEG" || h.Kind == "PNG" || h.Kind == "VIDEO" || h.Kind == "ZIP" || h.Kind == "PDF") {
                    // A second measure with no limit shows whether the file ran past the next
                    // start. Size stays the limited length, and DeclaredSize takes the full one.
                    long m2 = Carver.Measure(s, h.Offset, h.Kind, h.Info, long.MaxValue, out _, out _, out _);
                    if (m2 > measured) {
                        fi.Status = ItemStatus.Partial;
                        fi.DeclaredSize = m2;
                        fi.SetNoteF("Plik był większy ({0}), dalsza część została nadpisana.", "The file was larger ({0}); the rest was overwritten.", Format.Size(m2));
                    }
                }
                // GIF and OFFICE lengths are estimates, so they do not advance coveredTo and hits
                // inside them are still carved.
                if (h.Kind == "GIF" || h.Kind == "OFFICE") fi.SetNote("Rozmiar oszacowany – plik może zawierać nadmiarowe dane na końcu.", "Estimated size – the file may contain extra data at the end.");
                else coveredTo = h.Offset + measured;

                items.Add(fi);
                bySigOffset[h.Offset] = fi;
                if (++done % 100 == 0) Report(new ScanProgress{Done=SourceLength,Total=SourceLength,Entries=entries.Count,Signatures=hits.Count,Phase=L.S("Analiza sygnatur ", "Analysing signatures ") + done + "/" + hits.Count});
            }

            items.Sort((a, b) => {
                // Dated items come first, in ascending date order, and ties and undated items
                // follow by offset.
                int c = (b.Date != null).CompareTo(a.Date != null);
                if (c != 0) return c;
                if (a.Date != null && b.Date != null) { c = a.Date.Value.CompareTo(b.Date.Value); if (c != 0) return c; }
                return a.Offset.CompareTo(b.Offset);
            });
            Items = items;
            Say(L.F("Plików do odzyskania: {0} (z nazwami: {1}, w tym istniejących: {2}, po sygnaturach: {3})",
                "Files to recover: {0} (with names: {1}, of which existing: {2}, by signature: {3})",
                items.Count, items.Count(x => x.Source == ItemSource.Directory), items.Count(x => x.Existing), items.Count(x => x.Source == ItemSource.Signature)) +
                (DevStream.HungReads > 0 ? L.S(". Przerwanych zawieszonych odczytów: ", ". Hung reads interrupted: ") + DevStream.HungReads : ""));
        }

        //  dostępne, nienadpisane, ciągłe miejsce za danym offsetem
        static long AvailableUntilNextStart(long off, List<long> boundaries, VolumeInfo vol) {
            // Takes the first boundary strictly after off. With boundaries 1000, 5000 and 9000,
            // off 5000 and off 6000 both reach 9000, giving 4000 and 3000. The volume end caps the
            // result; with no volume and no later boundary the limit is long.MaxValue.
            int i = boundaries.BinarySearch(off);
            i = i < 0 ? ~i : i + 1;
            long limit = vol != null ? vol.Start + vol.Length : long.MaxValue;
            if (i < boundaries.Count) limit = Math.Min(limit, boundaries[i]);
            return Math.Max(0, limit - off);
        }

        public static string CategoryForExt(string ext) {
            // Matching is exact, so callers pass upper-case extensions. IsMediaExt compares these
            // same labels, so a changed label must be changed there too.
            switch (ext) {
                case "JPG": case "JPEG": case "PNG": case "GIF": case "BMP": case "HEIC": case "HIF": case "WEBP": case "TIF": case "TIFF": return "Zdjęcie";
                case "ARW": case "NEF": case "CR2": case "CR3": case "DNG": case "ORF": case "RW2": case "RAF": case "PEF": case "SRW": return "RAW";
                case "MP4": case "MOV": case "AVI": case "MTS": case "M4V": case "3GP": case "MKV": case "MXF": return "Wideo";
                case "WAV": case "MP3": case "M4A": case "AAC": case "FLAC": return "Dźwięk";
                case "PDF": case "DOC": case "DOCX": case "XLS": case "XLSX": case "PPT": case "PPTX": case "TXT": case "XML": return "Dokument";
                case "ZIP": case "RAR": case "7Z": return "Archiwum";
                default: return "Inne";
            }
        }

        // Oznaczaj stratę tylko dla typów, gdzie nierozpoznany nagłówek to pewna oznaka zniszczenia.
        static bool IsMediaExt(string ext) {
            string c = CategoryForExt(ext);
            return c == "Zdjęcie" || c == "RAW" || c == "Wideo";
        }

        //  --------  odzyskiwanie plików do katalogu  --------

        // Odzyskiwanie do katalogu.
        public void Recover(IEnumerable<FoundItem> list, string destRoot, Action<int, int, string> progress, Action<FoundItem, string> onFile) {
            // Items are handled in list order, and each one's failure is reported through onFile
            // without stopping the rest.
            cancel = false;
            using (Stream s = Open()) {
                var arr = list.ToList();
                int done = 0;
                // Paths given out in this call, compared case-insensitively, so equal names get
                // _1, _2 and so on even before their files exist.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                const int bufSize = 4 << 20;
                var buf = new byte[bufSize];
                foreach (var it in arr) {
                    if (cancel) break;
                    done++;
                    try {
                        // katalogi
                        string sub;
                        if (it.Source == ItemSource.Directory) {
                            sub = Path.Combine(destRoot, it.Existing ? L.S("Pliki istniejące", "Existing files") : L.S("Pliki skasowane (z nazwami)", "Deleted files (with names)"));
                            // Both slash kinds split the folder path; empty parts are dropped and
                            // each part is made a valid name.
                            foreach (var part in (it.Folder ?? "").Split(new[]{'\\','/'}, StringSplitOptions.RemoveEmptyEntries))
                                sub = Path.Combine(sub, SafeName(part));
                        }
                        else sub = Path.Combine(destRoot, L.S("Znalezione po sygnaturach", "Found by signature"), SafeDir(L.Cat(it.Category)));
                        Directory.CreateDirectory(sub);

                        string baseName = SafeName(it.Name);
                        string full = Path.Combine(sub, baseName);
                        int k = 1;
                        while (used.Contains(full) || File.Exists(full)) {
                            full = Path.Combine(sub, Path.GetFileNameWithoutExtension(baseName) + "_" + (k++) + Path.GetExtension(baseName));
                        }
                        used.Add(full);
                        // The suffix is added after the unique name is chosen: IMG_1.JPG becomes
                        // IMG_1_PARTIAL.JPG.
                        if (it.Status == ItemStatus.Partial)
                            full = Path.Combine(sub, Path.GetFileNameWithoutExtension(full) + L.S("_NIEPEŁNY", "_PARTIAL") + Path.GetExtension(full));

                        progress(done, arr.Count, it.Name);

                        using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write)) {
                            long left = it.Size;
                            // Resident data is written whole, whatever Size says.
                            if (it.Resident != null) { fs.Write(it.Resident, 0, it.Resident.Length); left = 0; }
                            else if (it.Runs != null) {
                                // ciąg przebiegów z tablicy NTFS; dziury (sparse) to same zera
                                long cs = it.Volume.ClusterSize;
                                foreach (var rn in it.Runs) {
                                    if (left <= 0) break;
                                    long rl = Math.Min(rn[0] * cs, left);
                                    long at = rn[1] < 0 ? -1 : it.Volume.Start + rn[1] * cs;
                                    while (rl > 0) {
                                        // A cancel ends the file as an error, as it is cut short.
                                        if (cancel) throw new OperationCanceledException(L.S("Odzyskiwanie przerwane.", "Recovery cancelled."));
                                        int rr = (int)Math.Min(buf.Length, rl);
                                        int got;
                                        // Sparse holes become zeros. An unreadable tail is
                                        // zero-filled too, so the output keeps the run's length.
                                        if (at < 0) { Array.Clear(buf, 0, rr); got = rr; }
                                        else {
                                            s.Position = at;
                                            got = 0;
                                            while (got < rr) { int rd = s.Read(buf, got, rr - got); if (rd <= 0) break; got += rd; }
                                            if (got < rr) { Array.Clear(buf, got, rr - got); got = rr; }
                                            at += rr;
                                        }
                                        fs.Write(buf, 0, got);
                                        rl -= got; left -= got;
                                    }
                                }
                            }
                            else if (it.Chain == null) {
                                // A contiguous read stops when Read returns nothing, so the file
                                // can be shorter than Size.
                                s.Position = it.Offset;
                                while (left > 0) {
                                    int r = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                    if (r <= 0) break;
                                    fs.Write(buf, 0, r);
                                    left -= r;
                                }
                            }
                            else {
                                // Each cluster gives up to a cluster or the remaining bytes; a
                                // short read moves on to the next cluster.
                                foreach (var cl in it.Chain) {
                                    long at = it.Volume.ClusterToOffset(cl);
                                    s.Position = at;
                                    int need = (int)Math.Min(it.Volume.ClusterSize, left);
                                    int got = 0;
                                    while (got < need) {
                                        int r = s.Read(buf, 0, Math.Min(buf.Length, need - got));
                                        if (r <= 0) break;
                                        fs.Write(buf, 0, r);
                                        got += r;
                                    }
                                    left -= got;
                                    if (left <= 0) break;
                                }
                            }
                        }

                        if (it.Date != null) {
                            // Timestamps are best effort, and their errors are ignored.
                            try { File.SetLastWriteTime(full, it.Date.Value); File.SetCreationTime(full, it.Date.Value); } catch { }
                        }
                        onFile(it, full);
                    }
                    catch (Exception ex) {
                        // The leading "!" marks the string as an error message rather than a path.
                        onFile(it, "!" + L.S("BŁĄD: ", "ERROR: ") + ex.Message);
                    }
                }
            }
        }

        static string SafeName(string n) {
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            // Each invalid file-name character becomes an underscore; a blank result gets a
            // default name.
            return n.Trim().Length == 0 ? L.S("plik", "file") : n.Trim();
        }
        static string SafeDir(string n) { return SafeName(n); }
    }
}
