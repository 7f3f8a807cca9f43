/*
 * Holds scan settings and progress: ScanOptions picks the file kinds, starting from all of
 * Carver.AllKinds, and the detection methods; ScanProgress carries byte counts, found items,
 * throughput and the phase text.
 */
using System.Collections.Generic;

namespace RatownikDanych.Core
{
    public class ScanOptions
    {
        public HashSet<string> Kinds = new HashSet<string>(Carver.AllKinds);
        public bool DirectoryEntries = true;
        public bool Signatures = true;
        public bool IncludeExisting;
        public bool FineGrain;
    }

    public class ScanProgress
    {
        public long Done, Total;
        public int Entries, Signatures;
        public double MBps;
        public string Phase;
    }
}
