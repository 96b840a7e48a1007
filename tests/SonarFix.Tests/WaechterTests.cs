using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sky;
using Xunit;

namespace SonarFix.Tests
{
    // The program, started once for the test run as its start command does: Main on the UI thread,
    // the Core Audio stand-in (LD_LIBRARY_PATH at stubs/) playing this run's scene file. Sonar is
    // there at start, with sessions of a Discord, a "vesktop", an already muted DiscordPTB and a
    // Spotify; the same Discord also plays on "Speakers".
    public class Programm : IDisposable
    {
        public readonly string Szene = Path.Combine(Path.GetTempPath(), "sonarfix-" + Guid.NewGuid().ToString("N") + ".txt");
        public readonly int LogAnfang = Szenen.LogAb(Log.Datei, 0).Length;
        public readonly List<Process> Prozesse = new List<Process>();
        readonly ManualResetEvent Ende;

        public Programm()
        {
            foreach (string name in new[] { "Discord", "vesktop", "DiscordPTB", "Spotify" })
                Prozesse.Add(Szenen.Prozess(name));
            File.WriteAllText(Szene, string.Format("Speakers\n  {0}\nSonar - Microphone\n  {3}\n  {2} muted\n  {1}\n  {0}\n",
                Prozesse.Select(p => (object)p.Id).ToArray()));
            Environment.SetEnvironmentVariable("COREAUDIO_SCENE", Szene);
            Ende = Oberflaeche.Starten(delegate { typeof(Waechter).Assembly.EntryPoint.Invoke(null, null); });
            // The stand-in writes its own state back when the program mutes: the tests change the
            // scene only once the first scan is done.
            Szenen.Warten(() => Szenen.LogAb(Log.Datei, LogAnfang).Contains("Sonar gefunden."), "Sonar nicht gefunden");
        }

        // Quit as the tray's "Beenden" does: Main returns once the watcher has let everything go.
        public void Dispose()
        {
            Waechter.Beenden();
            bool zu = Ende.WaitOne(10000);
            foreach (Process p in Prozesse) p.Kill();
            File.Delete(Szene);
            Assert.True(zu, "Main kehrt nach Beenden nicht zurueck");
        }
    }

    // Scene files as the stand-in reads them: a block per endpoint, an indented line per session.
    static class Szenen
    {
        static readonly string Ordner = Path.Combine(Path.GetTempPath(), "sonarfix-prozesse");

        // A copy of sleep under the given name: Mono's ProcessName is the executable's file name.
        public static Process Prozess(string name)
        {
            string datei = Path.Combine(Path.Combine(Ordner, name), name);
            if (!File.Exists(datei))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(datei));
                File.Copy("/bin/sleep", datei);
            }
            return Process.Start(new ProcessStartInfo(datei, "600") { UseShellExecute = false });
        }

        static List<KeyValuePair<string, List<string>>> Lesen(string szene)
        {
            var bloecke = new List<KeyValuePair<string, List<string>>>();
            foreach (string z in File.ReadAllLines(szene))
                if (z.Trim() == "") continue;
                else if (z[0] != ' ') bloecke.Add(new KeyValuePair<string, List<string>>(z, new List<string>()));
                else bloecke[bloecke.Count - 1].Value.Add(z.Trim());
            return bloecke;
        }

        // Sets the sessions of an endpoint (null removes it) and swaps the file in whole.
        public static void Block(string szene, string geraet, params string[] sitzungen)
        {
            var bloecke = Lesen(szene);
            int i = bloecke.FindIndex(b => b.Key == geraet);
            if (i >= 0) bloecke.RemoveAt(i); else i = bloecke.Count;
            if (sitzungen != null) bloecke.Insert(i, new KeyValuePair<string, List<string>>(geraet, sitzungen.ToList()));
            Schreiben(szene, string.Concat(bloecke.Select(b =>
                b.Key + "\n" + string.Concat(b.Value.Select(s => "  " + s + "\n")))));
        }

        // Written beside it and renamed over it: the stand-in never reads half a scene.
        public static void Schreiben(string szene, string text)
        {
            File.WriteAllText(szene + ".test", text);
            File.Replace(szene + ".test", szene, null);
        }

        // null while the session is not in the file.
        public static bool? Stumm(string szene, string geraet, Process p)
        {
            foreach (var b in Lesen(szene))
                if (b.Key == geraet)
                    foreach (string s in b.Value)
                        if (s.Split(' ')[0] == p.Id.ToString()) return s.EndsWith(" muted");
            return null;
        }

        public static string LogAb(string datei, int anfang)
        {
            if (!File.Exists(datei)) return "";
            // Shared for writing: Mono would refuse the program's own appends meanwhile.
            using (StreamReader r = new StreamReader(new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = r.ReadToEnd();
                return text.Substring(Math.Min(anfang, text.Length));
            }
        }

        public static int Anzahl(string text, string teil)
        {
            return text.Split(new[] { teil }, StringSplitOptions.None).Length - 1;
        }

        public static void Warten(Func<bool> bedingung, string was)
        {
            DateTime bis = DateTime.Now.AddSeconds(10);
            while (!bedingung() && DateTime.Now < bis) Thread.Sleep(50);
            Assert.True(bedingung(), was);
        }
    }

    public class WaechterTests : IClassFixture<Programm>, IDisposable
    {
        readonly Programm P;
        readonly int LogAnfang = Szenen.LogAb(Log.Datei, 0).Length;
        readonly List<Process> Eigene = new List<Process>();

        public WaechterTests(Programm p) { P = p; }

        public void Dispose() { foreach (Process p in Eigene) p.Kill(); }

        Process Prozess(string name)
        {
            Process p = Szenen.Prozess(name);
            Eigene.Add(p);
            return p;
        }

        static string Gemeldet(Process p)
        {
            return "Discord (PID " + p.Id + ") auf \"Sonar - Microphone\" stummgeschaltet.";
        }

        void Stumm(string geraet, Process p)
        {
            Szenen.Warten(() => Szenen.Stumm(P.Szene, geraet, p) == true, p.ProcessName + " auf " + geraet + " nicht stumm");
        }

        // Only what is queued before the check has run when it returns.
        static void AuftraegeAbwarten()
        {
            ManualResetEvent da = new ManualResetEvent(false);
            Waechter.Auftrag(delegate { da.Set(); });
            Assert.True(da.WaitOne(10000));
        }

        [Fact]
        public void SonarBeimStartDiscordSitzungenStumm()
        {
            Process discord = P.Prozesse[0], vesktop = P.Prozesse[1], ptb = P.Prozesse[2], spotify = P.Prozesse[3];
            Assert.True(Szenen.Stumm(P.Szene, "Sonar - Microphone", vesktop));
            Assert.True(Szenen.Stumm(P.Szene, "Sonar - Microphone", discord));
            Assert.True(Waechter.SonarGefunden);
            Assert.True(Waechter.Stummgeschaltet >= 2);
            Assert.NotEqual("", Waechter.LetzteStummschaltung);
            Assert.False(Szenen.Stumm(P.Szene, "Sonar - Microphone", spotify));
            Assert.False(Szenen.Stumm(P.Szene, "Speakers", discord));
            string log = Szenen.LogAb(Log.Datei, P.LogAnfang);
            Assert.Equal(1, Szenen.Anzahl(log, Gemeldet(discord)));
            Assert.Equal(1, Szenen.Anzahl(log, Gemeldet(vesktop)));
            Assert.DoesNotContain("(PID " + ptb.Id + ")", log);
            Assert.DoesNotContain("(PID " + spotify.Id + ")", log);
        }

        [Fact]
        public void SpaetereSitzungWirdStumm()
        {
            Process canary = Prozess("DiscordCanary"), development = Prozess("DiscordDevelopment");
            Szenen.Block(P.Szene, "Sonar - Microphone 2", canary.Id.ToString());
            Stumm("Sonar - Microphone 2", canary);
            Szenen.Block(P.Szene, "Sonar - Microphone 2", canary.Id + " muted", development.Id.ToString());
            Stumm("Sonar - Microphone 2", development);
        }

        [Fact]
        public void EntstummteSitzungWirdWiederStumm()
        {
            Process discord = Prozess("Discord");
            // The log line comes after the count, and the scene file before both.
            Func<int> gemeldet = () => Szenen.Anzahl(Szenen.LogAb(Log.Datei, LogAnfang), Gemeldet(discord));
            Szenen.Block(P.Szene, "Sonar - Microphone 3", discord.Id.ToString());
            Szenen.Warten(() => gemeldet() == 1, "nicht stummgeschaltet");
            int vorher = Waechter.Stummgeschaltet;
            Szenen.Block(P.Szene, "Sonar - Microphone 3", discord.Id.ToString());
            Szenen.Warten(() => gemeldet() == 2, "nicht wieder stummgeschaltet");
            Assert.True(Szenen.Stumm(P.Szene, "Sonar - Microphone 3", discord));
            Assert.Equal(vorher + 1, Waechter.Stummgeschaltet);
        }

        [Fact]
        public void AbgelaufeneSitzungenWerdenFreigegeben()
        {
            Process a = Prozess("Discord"), b = Prozess("Discord"), c = Prozess("Discord");
            Szenen.Block(P.Szene, "Sonar - Microphone 5", a.Id.ToString());
            Stumm("Sonar - Microphone 5", a);
            // a expires in the stand-in's pass that creates b, so its drop is queued before b's mute.
            Szenen.Block(P.Szene, "Sonar - Microphone 5", b.Id.ToString());
            Stumm("Sonar - Microphone 5", b);
            // Was a still tracked, its id would only re-mute the old, expired session.
            Szenen.Block(P.Szene, "Sonar - Microphone 5", b.Id + " muted", a.Id.ToString());
            Stumm("Sonar - Microphone 5", a);

            // The endpoint goes, with its sessions; the rescan mutes c on a new one.
            Szenen.Block(P.Szene, "Sonar - Microphone 5", null);
            Szenen.Block(P.Szene, "Sonar - Microphone 6", c.Id.ToString());
            Stumm("Sonar - Microphone 6", c);
            AuftraegeAbwarten();
            Assert.DoesNotContain("FEHLER", Szenen.LogAb(Log.Datei, LogAnfang));
        }

        // A program of its own, with its own scene and log, for the start without Sonar.
        [Fact]
        public void OhneSonarWartenDannEinNeuScan()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "sonarfix-" + Guid.NewGuid().ToString("N"));
            string szene = Path.Combine(ordner, "szene.txt"), log = Path.Combine(ordner, "SonarFix/SonarFix.log");
            Directory.CreateDirectory(ordner);
            File.WriteAllText(szene, "Speakers\n");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Waechter).Assembly.Location + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["COREAUDIO_SCENE"] = szene;
            start.EnvironmentVariables["XDG_DATA_HOME"] = ordner;
            Process programm = Process.Start(start), discord = Prozess("Discord");
            Func<int> warten = () => Szenen.Anzahl(Szenen.LogAb(log, 0), "Geraet \"Sonar - Microphone\" nicht gefunden - warte auf Sonar.");
            try
            {
                Szenen.Warten(() => warten() == 1, "kein Warten auf Sonar");
                // Two endpoints at once: a burst of notifications brings one rescan.
                Szenen.Schreiben(szene, "Speakers\nHeadset\nHDMI\n");
                Szenen.Warten(() => warten() == 2, "kein Neu-Scan");
                // A second rescan would log 1.5 s after the first.
                Thread.Sleep(2500);
                Assert.Equal(2, warten());
                Szenen.Block(szene, "Sonar - Microphone", discord.Id.ToString());
                Szenen.Warten(() => Szenen.Stumm(szene, "Sonar - Microphone", discord) == true, "Discord nicht stumm");
                Szenen.Warten(() => Szenen.LogAb(log, 0).Contains("Sonar gefunden."), "Sonar nicht gefunden");
            }
            finally
            {
                programm.Kill();
                Directory.Delete(ordner, true);
            }
        }
    }
}
