/*
 * Gives tests one place to load the plug-in, run its command with console output captured, open a
 * new panel and let one Idle pass. It also adds extension methods that find panel controls by text
 * or tooltip. Open goes through Load and then Run, so every panel a test gets was opened by the
 * command from a closed state. The finders take the first matching child and throw when none
 * matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Eto.Forms;
using EtoPlatform;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Selectinator.UI;
using Xunit;

namespace Selectinator.Tests
{
    /// <summary>The stand-in host with the plug-in loaded, as Rhino loads it.</summary>
    static class TestHost
    {
        /// <summary>
        /// Static, so the plug-in is loaded once per process while StubPlatform.Start still runs on
        /// every call.
        /// </summary>
        static bool _loaded;

        public static void Load()
        {
            StubPlatform.Start();
            // LoadPlugIn returning false fails the calling test here.
            if (!_loaded) Assert.True(PlugIn.LoadPlugIn(typeof(SelectinatorPlugin).Assembly));
            _loaded = true;
        }

        /// <summary>Runs the command as typed, returning what it printed.</summary>
        public static string Run()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Output is redirected only for the command; the finally puts the old writer back even
            // if the script throws.
            Console.SetOut(output);
            try { RhinoApp.RunScript("Selectinator", true); }
            finally { Console.SetOut(console); }
            // Trimmed so callers compare the printed line without its trailing newline.
            return output.ToString().Trim();
        }

        /// <summary>A freshly opened panel.</summary>
        public static SelectinatorPanel Open()
        {
            Load();
            // Closing first makes Run open the panel, since the command toggles it.
            Panels.ClosePanel(typeof(SelectinatorPanel));
            Run();
            return Panels.GetPanel<SelectinatorPanel>();
        }

        /// <summary>One Idle, after the panel's 150 ms polling interval.</summary>
        public static void Idle()
        {
            // Sleeping 160 ms lets the polling interval pass before the Idle is raised.
            Thread.Sleep(160);
            RhinoApp.RaiseIdle();
        }

        public static T Find<T>(this Container panel, Func<T, bool> match) where T : Control => panel.Children.OfType<T>().First(match);
        public static Button Button(this Container panel, string text) => panel.Find<Button>(b => b.Text == text);
        public static CheckBox Box(this Container panel, string text) => panel.Find<CheckBox>(b => b.Text == text);
        public static DropDown Modes(this Container panel) => panel.Find<DropDown>(d => d.ToolTip.StartsWith("Growth mode"));
        public static DropDown Patterns(this Container panel) => panel.Find<DropDown>(d => d.ToolTip.StartsWith("Thin"));
        public static NumericStepper Amount(this Container panel) => panel.Find<NumericStepper>(s => s.ToolTip.StartsWith("Type the exact amount"));
        public static string Status(this Container panel) => panel.Children.OfType<Label>().First().Text;

        /// <summary>
        /// An item text that is not in the list gives index -1.
        /// </summary>
        public static void Pick(this DropDown list, string item) => list.SelectedIndex = list.Items.ToList().FindIndex(i => i.Text == item);
    }
}
