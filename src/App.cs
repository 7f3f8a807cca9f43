/*
 * Applies language and culture switches, removes them, then starts a WPF Application in one of
 * three modes chosen by the first remaining argument: licence-window screenshot, self-test, or the
 * normal main window. The second argument is an output path for the screenshot or the error file.
 * During self-test an unhandled dispatcher exception writes that file and exits with code 3;
 * otherwise a message box shows it and the app keeps running.
 */
using System;
using System.IO;
using System.Windows;
using RatownikDanych.Core;

namespace RatownikDanych
{
    public class App
    {
        [STAThread]
        public static void Main(string[] args)
        {
            L.Init();
            License.Load();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--lang=en") L.En = true;
                else if (args[i] == "--lang=pl") L.En = false;
                if (args[i].StartsWith("--culture="))
                {
                    try
                    {
                        // Substring(10) drops the ten-character "--culture=" prefix, so
                        // "--culture=de-DE" gives "de-DE"; an invalid name throws and the current
                        // culture stays unchanged.
                        var ci = new System.Globalization.CultureInfo(args[i].Substring(10));
                        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
                    }
                    catch { }
                }
            }
            // Stripping the switches lets the mode checks below read args[0] and args[1] by
            // position, wherever --lang or --culture appeared.
            args = Array.FindAll(args, x => !x.StartsWith("--lang=") && !x.StartsWith("--culture="));
            var app = new Application();
            bool selfTest = args.Length >= 2 && args[0] == "--selftest";
            app.DispatcherUnhandledException += (s, e) =>
            {
                if (selfTest)
                {
                    File.WriteAllText(args[1] + ".error.txt", e.Exception.ToString());
                    Environment.Exit(3);
                }
                MessageBox.Show(L.S("Nieoczekiwany błąd: ", "Unexpected error: ") + e.Exception.Message,
                    "Lifeboat", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            if (args.Length >= 2 && args[0] == "--licshot")
            {
                // A third argument "licensed" fills in activated licence fields; anything else
                // resets them to the unlicensed state.
                if (args.Length >= 3 && args[2] == "licensed")
                {
                    License.Status = "granted";
                    License.ActivationId = "test";
                    License.DisplayKey = "LFB-****-****-8F2C";
                    License.Label = "Windows PC – DESKTOP-PHOTO";
                    License.LastValidated = DateTime.UtcNow.Ticks;
                }
                else { License.Status = ""; License.ActivationId = ""; License.FreeUsed = 0; }
                var lw = new LicenseUi(null, null);
                // Queued at ApplicationIdle after the first render, so pending layout and drawing
                // finish before SnapWindow saves to args[1].
                lw.Window.ContentRendered += (s, e) =>
                    lw.Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        (Action)(() => { MainUi.SnapWindow(lw.Window, args[1]); app.Shutdown(); }));
                app.Run(lw.Window);
                return;
            }
            var ui = new MainUi();
            if (selfTest)
                ui.SelfTest(args[1], args.Length >= 3 ? args[2] : null);
            app.Run(ui.Window);
        }
    }
}
