/*
 * Builds the main window from XAML embedded in the assembly and runs a three-step flow: choose a
 * drive or image, scan it, then filter, preview and recover what was found. Slow work runs on
 * background threads and returns results through Window.Dispatcher.BeginInvoke, so controls are
 * only changed on the UI thread. Drive enumeration, imaging, scanning, thumbnails, large previews
 * and recovery all work this way. Several members share state: source, engine, items,
 * protectedDisk, and logLines, which is locked because Log is also called from worker threads.
 * Bind must run before TranslateUi, because the translation walk skips btnLang and the kind boxes
 * that Bind creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RatownikDanych.Core;

namespace RatownikDanych
{
    /// <summary>
    /// Holds every control reference found by name in the loaded XAML, plus the state of the
    /// current scan session. Panel 1 lists drives, panel 2 shows scan or imaging progress, and
    /// panel 3 shows results.
    /// </summary>
    public class MainUi
    {
        public readonly Window Window;
        ListBox diskList;
        Button btnRefresh, btnOpenImage, btnMakeImage, btnStartScan, btnStopScan, btnSelectAll, btnSelectNone, btnBack, btnDest, btnRecover;
        CheckBox optDir, optSig, optExisting, optFine, optProtect;
        StackPanel kindsPanel;
        /// <summary>
        /// Drive that ProtectSource has locked read-only, or null. ReleaseSource unlocks it and
        /// clears the field, so at most one drive is locked at a time.
        /// </summary>
        DiskInfo protectedDisk;
        Button btnLang, btnLicense;
        Grid panelDisks, panelScan, panelResults;
        Border step1, step2, step3;
        TextBlock step2Text, step3Text;
        ProgressBar scanBar, recBar;
        TextBlock scanTitle, scanSub, scanPct, scanSpeed, scanEntries, scanSigs, scanPhase;
        TextBlock resultsTitle, selSummary, recText, previewText, statusLine;
        DataGrid grid;
        ComboBox filterKind, filterStatus;
        DatePicker filterFrom, filterTo;
        TextBox filterText, destBox;
        Image preview;
        /// <summary>
        /// Drive or image picked by the latest StartScan. Previews, thumbnails, the same-disk check
        /// and the recovery report all read from it.
        /// </summary>
        DiskInfo source;
        /// <summary>
        /// Engine of the latest scan. Recover reuses it to copy files, and the Stop button and
        /// window closing cancel it.
        /// </summary>
        Engine engine;
        /// <summary>
        /// Default collection view over items, with FilterItem as its filter. "Select all" walks
        /// this view, so only visible rows get checked.
        /// </summary>
        System.ComponentModel.ICollectionView view;
        Thread worker;
        /// <summary>
        /// Set on the UI thread and read by the thumbnail loop. Volatile makes the worker see the
        /// change, so the loop can stop early.
        /// </summary>
        volatile bool thumbsStop;
        Thread thumbThread;
        /// <summary>
        /// Set only by SelfTest. Receives the scan's fraction done, from 0 to 1, on the UI thread.
        /// </summary>
        Action<double> scanHook;
        /// <summary>
        /// Prevents overlapping drive enumerations. SelfTest also polls it to wait for the first
        /// refresh to end.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Folds a burst of IsChecked changes into one deferred UpdateSummary call.
        /// </summary>
        bool summaryPending;
        ObservableCollection<FoundItem> items = new ObservableCollection<FoundItem>();
        List<CheckBox> kindBoxes = new List<CheckBox>();
        /// <summary>
        /// Timestamped log lines, copied at the end of every recovery report. Always locked,
        /// because Log may run on worker threads.
        /// </summary>
        readonly List<string> logLines = new List<string>();
        /// <summary>
        /// Maps a control, or a (control, "tt") tuple for its tooltip, to two strings: the original
        /// XAML text and the text last set by Apply.
        /// </summary>
        readonly Dictionary<object, string[]> xamlTexts = new Dictionary<object, string[]>();

        public MainUi()
        {
            // The window is loaded from the embedded resource "RatownikDanych.MainWindow.xaml"
            // instead of a compiled code-behind. Every control is therefore found by name in Bind.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RatownikDanych.MainWindow.xaml"))
                Window = (Window)XamlReader.Load(s);
            Window.Title = "Lifeboat";
            // Uses the executable's own icon. Any failure keeps the default window icon.
            try
            {
                Window.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location).Handle,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch { }
            Bind();
            TranslateUi();
            // Drive enumeration and the license check start only once the window is loaded. Both
            // post back through Window.Dispatcher, which needs the window to exist.
            Window.Loaded += (s, e) =>
            {
                RefreshDisks();
                UpdateLicenseButton();
                CheckLicenseInBackground();
            };
            // Closing stops the thumbnail loop and cancels a running scan. It also unlocks the
            // source drive, so the drive is not left read-only after exit.
            Window.Closing += (s, e) =>
            {
                thumbsStop = true;
                if (engine != null) engine.Cancel();
                ReleaseSource();
            };
        }

        /// <summary>
        /// Looks up a named element in the loaded XAML and casts it to T. A missing name yields
        /// null, and a wrong type throws InvalidCastException.
        /// </summary>
        T F<T>(string name) where T : class { return (T)Window.FindName(name); }

        /// <summary>
        /// Shows one of two states: licensed, or the free mode with its file limit of 5 quoted in
        /// the tooltip.
        /// </summary>
        void UpdateLicenseButton()
        {
            if (License.IsLicensed)
            {
                btnLicense.Content = "✓ " + L.S("Licencja", "Licensed");
                btnLicense.ToolTip = L.S("Pełna wersja – kliknij, aby zobaczyć szczegóły licencji", "Full version – click to see license details");
                return;
            }
            btnLicense.Content = L.S("Wersja darmowa · Aktywuj", "Free version · Activate");
            btnLicense.ToolTip = L.F("Wersja darmowa odzyskuje do {0} plików. Kliknij, aby wpisać klucz licencyjny.", "The free version recovers up to {0} files. Click to enter a license key.", License.FreeFiles);
        }

        void CheckLicenseInBackground()
        {
            // With no stored activation id there is nothing to check online, so the button keeps
            // the state set at startup.
            if (License.ActivationId.Length == 0) return;
            var t = new Thread(() =>
            {
                License.Result r = null;
                // Any exception leaves r null. The button and summary still refresh, but nothing
                // is logged.
                try { r = License.Validate(); } catch { }
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateLicenseButton();
                    UpdateSummary();
                    // Logs only definite failures. Transient errors and the codes "changed" and
                    // "no_license" are not logged.
                    if (r != null && !r.Ok && !r.Transient && r.Code != "changed" && r.Code != "no_license")
                        Log(L.S("Licencja: ", "License: ") + License.Message(r));
                }));
            }) { IsBackground = true };
            t.Start();
        }

        void Bind()
        {
            diskList = F<ListBox>("DiskList");
            btnRefresh = F<Button>("BtnRefresh");
            btnOpenImage = F<Button>("BtnOpenImage");
            btnMakeImage = F<Button>("BtnMakeImage");
            btnStartScan = F<Button>("BtnStartScan");
            btnStopScan = F<Button>("BtnStopScan");
            btnSelectAll = F<Button>("BtnSelectAll");
            btnSelectNone = F<Button>("BtnSelectNone");
            btnBack = F<Button>("BtnBack");
            btnDest = F<Button>("BtnDest");
            btnRecover = F<Button>("BtnRecover");
            btnLang = F<Button>("BtnLang");
            btnLang.Click += (s, e) => SwitchLanguage();
            btnLicense = F<Button>("BtnLicense");
            btnLicense.Click += (s, e) =>
            {
                new LicenseUi(Window, null).Window.ShowDialog();
                UpdateLicenseButton();
                UpdateSummary();
            };
            optDir = F<CheckBox>("OptDir");
            optSig = F<CheckBox>("OptSig");
            optExisting = F<CheckBox>("OptExisting");
            optFine = F<CheckBox>("OptFine");
            kindsPanel = F<StackPanel>("KindsPanel");
            panelDisks = F<Grid>("PanelDisks");
            panelScan = F<Grid>("PanelScan");
            panelResults = F<Grid>("PanelResults");
            step1 = F<Border>("Step1");
            step2 = F<Border>("Step2");
            step3 = F<Border>("Step3");
            step2Text = F<TextBlock>("Step2Text");
            step3Text = F<TextBlock>("Step3Text");
            scanBar = F<ProgressBar>("ScanBar");
            recBar = F<ProgressBar>("RecBar");
            scanTitle = F<TextBlock>("ScanTitle");
            scanSub = F<TextBlock>("ScanSub");
            scanPct = F<TextBlock>("ScanPct");
            scanSpeed = F<TextBlock>("ScanSpeed");
            scanEntries = F<TextBlock>("ScanEntries");
            scanSigs = F<TextBlock>("ScanSigs");
            scanPhase = F<TextBlock>("ScanPhase");
            resultsTitle = F<TextBlock>("ResultsTitle");
            selSummary = F<TextBlock>("SelSummary");
            recText = F<TextBlock>("RecText");
            previewText = F<TextBlock>("PreviewText");
            statusLine = F<TextBlock>("StatusLine");
            grid = F<DataGrid>("ResultGrid");
            filterKind = F<ComboBox>("FilterKind");
            filterStatus = F<ComboBox>("FilterStatus");
            filterFrom = F<DatePicker>("FilterFrom");
            filterTo = F<DatePicker>("FilterTo");
            filterText = F<TextBox>("FilterText");
            destBox = F<TextBox>("DestBox");
            preview = F<Image>("Preview");

            // Creates one checked box per kind from Carver.AllKinds. The Tag keeps the kind id
            // that StartScan passes to the scan options, while the label is only display text.
            foreach (string kind in Carver.AllKinds)
            {
                var cb = new CheckBox { Content = Carver.KindName(kind), IsChecked = true, Tag = kind, Margin = new Thickness(0, 2, 0, 2) };
                kindBoxes.Add(cb);
                kindsPanel.Children.Add(cb);
            }

            btnRefresh.Click += (s, e) => RefreshDisks();
            btnOpenImage.Click += (s, e) => OpenImage();
            btnMakeImage.Click += (s, e) => MakeImage();
            btnStartScan.Click += (s, e) => StartScan();
            // Only requests cancellation. The scan worker then finishes on its own and posts
            // whatever it found so far.
            btnStopScan.Click += (s, e) =>
            {
                if (engine != null) engine.Cancel();
                btnStopScan.IsEnabled = false;
                scanPhase.Text = L.S("Przerywanie...", "Stopping...");
            };
            // Returning to the drive list stops thumbnails and unlocks the source drive before the
            // list is rebuilt.
            btnBack.Click += (s, e) =>
            {
                thumbsStop = true;
                ReleaseSource();
                ShowPanel(1);
                RefreshDisks();
            };
            optProtect = F<CheckBox>("OptProtect");
            btnSelectAll.Click += (s, e) =>
            {
                foreach (FoundItem it in view) it.IsChecked = true;
                UpdateSummary();
            };
            // Unlike "Select all", this clears every item, including rows hidden by the filters.
            btnSelectNone.Click += (s, e) =>
            {
                foreach (FoundItem it in items) it.IsChecked = false;
                UpdateSummary();
            };
            btnDest.Click += (s, e) => ChooseDest();
            F<Button>("BtnClearFilters").Click += (s, e) =>
            {
                filterKind.SelectedIndex = 0;
                filterStatus.SelectedIndex = 0;
                filterFrom.SelectedDate = null;
                filterTo.SelectedDate = null;
                filterText.Text = "";
            };
            btnRecover.Click += (s, e) => Recover();
            grid.SelectionChanged += (s, e) => ShowPreview(grid.SelectedItem as FoundItem);
            // The grid binds to the collection itself, and view is its default view. The filter
            // set on view therefore decides which rows the grid shows.
            grid.ItemsSource = items;
            view = CollectionViewSource.GetDefaultView(items);
            view.Filter = FilterItem;
            // Each filter change re-runs FilterItem over all items and refreshes the visible count
            // in the summary.
            filterKind.SelectionChanged += (s, e) => { view.Refresh(); UpdateSummary(); };
            filterStatus.SelectionChanged += (s, e) => { view.Refresh(); UpdateSummary(); };
            filterFrom.SelectedDateChanged += (s, e) => { view.Refresh(); UpdateSummary(); };
            filterTo.SelectedDateChanged += (s, e) => { view.Refresh(); UpdateSummary(); };
            filterText.TextChanged += (s, e) => { view.Refresh(); UpdateSummary(); };
            FillStatusFilter();
            filterStatus.SelectedIndex = 0;

            // SwitchLanguage compares destBox with this exact default path to decide whether to
            // retranslate the folder name.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            destBox.Text = Path.Combine(docs, L.S("Odzyskane pliki", "Recovered files"));
            // The watermark is a template part, so it can only be found once the date picker has
            // loaded its template.
            filterFrom.Loaded += (s, e) => SetWatermark(filterFrom);
            filterTo.Loaded += (s, e) => SetWatermark(filterTo);
        }

        void Log(string s)
        {
            // Stores a HH:mm:ss timestamp with the line for the report. The status bar shows the
            // text without the timestamp.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            lock (logLines) logLines.Add(line);
            Window.Dispatcher.BeginInvoke(new Action(() => { statusLine.Text = s; }));
        }

        void ShowPanel(int n)
        {
            // n is 1 for drives, 2 for progress and 3 for results. Any other value hides all three
            // panels.
            panelDisks.Visibility = n == 1 ? Visibility.Visible : Visibility.Collapsed;
            panelScan.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
            panelResults.Visibility = n == 3 ? Visibility.Visible : Visibility.Collapsed;
            var active = (Style)Window.FindResource("StepActive");
            var normal = (Style)Window.FindResource("Step");
            step1.Style = n == 1 ? active : normal;
            step2.Style = n == 2 ? active : normal;
            step3.Style = n == 3 ? active : normal;
            ((TextBlock)step1.Child).Foreground = n == 1 ? Brushes.White : (Brush)Window.FindResource("Ink");
            step2Text.Foreground = n == 2 ? Brushes.White : (Brush)Window.FindResource("Ink");
            step3Text.Foreground = n == 3 ? Brushes.White : (Brush)Window.FindResource("Ink");
        }

        void RefreshDisks()
        {
            // A second call while enumeration runs is ignored. The flag is cleared only in the UI
            // callback at the end.
            if (refreshing) return;
            refreshing = true;
            btnRefresh.IsEnabled = false;
            btnRefresh.Content = L.S("Szukam nośników...", "Searching drives...");
            Log(L.S("Wyszukiwanie nośników...", "Searching for drives..."));
            // obrazy dodane ręcznie zostają na liście
            List<DiskInfo> keepImages = diskList.Items.OfType<DiskInfo>().Where(d => d.IsImageFile).ToList();
            var t = new Thread(() =>
            {
                List<DiskInfo> found;
                // An enumeration failure gives an empty drive list instead of an error, so the
                // image entries still come back.
                try { found = Disks.Enumerate(); }
                catch { found = new List<DiskInfo>(); }
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    diskList.Items.Clear();
                    foreach (DiskInfo d in found) diskList.Items.Add(d);
                    foreach (DiskInfo d in keepImages) diskList.Items.Add(d);
                    // Selects the first entry by default, then prefers the first non-system drive
                    // whose Kind is "Karta" or "USB". For example, with a system disk, a USB stick
                    // and a card, the USB stick is selected.
                    if (diskList.Items.Count > 0) diskList.SelectedIndex = 0;
                    for (int i = 0; i < diskList.Items.Count; i++)
                    {
                        var d = diskList.Items[i] as DiskInfo;
                        if (d != null && !d.IsSystem && (d.Kind == "Karta" || d.Kind == "USB"))
                        {
                            diskList.SelectedIndex = i;
                            break;
                        }
                    }
                    // Counts only enumerated drives, not kept images. Three drives with one not
                    // responding give "Drives found: 3 (not responding: 1)".
                    int dead = found.Count(d => !d.Responding);
                    Log(L.S("Znaleziono nośników: ", "Drives found: ") + found.Count
                        + (dead > 0 ? L.S(" (nie odpowiada: ", " (not responding: ") + dead + ")" : ""));
                    btnRefresh.IsEnabled = true;
                    btnRefresh.Content = L.S("Odśwież listę", "Refresh list");
                    refreshing = false;
                }));
            }) { IsBackground = true };
            t.Start();
        }

        void OpenImage()
        {
            var dlg = new OpenFileDialog
            {
                Title = L.S("Wybierz plik obrazu nośnika", "Choose a drive image file"),
                Filter = L.S("Obrazy nośników", "Drive images") + " (*.img;*.dd;*.bin;*.raw;*.iso)|*.img;*.dd;*.bin;*.raw;*.iso|" + L.S("Wszystkie pliki", "All files") + "|*.*"
            };
            if (dlg.ShowDialog(Window) != true) return;
            var fi = new FileInfo(dlg.FileName);
            // An image file becomes a DiskInfo with IsImageFile set and Size equal to the file
            // length. No Index is set, and MakeImage refuses such entries.
            var d = new DiskInfo { DevicePath = fi.FullName, Model = fi.Name, Size = fi.Length, IsImageFile = true, Interface = "plik" };
            diskList.Items.Add(d);
            diskList.SelectedItem = d;
        }

        void MakeImage()
        {
            DiskInfo d = diskList.SelectedItem as DiskInfo;
            // Imaging needs a physical drive. An image entry would just be copied again.
            if (d == null || d.IsImageFile)
            {
                MessageBox.Show(L.S("Zaznacz nośnik fizyczny na liście.", "Select a physical drive in the list."), "Lifeboat");
                return;
            }
            var dlg = new SaveFileDialog();
            dlg.Title = L.F("Gdzie zapisać obraz nośnika (potrzeba {0} wolnego miejsca)", "Where to save the drive image ({0} of free space needed)", Format.Size(d.Size));
            dlg.Filter = L.S("Obraz nośnika", "Drive image") + " (*.img)|*.img";
            dlg.FileName = L.S("obraz_", "image_") + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".img";
            if (dlg.ShowDialog(Window) != true) return;
            // Compares the physical disk index of the target path with the drive being imaged, so
            // the image is never written onto its own source.
            if (Disks.DiskIndexOfPath(dlg.FileName) == d.Index)
            {
                MessageBox.Show(L.S("Nie można zapisać obrazu na tym samym nośniku, który jest obrazowany.", "The image cannot be saved on the same drive that is being imaged."), "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(dlg.FileName));
                // zapas 100 MB
                if (drive.AvailableFreeSpace < d.Size + 104857600L)
                {
                    MessageBox.Show(L.F("Za mało miejsca na dysku docelowym. Potrzeba {0}, wolne: {1}.", "Not enough space on the target disk. Needed: {0}, free: {1}.", Format.Size(d.Size), Format.Size(drive.AvailableFreeSpace)), "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            catch { }

            string dest = dlg.FileName;
            bool cancelled = false;
            ShowPanel(2);
            scanTitle.Text = L.S("Tworzenie obrazu nośnika...", "Creating drive image...");
            scanSub.Text = L.F("Cały nośnik jest kopiowany sektor po sektorze do pliku {0}. Potem skanowanie odbędzie się na obrazie, bez dalszego obciążania nośnika.", "The whole drive is copied sector by sector to {0}. The scan will then run on the image without further stress on the drive.", dest);
            scanEntries.Text = "-";
            scanSigs.Text = "-";
            scanPhase.Text = "";
            btnStopScan.IsEnabled = true;
            // The Stop button gets an extra handler that sets a local flag, which Imager polls
            // through () => cancelled. The handler is removed when the worker finishes.
            RoutedEventHandler stop = (s, e) => { cancelled = true; };
            btnStopScan.Click += stop;
            worker = new Thread(() =>
            {
                string err = null;
                try
                {
                    Imager.Create(d.DevicePath, d.Size, dest, (done, total, mbps) =>
                    {
                        Window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Progress is scaled to thousandths of the whole. Math.Max(1, total)
                            // avoids dividing by zero. For 250 of 1000 bytes, the bar shows 250
                            // and the text shows "25.0%".
                            scanBar.Value = 1000d * done / Math.Max(1L, total);
                            scanPct.Text = (100d * done / Math.Max(1L, total)).ToString("0.0") + "%";
                            scanSpeed.Text = mbps > 0 ? mbps.ToString("0") + " MB/s" : "-";
                        }));
                    }, () => cancelled);
                }
                catch (OperationCanceledException) { err = "przerwano"; }
                catch (Exception ex) { err = ex.Message; }
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnStopScan.Click -= stop;
                    if (err == null)
                    {
                        Log(L.S("Obraz zapisany: ", "Image saved: ") + dest);
                        // The new image gets the source drive's size, not the file length, and is
                        // selected so the next scan reads the image.
                        var img = new DiskInfo { DevicePath = dest, Model = Path.GetFileName(dest), Size = d.Size, IsImageFile = true, Interface = "plik" };
                        diskList.Items.Add(img);
                        diskList.SelectedItem = img;
                        MessageBox.Show(L.S("Obraz nośnika gotowy. Zaznaczono go na liście – możesz teraz skanować obraz zamiast nośnika.", "The drive image is ready and selected in the list – you can now scan the image instead of the drive."), "Lifeboat");
                    }
                    else
                    {
                        // A failed or cancelled image is deleted, so no partial file is left that
                        // could be scanned by mistake.
                        try { File.Delete(dest); } catch { }
                        MessageBox.Show(err == "przerwano" ? L.S("Tworzenie obrazu przerwano.", "Imaging was cancelled.") : L.S("Błąd: ", "Error: ") + err, "Lifeboat");
                    }
                    ShowPanel(1);
                }));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        void ProtectSource(DiskInfo d)
        {
            // Does nothing for image files, the system disk, when the option is off, or when this
            // drive is already locked.
            if (optProtect == null || optProtect.IsChecked != true || d.IsImageFile || d.IsSystem || protectedDisk == d) return;
            // Releases any earlier lock first, so only the drive about to be scanned stays
            // read-only.
            ReleaseSource();
            string err;
            if (Disks.SetProtected(d, true, out err))
            {
                protectedDisk = d;
                Log(L.S("Nośnik zablokowany do odczytu na czas pracy (Windows nic na nim nie zapisze)", "Drive locked read-only while working (Windows will not write to it)"));
                return;
            }
            // A lock failure is only logged. The scan goes on, because it only reads the drive.
            Log(L.S("Nie udało się zablokować nośnika: ", "Could not lock the drive: ") + err + L.S(" – skanowanie i tak tylko czyta", " – the scan only reads anyway"));
        }

        void ReleaseSource()
        {
            if (protectedDisk == null) return;
            string err;
            // The unlock result is ignored, and the field is cleared either way, so a failed
            // unlock is not retried.
            Disks.SetProtected(protectedDisk, false, out err);
            protectedDisk = null;
        }

        void StartScan()
        {
            source = diskList.SelectedItem as DiskInfo;
            if (source == null)
            {
                MessageBox.Show(L.S("Zaznacz nośnik na liście.", "Select a drive in the list."), "Lifeboat");
                return;
            }
            // A drive marked not responding at enumeration time is refused with advice to
            // reconnect it and refresh the list.
            if (!source.Responding)
            {
                MessageBox.Show(L.S("Ten nośnik nie odpowiada. Odłącz go, odczekaj 15 sekund i podłącz ponownie (najlepiej bezpośrednio do komputera), potem kliknij „Odśwież listę”.", "This drive is not responding. Disconnect it, wait 15 seconds and connect it again (preferably directly to the computer), then click “Refresh list”."), "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // For the system disk, the scan goes on only after an explicit Yes.
            if (source.IsSystem && MessageBox.Show(L.S("To jest dysk systemowy Windows. Skanowanie jest możliwe, ale system ciągle na nim zapisuje, więc skasowane pliki szybko są nadpisywane.\n\nKontynuować?", "This is the Windows system disk. Scanning is possible, but Windows keeps writing to it, so deleted files are quickly overwritten.\n\nContinue?"), "Lifeboat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var opt = new ScanOptions
            {
                DirectoryEntries = optDir.IsChecked == true,
                Signatures = optSig.IsChecked == true,
                IncludeExisting = optExisting.IsChecked == true,
                FineGrain = optFine.IsChecked == true
            };
            // Drops whatever kinds ScanOptions starts with, so only the checked kind boxes count.
            opt.Kinds.Clear();
            foreach (CheckBox cb in kindBoxes)
                if (cb.IsChecked == true) opt.Kinds.Add((string)cb.Tag);
            if (!opt.DirectoryEntries && !opt.Signatures)
            {
                MessageBox.Show(L.S("Zaznacz przynajmniej jedną metodę szukania.", "Select at least one search method."), "Lifeboat");
                return;
            }
            ProtectSource(source);

            // Stops any thumbnail pass from the previous scan before its items are cleared.
            thumbsStop = true;
            items.Clear();
            preview.Source = null;
            previewText.Text = "";
            ShowPanel(2);
            scanTitle.Text = L.S("Skanowanie: ", "Scanning: ") + source.Title;
            scanSub.Text = L.F("Trwa odczyt całego nośnika ({0}). Możesz przerwać w dowolnym momencie – pliki znalezione do tej pory zostaną pokazane.", "Reading the whole drive ({0}). You can stop at any time – files found so far will be shown.", Format.Size(source.Size));
            scanBar.Value = 0;
            scanPct.Text = "0%";
            scanSpeed.Text = "-";
            scanEntries.Text = "0";
            scanSigs.Text = "0";
            scanPhase.Text = "";
            btnStopScan.IsEnabled = true;
            // Resets the static bad-block counter, so the count covers this scan only.
            DevStream.BadBlocks = 0;
            engine = new Engine(source.DevicePath, source.Size);
            engine.Log += Log;
            // Progress arrives from the scan thread and is posted to the UI thread. The bar uses
            // the same thousandths scaling as imaging.
            engine.Progress += p =>
            {
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    scanBar.Value = 1000d * p.Done / Math.Max(1L, p.Total);
                    scanPct.Text = (100d * p.Done / Math.Max(1L, p.Total)).ToString("0.0") + "%";
                    scanSpeed.Text = p.MBps > 0 ? p.MBps.ToString("0") + " MB/s" : "-";
                    scanEntries.Text = p.Entries.ToString();
                    scanSigs.Text = p.Signatures.ToString();
                    scanPhase.Text = p.Phase;
                    if (scanHook != null) scanHook((double)p.Done / Math.Max(1L, p.Total));
                }));
            };

            // The completion callback uses this local copy, so it reads the items of this run even
            // if the engine field changes.
            Engine eng = engine;
            worker = new Thread(() =>
            {
                string err = null;
                try { eng.Run(opt); }
                catch (Exception ex) { err = ex.Message; }
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On failure, the drive is unlocked and the flow returns to the drive list
                    // with no results.
                    if (err != null)
                    {
                        MessageBox.Show(L.S("Skanowanie nie powiodło się: ", "The scan failed: ") + err, "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ReleaseSource();
                        ShowPanel(1);
                        return;
                    }
                    foreach (FoundItem it in eng.Items)
                    {
                        // Overwritten items start unchecked, so the default selection holds only
                        // files that can still be recovered.
                        if (it.Status == ItemStatus.Overwritten) it.IsChecked = false;
                        it.PropertyChanged += (o, a) =>
                        {
                            // Checkbox clicks in the grid change IsChecked on each item. These
                            // changes are coalesced through ScheduleSummary.
                            if (a.PropertyName == "IsChecked") ScheduleSummary();
                        };
                        items.Add(it);
                    }
                    FillKindFilter();
                    SetResultsTitle();
                    UpdateSummary();
                    ShowPanel(3);
                    // Thumbnails start only after items is filled, because StartThumbs snapshots
                    // the collection.
                    StartThumbs();
                }));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        void FillKindFilter()
        {
            // Remembers the selected category tag, so rebuilding the list keeps the user's choice
            // when that category still exists.
            string prev = filterKind.SelectedItem is ComboBoxItem ? (string)((ComboBoxItem)filterKind.SelectedItem).Tag : null;
            filterKind.Items.Clear();
            // Entry 0 has the empty tag and means all categories. FilterItem skips the category
            // test when index 0 is selected.
            filterKind.Items.Add(new ComboBoxItem { Content = L.S("wszystkie", "all"), Tag = "" });
            foreach (string cat in items.Select(i => i.Category).Distinct().OrderBy(c => c))
                filterKind.Items.Add(new ComboBoxItem { Content = L.Cat(cat), Tag = cat });
            filterKind.SelectedIndex = 0;
            // Falls back to index 0, then reselects the earlier tag if it is found. If "RAW" was
            // selected and now sits at position 2, index 2 is selected again.
            for (int k = 0; k < filterKind.Items.Count; k++)
                if ((string)((ComboBoxItem)filterKind.Items[k]).Tag == prev) filterKind.SelectedIndex = k;
        }

        void FillStatusFilter()
        {
            // SelectedIndex is -1 while the list is empty. Math.Max keeps it at 0, so the first
            // build selects "all".
            int sel = Math.Max(0, filterStatus.SelectedIndex);
            filterStatus.Items.Clear();
            // The order matters: FilterItem treats index 1 as complete-only and index 2 as
            // partial-or-overwritten.
            string[] names =
            {
                L.S("wszystkie", "all"),
                L.S("tylko kompletne", "complete only"),
                L.S("niepełne i nadpisane", "partial and overwritten")
            };
            foreach (string n in names) filterStatus.Items.Add(n);
            filterStatus.SelectedIndex = sel;
        }

        void SetResultsTitle()
        {
            resultsTitle.Text = L.S("Znalezione pliki: ", "Found files: ") + items.Count;
        }

        void TranslateUi()
        {
            Walk(Window);
            // Grid column headers are not reached by the tree walk, so they are translated one by
            // one here.
            foreach (DataGridColumn col in grid.Columns)
                Apply(col, col.Header as string, v => { col.Header = v; });
            Window.Title = "Lifeboat";
            // The button shows the code of the language it switches to.
            btnLang.Content = L.En ? "PL" : "EN";
            btnLang.ToolTip = L.En ? "Zmień język na polski" : "Switch language to English";
        }

        void Walk(object o)
        {
            var dep = o as DependencyObject;
            if (dep == null) return;
            var tb = dep as TextBlock;
            if (tb != null) Apply(tb, tb.Text, v => { tb.Text = v; });
            var cc = dep as ContentControl;
            // Skips btnLang and the kind boxes, because code sets their text directly each time.
            if (cc != null && cc.Content is string && cc != btnLang && !kindBoxes.Contains(cc as CheckBox))
                Apply(cc, (string)cc.Content, v => { cc.Content = v; });
            var fe = dep as FrameworkElement;
            if (fe != null && fe.ToolTip is string && fe != btnLang)
                Apply(Tuple.Create(fe, "tt"), (string)fe.ToolTip, v => { fe.ToolTip = v; });
            // Recurses through logical children. Template-generated elements are not reached.
            foreach (object child in LogicalTreeHelper.GetChildren(dep))
                Walk(child);
        }

        // Pamięta oryginalny tekst z XAML; nie rusza tekstów zmienionych w kodzie
        void Apply(object key, string current, Action<string> set)
        {
            // On the first visit, the current text is stored as both the original and the last-set
            // text. Later, if the control shows something other than the last-set text, code has
            // changed it, and it is left alone. For example, scanPct set to "25.0%" is never
            // overwritten. Translation always starts from the stored XAML original.
            if (current == null) return;
            string[] t;
            if (!xamlTexts.TryGetValue(key, out t))
            {
                t = new[] { current, current };
                xamlTexts[key] = t;
            }
            else if (current != t[1]) return;
            string text = L.X(t[0]);
            t[1] = text;
            set(text);
        }

        void SetWatermark(DatePicker dp)
        {
            // ApplyTemplate is called on both the picker and its text box, so their template parts
            // exist before lookup. A missing part is skipped quietly.
            dp.ApplyTemplate();
            var box = dp.Template.FindName("PART_TextBox", dp) as DatePickerTextBox;
            if (box == null) return;
            box.ApplyTemplate();
            var wm = box.Template.FindName("PART_Watermark", box) as ContentControl;
            if (wm != null) wm.Content = L.S("Wybierz datę", "Pick a date");
        }

        void SwitchLanguage()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Checked before the language flips. A folder the user chose is kept, while the
            // default one is renamed, for example "...\Odzyskane pliki" to "...\Recovered files".
            bool defaultDest = destBox.Text == Path.Combine(docs, L.S("Odzyskane pliki", "Recovered files"));
            L.En = !L.En;
            L.Save();
            if (defaultDest) destBox.Text = Path.Combine(docs, L.S("Odzyskane pliki", "Recovered files"));
            SetWatermark(filterFrom);
            SetWatermark(filterTo);
            TranslateUi();
            // Both filter lists are rebuilt to get translated labels. Their earlier selections are
            // kept by index or by tag.
            FillStatusFilter();
            FillKindFilter();
            UpdateSummary();
            // Re-renders the drive entries, so their displayed text is built again in the new
            // language.
            diskList.Items.Refresh();
            foreach (CheckBox cb in kindBoxes) cb.Content = Carver.KindName((string)cb.Tag);
            if (items.Count > 0)
            {
                SetResultsTitle();
                view.Refresh();
                ShowPreview(grid.SelectedItem as FoundItem);
            }
            if (btnRefresh.IsEnabled) btnRefresh.Content = L.S("Odśwież listę", "Refresh list");
            // Set directly instead of through Log, so the language switch is not written to the
            // report log.
            statusLine.Text = L.S("Język: polski", "Language: English");
            UpdateLicenseButton();
        }

        bool FilterItem(object o)
        {
            var it = o as FoundItem;
            if (it == null) return false;
            // Category test: with "all" (index 0) every category passes. Otherwise the category
            // must equal the selected entry's tag.
            if (filterKind.SelectedIndex > 0 && filterKind.SelectedItem is ComboBoxItem && it.Category != (string)((ComboBoxItem)filterKind.SelectedItem).Tag) return false;
            // Fragmented files count as complete. Only the other statuses fall under "partial and
            // overwritten".
            bool complete = it.Status == ItemStatus.Complete || it.Status == ItemStatus.Fragmented;
            if (filterStatus.SelectedIndex == 1 && !complete) return false;
            if (filterStatus.SelectedIndex == 2 && complete) return false;
            // Compares dates only, without time. When either bound is set, items without a date
            // are hidden.
            if (filterFrom.SelectedDate.HasValue && (!it.Date.HasValue || it.Date.Value.Date < filterFrom.SelectedDate.Value.Date)) return false;
            if (filterTo.SelectedDate.HasValue && (!it.Date.HasValue || it.Date.Value.Date > filterTo.SelectedDate.Value.Date)) return false;
            string q = filterText.Text.Trim();
            // The trimmed text must appear, ignoring case, in the name, the extension or the
            // camera field. "jpg" matches any item with that extension.
            if (q.Length > 0 && it.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && it.Ext.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && it.Camera.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        void ScheduleSummary()
        {
            if (summaryPending) return;
            summaryPending = true;
            // Background priority lets pending input and rendering run first. Many checkbox
            // changes in a row then cause a single summary update.
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                summaryPending = false;
                UpdateSummary();
            }));
        }

        // Automatyczny przebieg: zrzuty ekranu kolejnych kroków
        public void SelfTest(string png, string image)
        {
            // The run starts after the first render, so screenshots have content. Screenshot names
            // come from png with ".png" replaced by a step suffix.
            Window.ContentRendered += (s, e) =>
            {
                var waitDisks = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                int waited = 0;
                waitDisks.Tick += (o, a) =>
                {
                    // Waits up to 120 ticks of 250 ms (about 30 s) for the first drive refresh,
                    // then takes the first screenshot.
                    if (refreshing && waited++ < 120) return;
                    waitDisks.Stop();
                    Window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        Snap(png.Replace(".png", "_1_nosnik.png"));
                        if (image == null)
                        {
                            Application.Current.Shutdown();
                            return;
                        }
                        var fi = new FileInfo(image);
                        var d = new DiskInfo { DevicePath = fi.FullName, Model = fi.Name, Size = fi.Length, IsImageFile = true, Interface = "plik" };
                        diskList.Items.Add(d);
                        diskList.SelectedItem = d;
                        bool snappedScan = false;
                        int scanTicks = 0;
                        // The scan screenshot is taken once, at 40% progress or after 15 ticks of
                        // 300 ms (about 4.5 s) on the scan panel, whichever comes first.
                        scanHook = f =>
                        {
                            if (!snappedScan && f >= 0.4)
                            {
                                snappedScan = true;
                                Snap(png.Replace(".png", "_2_skan.png"));
                            }
                        };
                        StartScan();
                        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                        int ticks = 0;
                        timer.Tick += (to, ta) =>
                        {
                            ticks++;
                            if (!snappedScan && panelScan.Visibility == Visibility.Visible && ++scanTicks > 15)
                            {
                                snappedScan = true;
                                Snap(png.Replace(".png", "_2_skan.png"));
                            }
                            // Waits at least 4 ticks on the results panel, and selects the first
                            // row so the preview area has content.
                            if (panelResults.Visibility == Visibility.Visible && ticks > 3)
                            {
                                if (grid.SelectedItem == null && items.Count > 0) grid.SelectedIndex = 0;
                                // Goes on when every photo or RAW item has had a thumbnail
                                // attempt, or after 40 ticks (about 12 s from timer start).
                                if (ticks > 40 || items.All(i => i.ThumbTried || (i.Category != "RAW" && i.Category != "Zdjęcie")))
                                {
                                    timer.Stop();
                                    Window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                                    {
                                        Snap(png.Replace(".png", "_3_wyniki.png"));
                                        // The language switch for the last screenshot runs without
                                        // saving the choice, so the user's setting stays as it
                                        // was.
                                        L.NoSave = true;
                                        SwitchLanguage();
                                        Window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                                        {
                                            Snap(png.Replace(".png", "_4_przelaczony.png"));
                                            Application.Current.Shutdown();
                                        }));
                                    }));
                                }
                            }
                            // Hard stop after 600 ticks (about 3 minutes), so the run always ends.
                            if (ticks > 600)
                            {
                                timer.Stop();
                                Application.Current.Shutdown();
                            }
                        };
                        timer.Start();
                    }));
                };
                waitDisks.Start();
            };
        }

        void Snap(string path) { SnapWindow(Window, path); }

        public static void SnapWindow(Window window, string path)
        {
            // UpdateLayout makes ActualWidth and ActualHeight current. The sizes are truncated to
            // whole pixels.
            var root = (FrameworkElement)window.Content;
            root.UpdateLayout();
            int w = (int)root.ActualWidth;
            int h = (int)root.ActualHeight;
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Paints the window background first, because the content may not cover it, then
                // the content through a VisualBrush at 96 dpi.
                dc.DrawRectangle(window.Background, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, w, h));
            }
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = File.Create(path)) enc.Save(fs);
        }

        void UpdateSummary()
        {
            // Selected count and total size cover all items, including hidden rows. The visible
            // count comes from the filtered view.
            List<FoundItem> sel = items.Where(i => i.IsChecked).ToList();
            string text = L.F("Zaznaczono: {0} plików ({1})   |   widocznych: {2}", "Selected: {0} files ({1})   |   visible: {2}",
                sel.Count, Format.Size(sel.Sum(i => i.Size)), view.Cast<object>().Count());
            // In free mode, the summary also shows the files still allowed out of the limit of 5.
            selSummary.Text = text + (License.IsLicensed ? "" : L.F("   |   wersja darmowa: zostało {0} z {1} plików", "   |   free version: {0} of {1} files left", License.FreeLeft, License.FreeFiles));
        }

        void ShowPreview(FoundItem it)
        {
            if (it == null)
            {
                preview.Source = null;
                previewText.Text = "";
                return;
            }
            // Shows the stored details and the small thumbnail at once. A larger image then
            // replaces it if loading succeeds.
            previewText.Text = it.Details;
            preview.Source = it.Thumb;
            if ((it.Category == "RAW" || it.Category == "Zdjęcie") && it.Status != ItemStatus.Overwritten)
            {
                // The source and item are captured, so the thread does not depend on the fields
                // changing later.
                DiskInfo src = source;
                FoundItem target = it;
                new Thread(() =>
                {
                    ImageSource img = null;
                    try
                    {
                        // Opens its own stream, separate from the thumbnail pass. Any failure
                        // leaves the small thumbnail in place.
                        using (Stream s = DevStream.Open(src.DevicePath, src.Size))
                            img = Thumbs.FromBytes(Thumbs.PreviewBytes(s, target), 900);
                    }
                    catch { }
                    Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Applied only if the same row is still selected. A slow load for an
                        // earlier row does not replace the current preview.
                        if (grid.SelectedItem == target && img != null) preview.Source = img;
                    }));
                }) { IsBackground = true }.Start();
            }
        }

        void StartThumbs()
        {
            thumbsStop = false;
            DiskInfo src = source;
            // Works on a copy, so the worker never enumerates the ObservableCollection that the UI
            // thread may clear.
            List<FoundItem> list = items.ToList();
            thumbThread = new Thread(() =>
            {
                try
                {
                    // One stream serves the whole pass. Any exception ends the pass silently, and
                    // items not yet reached get no thumbnail.
                    using (Stream s = DevStream.Open(src.DevicePath, src.Size))
                    {
                        foreach (FoundItem it in list)
                        {
                            if (thumbsStop) break;
                            if (it.ThumbTried) continue;
                            if (it.Category != "RAW" && it.Category != "Zdjęcie") continue;
                            if (it.Status == ItemStatus.Overwritten) continue;
                            // Marked before the attempt, so a failed item is not retried. SelfTest
                            // also uses this flag as a sign of progress.
                            it.ThumbTried = true;
                            ImageSource img = Thumbs.FromBytes(Thumbs.PreviewBytes(s, it), 240);
                            if (img != null)
                            {
                                // Thumb is a bound property, so it is set on the UI thread at
                                // Background priority.
                                Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { it.Thumb = img; }));
                            }
                        }
                    }
                }
                catch { }
            });
            thumbThread.IsBackground = true;
            thumbThread.Start();
        }

        void ChooseDest()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = L.S("Folder, do którego zapisać odzyskane pliki (na innym dysku niż nośnik źródłowy)", "Folder to save recovered files to (on a different disk than the source drive)"),
                SelectedPath = destBox.Text
            })
            {
                // Only OK changes the folder. Cancel keeps the current text.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    destBox.Text = dlg.SelectedPath;
            }
        }

        void Recover()
        {
            // Only checked items with a non-zero size take part.
            List<FoundItem> sel = items.Where(i => i.IsChecked && i.Size > 0).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(L.S("Zaznacz pliki do odzyskania (pola wyboru w pierwszej kolumnie).", "Select files to recover (check boxes in the first column)."), "Lifeboat");
                return;
            }
            // In free mode, a selection larger than the remaining allowance opens the license
            // dialog, with a message giving the numbers.
            if (!License.IsLicensed && sel.Count > License.FreeLeft)
            {
                int left = License.FreeLeft;
                new LicenseUi(Window, L.F("Wersja darmowa odzyskuje do {0} plików (zostało: {1}), a zaznaczono {2}. Wpisz klucz licencyjny, aby odzyskać wszystkie.", "The free version recovers up to {0} files ({1} left) and you selected {2}. Enter a license key to recover all of them.", License.FreeFiles, left, sel.Count)).Window.ShowDialog();
                UpdateLicenseButton();
                UpdateSummary();
                if (!License.IsLicensed)
                {
                    int n = License.FreeLeft;
                    // Still unlicensed after the dialog: with 3 left and 10 selected, the user is
                    // offered the first 3. With 0 left, it returns without a message.
                    if (n <= 0) return;
                    if (MessageBox.Show(L.F("Odzyskać teraz tylko pierwsze {0} z {1} zaznaczonych plików?", "Recover only the first {0} of the {1} selected files now?", n, sel.Count), "Lifeboat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    sel = sel.Take(n).ToList();
                }
            }
            // Read after the dialog, so a key entered there makes this a full run, and nothing is
            // counted against the free limit.
            bool freeRun = !License.IsLicensed;
            string dest = destBox.Text.Trim();
            if (dest.Length == 0)
            {
                ChooseDest();
                dest = destBox.Text.Trim();
                if (dest.Length == 0) return;
            }
            // For physical drives, a target folder on the same disk index is refused, because
            // writing there could overwrite deleted data.
            if (source != null && !source.IsImageFile && Disks.DiskIndexOfPath(dest) == source.Index)
            {
                MessageBox.Show(L.S("Folder docelowy leży na nośniku, z którego odzyskujesz dane. Zapis tam nadpisałby skasowane pliki. Wybierz inny dysk.", "The target folder is on the drive you are recovering from. Saving there would overwrite deleted files. Choose a different disk."), "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The folder is created before the space check, so its drive root can be resolved from
            // a full path.
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex)
            {
                MessageBox.Show(L.S("Nie można utworzyć folderu: ", "Cannot create the folder: ") + ex.Message, "Lifeboat");
                return;
            }
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dest)));
                // Needs the sum of the selected sizes. If free space cannot be read, the check is
                // skipped and recovery goes on.
                long need = sel.Sum(i => i.Size);
                if (drive.AvailableFreeSpace < need)
                {
                    MessageBox.Show(L.F("Za mało miejsca: potrzeba {0}, wolne {1}.", "Not enough space: {0} needed, {1} free.", Format.Size(need), Format.Size(drive.AvailableFreeSpace)), "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            catch { }

            // Stops thumbnails so they do not read the source during recovery. Recover and Back
            // stay disabled until the worker posts completion.
            thumbsStop = true;
            btnRecover.IsEnabled = false;
            btnBack.IsEnabled = false;
            recBar.Visibility = Visibility.Visible;
            recBar.Value = 0;
            recText.Text = L.S("Odzyskiwanie...", "Recovering...");
            var report = new StringBuilder();
            int ok = 0, bad = 0;
            Engine eng = engine;
            Stopwatch sw = Stopwatch.StartNew();
            report.AppendLine(L.S("RAPORT ODZYSKIWANIA – ", "RECOVERY REPORT – ") + "Lifeboat")
                .AppendLine(L.S("Data: ", "Date: ") + DateTime.Now)
                .AppendLine(L.S("Nośnik: ", "Drive: ") + source.Title + " (" + source.DevicePath + ", " + Format.Size(source.Size) + ")")
                .AppendLine(L.S("Folder docelowy: ", "Target folder: ") + dest)
                .AppendLine();
            new Thread(() =>
            {
                // The first callback reports file i of n on the scaled bar. The second reports
                // each result as a path or an error.
                eng.Recover(sel, dest, (i, n, name) =>
                {
                    Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        recBar.Value = 1000d * i / n;
                        recText.Text = L.F("Plik {0} z {1}: {2}", "File {0} of {1}: {2}", i, n, name);
                    }));
                }, (it, path) =>
                {
                    // ścieżka zaczynająca się od „!” to opis błędu
                    if (path.StartsWith("!"))
                    {
                        // Errors go into the report with their text after the "!". They are not
                        // counted as recovered.
                        bad++;
                        report.AppendLine(it.Name + "  ->  " + path.Substring(1));
                        return;
                    }
                    ok++;
                    // Each success line shows the target path, status, size, and the date when the
                    // item has one.
                    report.AppendLine(it.Name + "  ->  " + path + "   [" + it.StatusText + ", " + Format.Size(it.Size) + (it.Date.HasValue ? ", " + it.DateText : "") + "]");
                });
                report.AppendLine().AppendLine(L.F("Odzyskano: {0}, błędów: {1}, czas: {2}", "Recovered: {0}, errors: {1}, time: {2}", ok, bad, sw.Elapsed.ToString("hh\\:mm\\:ss")));
                if (freeRun)
                {
                    // Only successful files count against the free allowance, so failed copies do
                    // not use it up.
                    License.AddFreeUsed(ok);
                    report.AppendLine(L.S("Wersja darmowa ", "Free version ") + "Lifeboat 1.3.0");
                }
                // The full session log is copied under the same lock that Log uses.
                lock (logLines)
                {
                    report.AppendLine().AppendLine(L.S("DZIENNIK:", "LOG:"));
                    foreach (string line in logLines) report.AppendLine(line);
                }
                string rp = Path.Combine(dest, L.S("RAPORT_odzyskiwania_", "RECOVERY_REPORT_") + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".txt");
                // The report is named with the time to the minute and written as UTF-8. A write
                // failure is ignored, and the message still names the file.
                try { File.WriteAllText(rp, report.ToString(), Encoding.UTF8); } catch { }
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnRecover.IsEnabled = true;
                    btnBack.IsEnabled = true;
                    recBar.Value = 1000;
                    // Refreshes the summary, because a free run has just lowered the remaining
                    // allowance.
                    UpdateSummary();
                    recText.Text = L.F("Gotowe: odzyskano {0} plików", "Done: {0} files recovered", ok)
                        + (bad > 0 ? L.S(", błędów: ", ", errors: ") + bad : "")
                        + L.S(". Raport: ", ". Report: ") + Path.GetFileName(rp);
                    Log(L.F("Odzyskano {0} plików do {1}", "Recovered {0} files to {1}", ok, dest));
                    string msg = L.F("Odzyskano {0} plików do folderu:\n{1}", "Recovered {0} files to:\n{1}", ok, dest);
                    if (MessageBox.Show(msg + (bad > 0 ? L.F("\n\nBłędy: {0} (szczegóły w raporcie)", "\n\nErrors: {0} (details in the report)", bad) : "") + L.S("\n\nOtworzyć folder?", "\n\nOpen the folder?"), "Lifeboat", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    {
                        // The folder path is quoted for explorer.exe, so paths with spaces open
                        // correctly.
                        try { Process.Start("explorer.exe", "\"" + dest + "\""); } catch { }
                    }
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
