/*
 * Copies a device into an image file with throttled progress and cancellation, and defines the
 * found-file model and the language layer for its text. FoundItem holds where a found file lies on
 * the volume (offset, first cluster, cluster chain or runs, resident bytes). From these it derives
 * bilingual display strings, status colors and a fragment count for a WPF grid, and it raises
 * property-change events for the check box and thumbnail. Every text goes through L, whose static
 * En flag picks Polish or English each time a getter runs. L.Init loads the saved choice from the
 * current user's registry, and Save writes it back unless NoSave is set.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.Win32;

namespace RatownikDanych.Core {

    // ============================================================
    //  Obrazy kart pamięci, pendrive'ów i dysków
    // ============================================================
    public static class Imager {
        /// <summary>
        /// Copies length bytes from the start of the device into destFile, replacing any existing
        /// file. progress gets bytes copied, total bytes and speed in MiB per second. cancelled is
        /// polled before each block, and true throws OperationCanceledException, leaving what was
        /// already written in the destination.
        /// </summary>
        public static void Create(string devicePath, long length, string destFile, Action<long, long, double> progress, Func<bool> cancelled) {
            using (Stream src = DevStream.Open(devicePath, length))
            using (FileStream dst = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4 * 1024 * 1024)) {
                byte[] buf = new byte[8 * 1024 * 1024];
                long copied = 0;
                var sw = Stopwatch.StartNew();
                long lastMs = 0;
                while (copied < length) {
                    if (cancelled()) throw new OperationCanceledException();
                    // The last block is shortened so nothing past length is requested: with length
                    // 20 MiB, the third pass has 4 MiB left, so want is 4 MiB, not 8.
                    int want = (int)Math.Min(buf.Length, length - copied);
                    // Position is set from copied before every read instead of relying on the
                    // stream to advance by itself.
                    src.Position = copied;
                    int got = src.Read(buf, 0, want);
                    // A read returning nothing ends the copy early; the image is then shorter than
                    // length, and the final progress call reports the smaller copied value.
                    if (got <= 0) break;
                    dst.Write(buf, 0, got);
                    copied += got;
                    // Reports are throttled to one per 400 ms or more, not one per block.
                    if (sw.ElapsedMilliseconds - lastMs > 400) {
                        lastMs = sw.ElapsedMilliseconds;
                        // Speed is the average since the start: 100 MiB after 2 s gives 50 MiB/s;
                        // the 0.001 s floor avoids dividing by zero.
                        progress(copied, length, (copied / 1048576.0) / Math.Max(0.001, sw.Elapsed.TotalSeconds));
                    }
                }
                // Runs after normal completion or an early end, but not after a cancel, and
                // reports speed 0.
                progress(copied, length, 0);
            }
        }
    }

    // ============================================================
    //  Model
    // ============================================================

    public class FoundItem : INotifyPropertyChanged {
        public string Name;          // oryginalna nazwa z dysku, np. photo.jpg
        public string Ext;           // ".jpg"
        public string Category;      // "Zdjęcie"
        /// <summary>
        /// Size is what will be extracted; Details shows DeclaredSize as well only when it is
        /// positive and differs from Size.
        /// </summary>
        public long Size;            // bajtów do wyodrębnienia
        public long DeclaredSize;    // jak duży wpis zgłaszał
        public long Offset;          // na woluminie
        public long Cluster;         // pierwszy klaster
        public DateTime? Date;
        /// <summary>
        /// Cluster numbers in file order; CountFragments counts the breaks in this sequence, but
        /// only when Runs is null.
        /// </summary>
        public List<long> Chain;     // klastry pliku
        public List<long[]> Runs;    // NTFS: ciągi danych
        public byte[] Resident;      // mała głowica z rekordu (NTFS resident)
        public VolumeInfo Volume;
        public ItemSource Source;
        public ItemStatus Status;
        /// <summary>
        /// Notes are kept in both languages so the one shown follows the language active when Note
        /// is read.
        /// </summary>
        public string NotePl = "", NoteEn = "";
        /// <summary>
        /// Reading returns the note in the current language; assigning stores the same text in
        /// both, turning null into an empty string.
        /// </summary>
        public string Note {
            get { return L.S(NotePl, NoteEn); }
            set { NotePl = value ?? ""; NoteEn = value ?? ""; }
        }
        public void SetNote(string pl, string en) { NotePl = pl; NoteEn = en; }
        /// <summary>
        /// Both templates are formatted with the same arguments; a placeholder index beyond a
        /// throws FormatException.
        /// </summary>
        public void SetNoteF(string pl, string en, params object[] a) {
            NotePl = string.Format(pl, a);
            NoteEn = string.Format(en, a);
        }
        public bool WasDeleted = true;
        public bool Existing;        // nieskasowany plik (tryb awaryjny)
        public string Camera = "";
        public string Folder = "";   // ścieżka w drzewie (jeśli znana)

        bool isChecked = true;
        /// <summary>
        /// Raises the event only when the value actually changes.
        /// </summary>
        public bool IsChecked { get { return isChecked; } set { if (isChecked != value) { isChecked = value; Changed("IsChecked"); } } }

        ImageSource thumb;
        bool thumbTried;
        /// <summary>
        /// Thumb notifies on every set, even an unchanged value; ThumbTried raises no event at all.
        /// </summary>
        public ImageSource Thumb { get { return thumb; } set { thumb = value; Changed("Thumb"); } }
        public bool ThumbTried { get { return thumbTried; } set { thumbTried = value; } }

        // kolory pigułek stanu - wyróżnik odzyskiwalności
        static readonly Brush OkBg = Frozen("#DDF3E8"), OkFg = Frozen("#17663E");
        static readonly Brush PartBg = Frozen("#FFF1D6"), PartFg = Frozen("#8A5A00");
        static readonly Brush BadBg = Frozen("#FDE2E1"), BadFg = Frozen("#9B1C1C");
        /// <summary>
        /// Parses a #RRGGBB string into a brush and freezes it, so the static instances can be
        /// shared by every item and used from any thread.
        /// </summary>
        static Brush Frozen(string c) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(c); b.Freeze(); return b; }

        // --- pokazywane w siatce ---
        public string DisplayName { get { return Name; } }
        public string SizeText { get { return Format.Size(Size); } }
        /// <summary>
        /// Shows a 24-hour timestamp, or "-" when no date is known.
        /// </summary>
        public string DateText { get { return Date.HasValue ? Date.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-"; } }
        public string SourceText {
            get {
                // Existing is checked before Source, so an existing file never reads as deleted or
                // found by signature.
                if (Existing) return L.S("istniejący plik", "existing file");
                return Source == ItemSource.Directory ? L.S("wpis katalogu (skasowany)", "directory entry (deleted)") : L.S("sygnatura", "signature");
            }
        }
        public string StatusText {
            get {
                // Any status other than the three named ones, including values outside the enum,
                // reads as overwritten.
                switch (Status) {
                    case ItemStatus.Complete: return L.S("kompletny", "complete");
                    case ItemStatus.Fragmented: return L.S("kompletny (pofragmentowany)", "complete (fragmented)");
                    case ItemStatus.Partial: return L.S("niepełny", "partial");
                    default: return L.S("nadpisany", "overwritten");
                }
            }
        }
        public string TypeText { get { return Ext + "  (" + L.Cat(Category) + ")"; } }

        // --- styl jak w Ratowniku Kopert ---
        public string SubLine {
            get {
                // Parts are joined with middle dots, and camera and folder appear only when
                // non-empty, e.g. ".jpg · Photo · deleted, name from directory".
                string s = Ext + " · " + L.Cat(Category);
                if (!string.IsNullOrEmpty(Camera)) s += " · " + Camera;
                s += " · " + (Existing ? L.S("istniejący plik", "existing file") : (Source == ItemSource.Directory ? L.S("skasowany, nazwa z katalogu", "deleted, name from directory") : L.S("znaleziony po sygnaturze", "found by signature")));
                if (!string.IsNullOrEmpty(Folder)) s += " · " + Folder;
                return s;
            }
        }
        public string StatusShort {
            get {
                // Fragmented counts as complete here. StatusShort, StatusBrush and StatusFg use
                // the same three-way split, so pill text and colors always agree.
                return (Status == ItemStatus.Complete || Status == ItemStatus.Fragmented) ? L.S("kompletny", "complete") :
                       Status == ItemStatus.Partial ? L.S("niepełny", "partial") : L.S("nadpisany", "overwritten");
            }
        }
        public Brush StatusBrush {
            get {
                return (Status == ItemStatus.Complete || Status == ItemStatus.Fragmented) ? OkBg :
                       Status == ItemStatus.Partial ? PartBg : BadBg;
            }
        }
        public Brush StatusFg {
            get {
                return (Status == ItemStatus.Complete || Status == ItemStatus.Fragmented) ? OkFg :
                       Status == ItemStatus.Partial ? PartFg : BadFg;
            }
        }
        public string Details {
            get {
                var sb = new StringBuilder();
                sb.Append(Name).Append("\n").Append(TypeText).Append(L.S("\nRozmiar: ", "\nSize: ")).Append(SizeText);
                if (DeclaredSize > 0 && DeclaredSize != Size) sb.Append(L.S(" (zadeklarowany ", " (declared ")).Append(Format.Size(DeclaredSize)).Append(")");
                sb.Append(L.S("\nData: ", "\nDate: ")).Append(DateText);
                if (!string.IsNullOrEmpty(Camera)) sb.Append(L.S("\nAparat: ", "\nCamera: ")).Append(Camera);
                if (!string.IsNullOrEmpty(Folder)) sb.Append("\nFolder: ").Append(Folder);
                sb.Append(L.S("\nŹródło: ", "\nSource: ")).Append(SourceText).Append(L.S("\nStan: ", "\nStatus: ")).Append(StatusText);
                sb.Append(L.S("\nPołożenie: klaster ", "\nLocation: cluster ")).Append(Cluster).Append(L.S(", przesunięcie ", ", offset ")).Append(Offset);
                // The fragment line appears only when chain or run data exists; without it the
                // count would always be 1.
                if (Chain != null || Runs != null) sb.Append(L.S("\nFragmentów: ", "\nFragments: ")).Append(CountFragments());
                if (!string.IsNullOrEmpty(Note)) sb.Append("\n").Append(Note);
                return sb.ToString();
            }
        }

        public int CountFragments() {
            // Runs takes precedence even when Chain is also set. Only entries whose second element
            // is non-negative count, and the result is at least 1.
            if (Runs != null) { int c = 0; foreach (var r in Runs) if (r[1] >= 0) c++; return Math.Max(1, c); }
            if (Chain == null || Chain.Count == 0) return 1;
            int n = 1;
            // Each non-consecutive step starts a new fragment: chain 10,11,12,40,41 gives 2. A
            // repeated cluster also counts as a break.
            for (int i = 1; i < Chain.Count; i++) if (Chain[i] != Chain[i - 1] + 1) n++;
            return n;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the check and
        /// the call cannot leave a null delegate to invoke.
        /// </summary>
        void Changed(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    // ============================================================
    //  Język (polski/angielski), zapamiętany w rejestrze
    // ============================================================
    public static class L {
        /// <summary>
        /// false until Init runs, so text is Polish before then; Init itself defaults to English.
        /// </summary>
        public static bool En;
        /// <summary>
        /// When set, Save writes nothing and the registry keeps its previous value.
        /// </summary>
        public static bool NoSave;
        const string Key = @"Software\Solbetro\Lifeboat";

        public static void Init() {
            string lang = null;
            // Any registry error is swallowed and treated as no saved choice.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) if (k != null) lang = k.GetValue("Language") as string; } catch {}
            if (lang == "en") { En = true; return; }
            if (lang == "pl") { En = false; return; }
            // A missing value or anything other than "en" or "pl" falls back to English.
            En = true; // domyślnie angielski
        }
        public static void Save() {
            if (NoSave) return;
            // Creates the key if it is absent; a failure is ignored, and the choice then just
            // isn't remembered.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("Language", En ? "en" : "pl"); } catch {}
        }
        public static string S(string pl, string en) { return En ? en : pl; }
        public static string F(string pl, string en, params object[] a) { return string.Format(En ? en : pl, a); }

        public static string Cat(string c) {
            // In Polish mode, or for null, the input comes back unchanged; unknown categories pass
            // through in English too.
            if (!En || c == null) return c;
            switch (c) { case "Zdjęcie": return "Photo"; case "Wideo": return "Video"; case "Dźwięk": return "Audio";
                         case "Dokument": return "Document"; case "Archiwum": return "Archive"; case "Inne": return "Other"; default: return c; }
        }

        static readonly Dictionary<string, string> Xaml = new Dictionary<string, string> { { "Odzyskiwanie skasowanych zdjęć, filmów i dokumentów z kart pamięci, pendrive'ów i dysków.", "Recover deleted photos, videos and documents from memory cards, USB drives and disks." }, { "1  Nośnik", "1  Drive" }, { "2  Skanowanie", "2  Scan" }, { "3  Odzyskiwanie", "3  Recovery" }, { "Wybierz nośnik do przeszukania", "Choose a drive to search" }, { "Włóż kartę pamięci lub podłącz dysk i kliknij Odśwież. Możesz też wskazać plik obrazu (.img, .dd, .bin) wykonany wcześniej.", "Insert a memory card or connect a disk and click Refresh. You can also open a disk image file (.img, .dd, .bin) made earlier." }, { "Odśwież listę", "Refresh list" }, { "Otwórz plik obrazu...", "Open image file..." }, { "Zrób obraz nośnika...", "Create drive image..." }, { "Rozpocznij skanowanie", "Start scan" }, { "Co szukać", "What to look for" }, { "Skasowane wpisy katalogów (nazwy, daty, foldery)", "Deleted directory entries (names, dates, folders)" }, { "Pliki po sygnaturach (także po formatowaniu)", "Files by signature (also after formatting)" }, { "Pokaż również pliki nieskasowane", "Also show existing (not deleted) files" }, { "Przydatne przy uszkodzonym dysku, którego Windows nie chce otworzyć – program odczyta istniejące pliki bezpośrednio z nośnika.", "Useful for a damaged disk that Windows cannot open – the program reads existing files directly from the drive." }, { "Zablokuj zapis na nośnik na czas pracy", "Block writes to the drive while working" }, { "Nośnik zostaje odłączony od Windows (offline, tylko do odczytu), żeby system niczego na nim nie zapisał. Blokada znika po zamknięciu programu lub odłączeniu nośnika.", "The drive is taken offline and set read-only so Windows writes nothing to it. The lock is removed when the program closes or the drive is disconnected." }, { "Dokładny skan co 512 B (wolniejszy)", "Thorough scan every 512 B (slower)" }, { "Sprawdza każdy sektor, a nie tylko początki klastrów. Przydatne po sformatowaniu nośnika innym rozmiarem klastra.", "Checks every sector, not only cluster starts. Useful after the drive was formatted with a different cluster size." }, { "Rodzaje plików", "File types" }, { "Ważne: nie zapisuj niczego na nośniku, z którego odzyskujesz dane. Program sam niczego na nim nie zmienia. Odzyskane pliki zapisuj na innym dysku.", "Important: do not save anything to the drive you are recovering from. The program never changes it. Save recovered files to a different disk." }, { "Skanowanie nośnika...", "Scanning drive..." }, { "Trwa odczyt całego nośnika. Możesz to przerwać w dowolnym momencie - znalezione do tej pory pliki zostaną pokazane.", "Reading the whole drive. You can stop at any time – files found so far will be shown." }, { "Postęp", "Progress" }, { "Prędkość", "Speed" }, { "Wpisy katalogów", "Directory entries" }, { "Sygnatury plików", "File signatures" }, { "Przerwij i pokaż wyniki", "Stop and show results" }, { "Znalezione pliki", "Found files" }, { "Zaznacz widoczne", "Select visible" }, { "Odznacz wszystko", "Deselect all" }, { "Nowe skanowanie", "New scan" }, { "Rodzaj", "Type" }, { "Stan", "Status" }, { "Szukaj", "Search" }, { "Data od", "Date from" }, { "do", "to" }, { "Wyczyść filtry", "Clear filters" }, { "Nazwa, rozszerzenie lub model aparatu", "Name, extension or camera model" }, { "Podgląd", "Preview" }, { "Nazwa", "Name" }, { "Rozmiar", "Size" }, { "Data", "Date" }, { "Zaznaczono: 0 plików (0 B)", "Selected: 0 files (0 B)" }, { "Folder...", "Folder..." }, { "Odzyskaj zaznaczone", "Recover selected" }, { "Gotowy.", "Ready." }, { "Tryb tylko do odczytu", "Read-only mode" }, { "Wybierz datę", "Pick a date" } };
        /// <summary>
        /// Translates only an exact match of the Polish text, punctuation and dashes included.
        /// Null, unlisted strings and Polish mode all return the input as given.
        /// </summary>
        public static string X(string pl) { string v; return En && pl != null && Xaml.TryGetValue(pl, out v) ? v : pl; }
    }
}
