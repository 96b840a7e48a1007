using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Sky;

namespace SonarFix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Tray tray = new Tray(new AppInfo { Name = "SonarFix", Version = "1.0", Akzent = "#2BB673" }, Zustand,
                new List<KeyValuePair<string, Action>> { new KeyValuePair<string, Action>("Beenden", Waechter.Beenden) });
            // Der Waechter laeuft in einem eigenen Thread, bis "Beenden" ihn anhaelt (oder er nicht
            // starten kann) - erst danach schliesst er den Tray, und Application.Run kehrt zurueck.
            Thread waechter = new Thread(delegate() { Waechter.Ausfuehren(); tray.Schliessen(); });
            waechter.Name = "Waechter";
            waechter.Start();
            Application.Run(tray);
        }

        // Statustext fuer den Tooltip.
        static string Zustand()
        {
            if (!Waechter.SonarGefunden) return "warte auf Sonar";
            string t = Waechter.Stummgeschaltet + "x stummgeschaltet";
            return Waechter.LetzteStummschaltung == "" ? t : t + ", zuletzt " + Waechter.LetzteStummschaltung;
        }
    }
}
