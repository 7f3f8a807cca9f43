/*
 * Builds a fixed-width license dialog entirely in code and keeps it in step with the License
 * state. The constructor creates the window, then Build lays out a header, a bottom bar with links
 * and Close, and a body holding the status card, key entry, buy line, check/remove buttons and a
 * message line. Refresh then fills the status card and shows or hides rows it finds through Named,
 * so Build must run first. Activate, Check and Remove all go through Run, which disables the
 * inputs, calls a License operation on a background thread and posts the result back through the
 * window's Dispatcher.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RatownikDanych.Core;

namespace RatownikDanych
{
    /// <summary>Window with license status and activation / check / remove-from-PC actions (requests run on a background thread, never on the UI thread).</summary>
    public class LicenseUi
    {
        /// <summary>
        /// The dialog itself, created in the constructor; Run posts each result back through its
        /// Dispatcher.
        /// </summary>
        public readonly Window Window;
        /// <summary>
        /// Optional notice text; when non-empty, Build shows it in an amber box above the status
        /// card, and when null or empty no box is made.
        /// </summary>
        private readonly string reason;

        /// <summary>
        /// Parent of the status card, key rows, action row and message line; Named searches only
        /// its direct children.
        /// </summary>
        private StackPanel body;
        /// <summary>
        /// statusTitle and statusText are rewritten on every Refresh, while message shows the
        /// progress and outcome of Run.
        /// </summary>
        private TextBlock statusTitle, statusText, message;
        private TextBox keyBox;
        private Border statusCard;
        /// <summary>
        /// Kept as fields so Busy can disable every input while a request is running.
        /// </summary>
        private Button btnActivate, btnCheck, btnRemove, btnClose;

        /// <summary>
        /// Shared brushes: Accent marks success and links, Ink is normal text, Muted is secondary
        /// text, and Line is the status card border.
        /// </summary>
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(14, 124, 123));
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(31, 41, 51));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(227, 231, 235));

        public LicenseUi(Window owner, string reason = null)
        {
            this.reason = reason;
            Window = new Window
            {
                Title = L.S("Licencja – ", "License – ") + "Lifeboat",
                Width = 540,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(243, 245, 247)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                ShowInTaskbar = owner == null,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Owner is linked only when the given window has already loaded.
            if (owner != null && owner.IsLoaded) Window.Owner = owner;
            // Any exception while copying the owner's icon is swallowed so the dialog still opens;
            // a null owner leaves Icon null.
            try { Window.Icon = owner != null ? owner.Icon : null; } catch { }
            // Build must come first, because Refresh writes into its controls and looks up rows by
            // the Name values Build assigns.
            Build();
            Refresh();
        }

        private void Build()
        {
            // The header is docked top and the link bar bottom; body is added last, so it fills
            // the space left between them.
            DockPanel root = new DockPanel();

            Border header = new Border
            {
                Padding = new Thickness(24, 16, 24, 16),
                Background = new LinearGradientBrush(Color.FromRgb(14, 124, 123), Color.FromRgb(23, 163, 152), 0)
            };
            StackPanel hs = new StackPanel();
            hs.Children.Add(new TextBlock
            {
                Text = "Lifeboat" + L.S(" – licencja", " license"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });
            hs.Children.Add(new TextBlock
            {
                Text = L.S("Klucz z e-maila po zakupie odblokowuje odzyskiwanie bez limitu.",
                    "The key from your purchase e-mail unlocks unlimited recovery."),
                Foreground = new SolidColorBrush(Color.FromRgb(217, 242, 239)),
                Margin = new Thickness(0, 2, 0, 0)
            });
            header.Child = hs;
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            Border bar = new Border
            {
                Padding = new Thickness(24, 12, 24, 12),
                Background = new SolidColorBrush(Color.FromRgb(238, 241, 244))
            };
            DockPanel barDock = new DockPanel();
            TextBlock links = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            links.Inlines.Add(Link(L.S("Portal klienta (klucze, faktury)", "Customer portal (keys, invoices)"), "https://polar.sh/solbetro/portal"));
            links.Inlines.Add(new Run("   ·   ") { Foreground = Muted });
            links.Inlines.Add(Link(L.S("Pomoc", "Help"), "https://solbetro.example/lifeboat/install/"));
            btnClose = new Button
            {
                Content = L.S("Zamknij", "Close"),
                Padding = new Thickness(18, 7, 18, 7),
                MinWidth = 90
            };
            btnClose.Click += delegate { Window.Close(); };
            // Close is docked right and added before links, so links, as the last child, takes the
            // remaining width.
            DockPanel.SetDock(btnClose, Dock.Right);
            barDock.Children.Add(btnClose);
            barDock.Children.Add(links);
            bar.Child = barDock;
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);

            body = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
            // The notice box goes in before the status card, so it is the first thing in the body.
            if (!string.IsNullOrEmpty(reason))
            {
                body.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 247, 230)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(245, 194, 107)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap, Foreground = Ink }
                });
            }

            statusCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12)
            };
            StackPanel st = new StackPanel();
            statusTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap };
            statusText = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            st.Children.Add(statusTitle);
            st.Children.Add(statusText);
            statusCard.Child = st;
            body.Children.Add(statusCard);

            // KeyLabel, KeyRow, BuyLine and Actions are the names Refresh passes to Named;
            // renaming one makes Named return null, and Refresh then dereferences null.
            body.Children.Add(new TextBlock { Text = L.S("Klucz licencyjny", "License key"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4), Foreground = Ink, Name = "KeyLabel" });
            Grid row = new Grid();
            // Column 0 is star-sized for the key box, and column 1 is auto-sized for the Activate
            // button.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            keyBox = new TextBox { Padding = new Thickness(7, 6, 7, 6), FontFamily = new FontFamily("Consolas"), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
            // Pressing Enter in the key box starts the same activation as the button.
            keyBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) Activate(); };
            btnActivate = new Button
            {
                Content = L.S("Aktywuj", "Activate"),
                Padding = new Thickness(20, 7, 20, 7),
                Margin = new Thickness(8, 0, 0, 0),
                Background = Accent,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btnActivate.Click += delegate { Activate(); };
            Grid.SetColumn(btnActivate, 1);
            row.Children.Add(keyBox);
            row.Children.Add(btnActivate);
            row.Name = "KeyRow";
            body.Children.Add(row);

            TextBlock buy = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Muted, Name = "BuyLine" };
            buy.Inlines.Add(new Run(L.S("Nie masz klucza? ", "No key yet? ")));
            buy.Inlines.Add(Link(L.S("Kup licencję – jednorazowo, na 3 komputery", "Buy a license – one-time payment, 3 PCs"), "https://solbetro.example/lifeboat/#pricing"));
            body.Children.Add(buy);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0), Name = "Actions" };
            btnCheck = new Button { Content = L.S("Sprawdź teraz", "Check now"), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
            btnCheck.Click += delegate
            {
                // Check passes no follow-up, so Run shows its own "valid" message when the result
                // is Ok.
                Run(L.S("Sprawdzanie licencji...", "Checking the license..."), delegate { return License.Validate(); }, null);
            };
            btnRemove = new Button { Content = L.S("Usuń z tego komputera", "Remove from this PC"), Padding = new Thickness(14, 6, 14, 6) };
            btnRemove.Click += delegate { Remove(); };
            actions.Children.Add(btnCheck);
            actions.Children.Add(btnRemove);
            body.Children.Add(actions);

            message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Foreground = Ink };
            body.Children.Add(message);

            root.Children.Add(body);
            Window.Content = root;
        }

        /// <summary>
        /// Builds a clickable inline that opens url through the shell; any failure to start the
        /// process is ignored.
        /// </summary>
        private static Hyperlink Link(string text, string url)
        {
            Hyperlink link = new Hyperlink(new Run(text)) { Foreground = Accent, Cursor = Cursors.Hand };
            link.Click += delegate
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { }
            };
            return link;
        }

        /// <summary>
        /// Linear search by Name over body's direct children only, returning null when nothing
        /// matches; nested elements cannot be found this way.
        /// </summary>
        private FrameworkElement Named(string n)
        {
            foreach (object o in body.Children)
            {
                FrameworkElement fe = o as FrameworkElement;
                if (fe != null && fe.Name == n) return fe;
            }
            return null;
        }

        /// <summary>
        /// Re-reads License and rewrites the card in one of three cases: licensed shows key,
        /// computer and last check; stale without a license asks for a recheck; otherwise it shows
        /// the free version with remaining recoveries.
        /// </summary>
        private void Refresh()
        {
            bool licensed = License.IsLicensed;
            bool stale = License.IsStale;
            // A non-empty ActivationId is the only thing that decides whether the Check/Remove row
            // is visible.
            bool activated = License.ActivationId.Length > 0;

            if (licensed)
            {
                statusTitle.Text = "✓ " + L.S("Pełna wersja – licencja aktywna na tym komputerze", "Full version – license active on this PC");
                statusTitle.Foreground = Accent;
                // LastValidated is read as UTC ticks and shown in local time using the short
                // date-time pattern "g".
                statusText.Text = L.F("Klucz: {0}\nKomputer: {1}\nOstatnie sprawdzenie: {2}",
                    "Key: {0}\nComputer: {1}\nLast checked: {2}",
                    License.MaskedKey, License.Label,
                    new DateTime(License.LastValidated, DateTimeKind.Utc).ToLocalTime().ToString("g"));
            }
            else if (stale)
            {
                statusTitle.Text = L.S("Licencję trzeba sprawdzić ponownie", "The license needs to be checked again");
                statusTitle.Foreground = Ink;
                statusText.Text = L.F("Klucz {0} nie był sprawdzany od ponad {1} dni. Połącz się z internetem i kliknij „Sprawdź teraz”.",
                    "Key {0} has not been checked for more than {1} days. Connect to the internet and click “Check now”.",
                    License.MaskedKey, License.GraceDays);
            }
            else
            {
                statusTitle.Text = L.S("Wersja darmowa", "Free version");
                statusTitle.Foreground = Ink;
                statusText.Text = L.F("Skanowanie i podgląd bez ograniczeń, odzyskanie do {0} plików (zostało: {1}). Licencja odblokowuje odzyskiwanie bez limitu.",
                    "Unlimited scanning and previews, recovery of up to {0} files ({1} left). A license unlocks unlimited recovery.",
                    License.FreeFiles, License.FreeLeft);
                // The invalid-key note is prepended rather than replacing the text, so the
                // free-version limit line still follows it.
                if (License.Status == "invalid" && License.Key.Length > 0)
                    statusText.Text = L.F("Klucz {0} nie jest już ważny na tym komputerze (np. usunięto go w portalu klienta albo zwrócono zakup).\n",
                            "Key {0} is no longer valid on this PC (for example it was removed in the customer portal or the purchase was refunded).\n",
                            License.MaskedKey) + statusText.Text;
            }
            // Appended after whichever case ran, so it can follow any of the three texts.
            if (!License.Configured)
                statusText.Text += "\n" + L.S("(Ta kopia nie ma konfiguracji licencji.)", "(This copy has no license configuration.)");

            // Key entry and buy line hide whenever the copy is licensed or stale. For example,
            // stale with an activation id shows only the card plus Check/Remove, while free
            // without one shows the key row and no action row.
            Visibility showKey = (licensed || stale) ? Visibility.Collapsed : Visibility.Visible;
            Named("KeyLabel").Visibility = showKey;
            Named("KeyRow").Visibility = showKey;
            Named("BuyLine").Visibility = showKey;
            Named("Actions").Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
            // Prefills the stored invalid key only when the box is visible and empty, so text the
            // user typed is never overwritten.
            if (showKey == Visibility.Visible && keyBox.Text.Length == 0 && License.Status == "invalid")
                keyBox.Text = License.Key;
        }

        /// <summary>
        /// Toggles every input, Close included, plus the wait cursor; a null text leaves message
        /// untouched, which Run relies on when it finishes.
        /// </summary>
        private void Busy(bool b, string text)
        {
            btnActivate.IsEnabled = btnCheck.IsEnabled = btnRemove.IsEnabled = btnClose.IsEnabled = keyBox.IsEnabled = !b;
            Window.Cursor = b ? Cursors.Wait : null;
            if (text != null) { message.Text = text; message.Foreground = Muted; }
        }

        /// <summary>
        /// Runs op on a worker thread, then on the UI thread re-enables inputs, sets message from
        /// the result, calls Refresh and finally after; any after is always called once op returns
        /// or throws.
        /// </summary>
        private void Run(string busyText, Func<License.Result> op, Action<License.Result> after = null)
        {
            Busy(true, busyText);
            // Marked as a background thread below, so a pending request does not keep the process
            // alive once the foreground threads end.
            Thread t = new Thread(delegate()
            {
                License.Result r;
                try { r = op(); }
                catch (Exception ex) { r = new License.Result { Code = "unexpected", Detail = ex.Message }; }
                // Controls belong to the UI thread, so every update after op goes through the
                // Dispatcher instead of the worker.
                Window.Dispatcher.BeginInvoke((Action)delegate
                {
                    Busy(false, null);
                    if (r.Ok)
                    {
                        // With a follow-up the message is cleared for after to fill in; without
                        // one, a generic "valid" line is shown.
                        message.Text = after == null ? "✓ " + L.S("Licencja jest ważna.", "The license is valid.") : "";
                        message.Foreground = Accent;
                    }
                    else if (r.Code == "no_license")
                        message.Text = "";
                    else
                    {
                        // Failed results, other than the "no_license" code above, get
                        // License.Message's text in red.
                        message.Text = License.Message(r);
                        message.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
                    }
                    // Refresh runs before after, so after sees the updated License state and can
                    // still overwrite message.
                    Refresh();
                    if (after != null) after(r);
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        private void Activate()
        {
            // The key is read here on the UI thread, because the worker delegate must not touch
            // keyBox.
            string key = keyBox.Text;
            Run(L.S("Aktywowanie...", "Activating..."),
                delegate { return License.Activate(key); },
                delegate(License.Result r)
                {
                    // An Ok result can still leave Status "invalid"; in that case the thank-you is
                    // skipped and the message stays empty, with Refresh's invalid-key note on the
                    // card.
                    if (!r.Ok || License.Status == "invalid") return;
                    message.Text = "✓ " + L.S("Dziękujemy! Pełna wersja jest aktywna – możesz odzyskiwać pliki bez limitu.",
                        "Thank you! The full version is active – you can now recover files without limits.");
                    message.Foreground = Accent;
                });
        }

        private void Remove()
        {
            // Only an explicit Yes continues; No or closing the box returns without any request.
            if (MessageBox.Show(Window,
                    L.S("Usunąć licencję z tego komputera? Zwolnione miejsce możesz wykorzystać na innym komputerze, a tutaj program wróci do wersji darmowej.",
                        "Remove the license from this PC? The freed slot can be used on another computer, and the program here goes back to the free version."),
                    "Lifeboat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Run(L.S("Usuwanie licencji z tego komputera...", "Removing the license from this PC..."),
                delegate { return License.Deactivate(); },
                delegate(License.Result r)
                {
                    // On failure nothing is added here, because Run has already shown the error
                    // text in red.
                    if (r.Ok)
                    {
                        message.Text = "✓ " + L.S("Licencja usunięta z tego komputera.", "The license was removed from this PC.");
                        message.Foreground = Accent;
                    }
                });
        }
    }
}
