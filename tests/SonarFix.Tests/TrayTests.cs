using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Sky;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SonarFix.Tests
{
    public class TrayTests
    {
        Tray Tray;
        Control Bote;
        ManualResetEvent Ende;

        // Builds the tray and runs it in Application.Run, as Main does; a Control of the same
        // thread brings the test's calls into that message loop.
        void Starten(Func<string> zustand, params KeyValuePair<string, Action>[] eintraege)
        {
            ManualResetEvent bereit = new ManualResetEvent(false);
            Ende = Oberflaeche.Starten(delegate
            {
                Tray = new Tray(new AppInfo { Name = "Test", Version = "2.5", Akzent = "#FF8800" },
                    zustand, new List<KeyValuePair<string, Action>>(eintraege));
                Bote = new Control();
                Bote.CreateControl();
                bereit.Set();
                Application.Run(Tray);
            });
            Assert.True(bereit.WaitOne(10000), "Tray nicht gestartet");
        }

        // Schliessen from another thread ends Application.Run.
        void Schliessen()
        {
            Tray.Schliessen();
            Assert.True(Ende.WaitOne(10000), "Application.Run endet nicht");
        }

        NotifyIcon Symbol()
        {
            return (NotifyIcon)typeof(Tray).GetField("Symbol", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray);
        }

        static KeyValuePair<string, Action> Eintrag(string text, Action a)
        {
            return new KeyValuePair<string, Action>(text, a);
        }

        [Fact]
        public void MenueEintraegeUndFehler()
        {
            string fehler = "kaputt " + Guid.NewGuid();
            int erster = 0, dritter = 0;
            Starten(null,
                Eintrag("Erster", delegate { erster++; }),
                Eintrag("-", null),
                Eintrag("Zweiter", delegate { throw new InvalidOperationException(fehler); }),
                Eintrag("Dritter", delegate { dritter++; }));
            try
            {
                Assert.Equal("Test · aktiv", Symbol().Text);
                ToolStripItemCollection p = Symbol().ContextMenuStrip.Items;
                Assert.Equal(6, p.Count);
                Assert.Equal("Test  2.5", Assert.IsType<ToolStripLabel>(p[0]).Text);
                Assert.IsType<ToolStripSeparator>(p[1]);
                Assert.IsType<ToolStripSeparator>(p[3]);
                Assert.Equal(new[] { "Erster", "Zweiter", "Dritter" }, new[] { p[2].Text, p[4].Text, p[5].Text });
                Assert.True(p[2].Font.Bold);
                Assert.False(p[4].Font.Bold || p[5].Font.Bold);

                // A throwing entry is only logged; the loop goes on and runs the next clicks.
                Bote.Invoke(new Action(delegate { ((ToolStripMenuItem)p[4]).PerformClick(); }));
                Bote.Invoke(new Action(delegate { ((ToolStripMenuItem)p[2]).PerformClick(); ((ToolStripMenuItem)p[5]).PerformClick(); }));
                Assert.Equal(1, erster);
                Assert.Equal(1, dritter);
                Assert.Contains("Tray: " + fehler, File.ReadAllText(Log.Datei));
            }
            finally { Schliessen(); }
        }

        [Fact]
        public void TooltipZeigtZustandGekuerzt()
        {
            string zustand = "wartet";
            Starten(delegate { return zustand; });
            try
            {
                Assert.Equal("Test · wartet", Symbol().Text);
                // The 2-second tick refreshes it; longer texts are cut at 63 characters.
                zustand = new string('x', 100);
                string erwartet = ("Test · " + zustand).Substring(0, 63);
                DateTime bis = DateTime.Now.AddSeconds(6);
                while (Symbol().Text != erwartet && DateTime.Now < bis) Thread.Sleep(50);
                Assert.Equal(erwartet, Symbol().Text);
            }
            finally { Schliessen(); }
        }
    }
}
