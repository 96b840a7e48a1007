/*
 * Runs a system tray icon as the ApplicationContext whose message loop keeps the program alive,
 * with a dark context menu built from caller-supplied entries. The constructor builds a header
 * showing name and version, then one menu item per entry. The first entry that has an action is
 * drawn bold and also runs on a left double-click. A 2-second timer rebuilds the tooltip from the
 * status callback. Schliessen may be called from any thread: it hops onto the UI thread through
 * the hidden Bote control, then stops the timer, removes the icon and ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sky
{
    // NotifyIcon mit dunklem Kontextmenue in Anwendungsfarben.
    // Statustext als Tooltip, Takt zum Auffrischen, Doppelklick fuehrt den ersten Eintrag aus.
    public class Tray : ApplicationContext
    {
        public Tray(AppInfo a, Func<string> zustand, List<KeyValuePair<string, Action>> eintraege)
        {
            Anwendung = a;
            Zustand = zustand;
            // Control im Hauptthread anlegen - sonst fehlt BeginInvoke das Fenster-Handle.
            Bote.CreateControl();
            ContextMenuStrip menue = new ContextMenuStrip();
            menue.Renderer = new DunklerRenderer(a.Akzent);
            menue.ShowImageMargin = false;
            menue.Font = new Font("Segoe UI", 9.5F);
            menue.Items.Add(new ToolStripLabel(a.Name + "  " + a.Version)
                { ForeColor = Color.FromArgb(139, 151, 143), Padding = new Padding(2, 4, 2, 4) });
            menue.Items.Add(new ToolStripSeparator());

            // Only the first entry with a non-null action becomes bold and the default, because
            // separators skip past this block. For example, entries ("Open", f), ("-", null),
            // ("Quit", g) make Open bold and the double-click action.
            bool fett = true;
            Action standard = null;
            foreach (KeyValuePair<string, Action> kv in eintraege)
            {
                // A null action adds a separator, and its key text is never shown.
                if (kv.Value == null) { menue.Items.Add(new ToolStripSeparator()); continue; }
                Action aktion = kv.Value;
                ToolStripMenuItem punkt = new ToolStripMenuItem(kv.Key)
                    { ForeColor = Color.FromArgb(230, 239, 233), Padding = new Padding(0, 3, 0, 3) };
                // Clicks go through Sicher, so an exception thrown by the action is logged and
                // never escapes the menu's event handler.
                punkt.Click += delegate { Sicher(aktion); };
                if (fett)
                {
                    punkt.Font = new Font(menue.Font, FontStyle.Bold);
                    standard = aktion;
                    fett = false;
                }
                menue.Items.Add(punkt);
            }
            Symbol = new NotifyIcon();
            Symbol.Icon = LadeSymbol();
            Symbol.ContextMenuStrip = menue;
            Symbol.Visible = true;
            // With no actionable entry there is nothing to run, so no double-click handler is
            // attached.
            if (standard != null)
            {
                Symbol.MouseDoubleClick += delegate(object s, MouseEventArgs e)
                {
                    // Only a left double-click runs the default action.
                    if (e.Button == MouseButtons.Left) Sicher(standard);
                };
            }
            Takt = new Timer();
            Takt.Interval = 2000;
            Takt.Tick += delegate { Hinweis(); };
            Takt.Start();
            // Called once now so the tooltip is set before the first tick, 2 seconds later.
            Hinweis();
        }

        private void Hinweis()
        {
            // Without a status callback the tooltip shows "aktiv" after the name.
            string t = Anwendung.Name + " · " + (Zustand != null ? Zustand() : "aktiv");
            // Cut to 63 characters, the tooltip limit NotifyIcon.Text enforces. A 10-character
            // name plus the 3-character separator plus a 70-character status gives 83 characters,
            // so only the first 63 are kept.
            Symbol.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        }

        /// <summary>
        /// Prefixes the message with "Tray: " so menu failures can be told apart in the log.
        /// </summary>
        private static void Sicher(Action a)
        {
            try { a(); }
            catch (Exception ex) { Log.Schreiben("Tray: " + ex.Message); }
        }

        public void Schliessen()
        {
            // On another thread the method queues itself onto the UI thread and returns at once.
            // Any exception from BeginInvoke is ignored.
            if (Bote.InvokeRequired)
            {
                try { Bote.BeginInvoke(new Action(Schliessen)); } catch { }
                return;
            }
            // The timer is stopped first so no tick touches the icon after it is disposed.
            // ExitThread then ends the loop that is running this context.
            Takt.Stop();
            Symbol.Visible = false;
            Symbol.Dispose();
            ExitThread();
        }

        /// <summary>
        /// Loads the embedded resource "SkyIcon" at the system's small-icon size. If the resource
        /// is missing or cannot be read, the generic application icon is used instead.
        /// </summary>
        private static System.Drawing.Icon LadeSymbol()
        {
            try
            {
                System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("SkyIcon");
                if (s != null) using (s) return new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
            }
            catch { }
            return SystemIcons.Application;
        }

        private readonly AppInfo Anwendung;
        private readonly NotifyIcon Symbol;
        private readonly Func<string> Zustand;
        private readonly Timer Takt;
        /// <summary>
        /// Never shown. It is created by this field initializer before the constructor body runs,
        /// so CreateControl there has an instance to work on.
        /// </summary>
        private readonly Control Bote = new Control();

        // Opake Menue-Flaechen auf solider Grundfarbe - fuer das Kontextmenue.
        private class DunklerRenderer : ToolStripProfessionalRenderer
        {
            private readonly Color Akzent;
            public DunklerRenderer(string akzent) : base(new DunkleFarben())
            {
                // The accent is given in HTML colour notation. A string that cannot be parsed
                // throws here, inside the Tray constructor.
                Akzent = ColorTranslator.FromHtml(akzent);
                RoundedEdges = false;
            }
            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                // Insets the highlight by 2 pixels on the left and right.
                Rectangle r = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
                // A highlighted, enabled item gets the accent at alpha 40 as its fill and at alpha
                // 110 as its outline. Every other item is painted with the plain background
                // colour.
                using (SolidBrush b = new SolidBrush(e.Item.Selected && e.Item.Enabled
                    ? Color.FromArgb(40, Akzent) : DunkleFarben.Grund))
                    e.Graphics.FillRectangle(b, r);
                if (e.Item.Selected && e.Item.Enabled)
                    using (Pen p = new Pen(Color.FromArgb(110, Akzent)))
                        e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Only highlighted menu items switch to white text. The grey header label keeps
                // its own colour.
                if (e.Item.Selected && e.Item.Enabled && e.Item is ToolStripMenuItem)
                    e.TextColor = Color.White;
                base.OnRenderItemText(e);
            }
            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                // Draws the separator as a single horizontal line halfway down, inset 6 pixels on
                // each side.
                int y = e.Item.Height / 2;
                using (Pen p = new Pen(Color.FromArgb(42, 46, 49)))
                    e.Graphics.DrawLine(p, 6, y, e.Item.Width - 6, y);
            }
        }

        /// <summary>
        /// Overrides only the drop-down background, image margin, borders and separator colours.
        /// All other colours come from the professional defaults.
        /// </summary>
        private class DunkleFarben : ProfessionalColorTable
        {
            internal static readonly Color Grund = Color.FromArgb(22, 25, 27);
            private static readonly Color Rand = Color.FromArgb(46, 51, 54);
            public override Color ToolStripDropDownBackground { get { return Grund; } }
            public override Color ImageMarginGradientBegin { get { return Grund; } }
            public override Color ImageMarginGradientMiddle { get { return Grund; } }
            public override Color ImageMarginGradientEnd { get { return Grund; } }
            public override Color MenuBorder { get { return Rand; } }
            public override Color MenuItemBorder { get { return Rand; } }
            public override Color SeparatorDark { get { return Rand; } }
            public override Color SeparatorLight { get { return Grund; } }
        }
    }
}
