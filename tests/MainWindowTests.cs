/*
 * Checks MainWindow.xaml against MainUi.cs by reading both files as plain text, since no window is
 * created. Every F<Type>("Name") call in MainUi must match an x:Name in the XAML that has the same
 * element type. The window must declare exactly three resource keys. Every visible text must have
 * an English form, which is checked by switching L.En on and comparing each text with what L.X
 * returns.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RatownikDanych.Core;
using Xunit;

// L.En and License hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RatownikDanych.Tests
{
    // WPF does not run here, so the layout is checked as XML against what MainUi binds.
    public class MainWindowTests
    {
        /// <summary>
        /// Walks up the parent folders from the working directory until src/file exists. If the
        /// root is passed without a match, GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static string Src(string file)
        {
            string d = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(d, "src", file))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "src", file);
        }

        [Fact]
        public void DeclaresEveryControlMainUiBindsWithItsTypeAndTranslatableTexts()
        {
            XDocument x = XDocument.Load(Src("MainWindow.xaml"));
            XNamespace xn = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Maps each x:Name to its element's local name. ToDictionary throws on a repeated
            // name, so duplicate names fail the test.
            var named = x.Descendants().Where(e => e.Attribute(xn + "Name") != null).ToDictionary(e => e.Attribute(xn + "Name").Value, e => e.Name.LocalName);
            // Group 1 captures the requested type and group 2 the control name, as in
            // F<Button>("Save").
            var binds = Regex.Matches(File.ReadAllText(Src("MainUi.cs")), "F<(\\w+)>\\(\"(\\w+)\"\\)").Cast<Match>().ToList();
            // A floor on the match count keeps the loop from passing with nothing checked if the
            // call pattern stops matching.
            Assert.True(binds.Count > 40);
            foreach (Match m in binds)
            {
                Assert.True(named.ContainsKey(m.Groups[2].Value), m.Groups[2].Value);
                // A control fetched as one type but declared as another fails here.
                Assert.Equal(m.Groups[1].Value, named[m.Groups[2].Value]);
            }
            var keys = x.Root.Descendants().Select(e => (string)e.Attribute(xn + "Key")).Where(k => k != null).ToList();
            Assert.Equal(new[] { "Ink", "Step", "StepActive" }, keys.OrderBy(k => k));
            // The element named Step1 must hold exactly one child, and that child must be a
            // TextBlock.
            Assert.Equal("TextBlock", x.Descendants().Single(e => (string)e.Attribute(xn + "Name") == "Step1").Elements().Single().Name.LocalName);

            // every Polish text in the window has its English counterpart in L
            L.En = true;
            // Binding expressions (starting with "{"), strings without two adjacent ASCII letters,
            // and two fixed texts are left out.
            var texts = x.Descendants().SelectMany(e => e.Attributes()).Where(a => new[] { "Text", "Content", "ToolTip", "Header" }.Contains(a.Name.LocalName))
                         .Select(a => a.Value).Where(t => !t.StartsWith("{") && Regex.IsMatch(t, "[a-zA-Z]{2}") && t != "Lifeboat" && t != "Folder...").ToList();
            Assert.True(texts.Count > 40);
            // With English on, an unchanged result means L has no entry for the text.
            foreach (string t in texts) Assert.NotEqual(t, L.X(t));
            L.En = false;
        }
    }
}
