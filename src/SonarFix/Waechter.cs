/*
 * Keeps Discord and Vesktop audio sessions muted on every active playback endpoint whose name
 * contains "Sonar - Microphone". Audio COM callbacks (GeraeteMelder for endpoints, Geraet for new
 * sessions, Sitzung for a tracked session) never do the work themselves. Instead they queue
 * delegates into Auftraege. Those delegates run one by one in the loop of Ausfuehren, which reads
 * and changes Geraete and Sitzungen. If the queue stays idle for 60 seconds, Pruefen runs as a
 * periodic check. Beenden queues the stop request, after which everything is released. The tray
 * reads SonarGefunden, Stummgeschaltet and LetzteStummschaltung and is notified through Geaendert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Sky;

namespace SonarFix
{
    //	---- Geräte und Sitzungen --------------------------------------------------------------------

    // Meldet sich, sobald ein Audiogerät auftaucht oder seinen Zustand ändert - kommt Sonar also
    // später hoch, wird sofort neu durchsucht statt 60 Sekunden zu warten.
    class GeraeteMelder : IMMNotificationClient
    {
        /// <summary>
        /// Adding, removing or changing the state of any endpoint asks for a delayed rescan.
        /// Default-device and property changes are ignored. Each handler returns 0 for success.
        /// </summary>
        public int OnDeviceStateChanged(string id, int state) { Waechter.NeuScanAnfordern(); return 0; }
        public int OnDeviceAdded(string id)                   { Waechter.NeuScanAnfordern(); return 0; }
        public int OnDeviceRemoved(string id)                 { Waechter.NeuScanAnfordern(); return 0; }
        public int OnDefaultDeviceChanged(int flow, int role, string id) { return 0; }
        public int OnPropertyValueChanged(string id, PropKey key)        { return 0; }
    }

    /// <summary>
    /// Represents one matching endpoint and is registered as the new-session listener on its own
    /// session manager.
    /// </summary>
    class Geraet : IAudioSessionNotification
    {
        public string Name;
        public IAudioSessionManager2 Manager;

        // Rückruf nicht im COM-Rückruf selbst bearbeiten, sondern in die Auftragsschlange legen.
        public int OnSessionCreated(IAudioSessionControl session)
        {
            // The session wrapper travels into the queued call. Behandeln either keeps it in a
            // Sitzung or releases it.
            Waechter.Auftrag(delegate { Waechter.Behandeln(session); });
            return 0;
        }
    }

    /// <summary>
    /// Tracks one Discord session. Weg marks it as removed, so calls still waiting in the queue for
    /// it do nothing.
    /// </summary>
    class Sitzung : IAudioSessionEvents
    {
        public string Id;
        public int Pid;
        public IAudioSessionControl Control;
        public bool Weg;

        public int OnDisplayNameChanged(string name, ref Guid ctx) { return 0; }
        public int OnIconPathChanged(string path, ref Guid ctx)    { return 0; }
        public int OnChannelVolumeChanged(int count, IntPtr volumes, int changed, ref Guid ctx) { return 0; }
        public int OnGroupingParamChanged(ref Guid group, ref Guid ctx)                         { return 0; }

        public int OnSimpleVolumeChanged(float volume, bool mute, ref Guid ctx)
        {
            // Any report of the session being unmuted queues a re-mute. Volume changes that leave
            // it muted, including the confirmation of this program's own SetMute, queue nothing.
            if (!mute) Waechter.Auftrag(delegate { Waechter.StummHalten(this); });
            return 0;
        }

        public int OnStateChanged(int state)
        {
            // Only the Expired state removes the session. Other state changes are ignored.
            if (state == (int)AudioSessionState.Expired)
                Waechter.Auftrag(delegate { Waechter.Entfernen(this); });
            return 0;
        }

        public int OnSessionDisconnected(int reason)
        {
            Waechter.Auftrag(delegate { Waechter.Entfernen(this); });
            return 0;
        }
    }

    static class Waechter
    {
        const string GeraetName = "Sonar - Microphone";
        const int SicherheitsPruefungMs = 60000;
        static Guid EigenerKontext = Guid.NewGuid(); // EventContext für eigene SetMute-Aufrufe
        // Discord-Varianten und Vesktop.
        static readonly string[] Prozesse = new string[]
            { "Discord", "DiscordPTB", "DiscordCanary", "DiscordDevelopment", "Vesktop" };

        /// <summary>
        /// Unbounded and thread-safe. The COM callbacks and Beenden add to it, and only the
        /// Ausfuehren loop takes from it.
        /// </summary>
        static readonly BlockingCollection<Action> Auftraege = new BlockingCollection<Action>();
        static readonly List<Geraet> Geraete = new List<Geraet>();
        static readonly Dictionary<string, Sitzung> Sitzungen = new Dictionary<string, Sitzung>();
        static IMMDeviceEnumerator Enumerator;
        static GeraeteMelder Melder;
        static volatile bool Aktiv = true;
        // Geraete-Rueckrufe kommen oft in Serie - es soll immer nur ein Neu-Scan in den Auftraegen liegen.
        static int ScanAngefordert;
        /// <summary>
        /// The last error message that was logged, used to keep identical consecutive errors out of
        /// the log.
        /// </summary>
        static string LetzterFehler;

        // Für den Tray
        public static volatile bool SonarGefunden;
        /// <summary>
        /// Counts successful mutes since start. It is changed with Interlocked.
        /// </summary>
        public static int Stummgeschaltet;
        public static Action Geaendert;

        // Läuft, bis der Tray das Ende anfordert.
        public static void Ausfuehren()
        {
            try
            {
                // If creating the enumerator or registering the callback fails, the error is
                // logged and the method returns without entering the loop.
                Enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                Melder = new GeraeteMelder();
                Marshal.ThrowExceptionForHR(Enumerator.RegisterEndpointNotificationCallback(Melder));
            }
            catch (Exception ex)
            {
                Log.Schreiben("FEHLER beim Start: " + ex.Message);
                return;
            }

            Sicher(NeuScannen);
            while (Aktiv)
            {
                Action a;
                // Waits up to 60000 ms for a job. On a timeout Pruefen runs instead, so a missed
                // callback is made up for at least once a minute.
                if (Auftraege.TryTake(out a, SicherheitsPruefungMs))
                    Sicher(a);
                else
                    Sicher(Pruefen);
            }
            // After the loop, sessions and managers are released before the endpoint callback is
            // unregistered.
            Sicher(AllesFreigeben);
            try { Enumerator.UnregisterEndpointNotificationCallback(Melder); } catch { }
        }

        // Vom Tray gerufen.
        public static void Beenden()
        {
            // The stop goes through the queue, so jobs queued before it still run. The loop ends
            // after this job, and anything queued later is never run.
            Auftrag(delegate { Aktiv = false; });
        }

        // Wird von den Rückrufen der COM-Listener gerufen - hält sie selbst frei.
        public static void Auftrag(Action a)
        {
            Auftraege.Add(a);
        }

        // Fordert einen neuen Scan an, mit 1,5 Sekunden Verzögerung - die Rückrufe kommen gehäuft.
        public static void NeuScanAnfordern()
        {
            // Exchange returns the old value, and 1 means a scan is already queued. For three
            // endpoint callbacks in a row, only the first queues a scan and the other two return
            // here.
            if (Interlocked.Exchange(ref ScanAngefordert, 1) == 1) return; // liegt schon einer in den Auftraegen
            Auftrag(delegate
            {
                // The sleep blocks the worker thread, so other jobs wait too. Callbacks during the
                // sleep are dropped because the flag is still 1. The flag is cleared before the
                // scan, so a change during the scan queues another one.
                Thread.Sleep(1500);
                Interlocked.Exchange(ref ScanAngefordert, 0);
                NeuScannen();
            });
        }

        static void Sicher(Action a)
        {
            // A success clears the remembered message, so the same error is logged again after it.
            // If Pruefen fails with the same message every minute, it is logged only once.
            try { a(); LetzterFehler = null; }
            catch (Exception ex)
            {
                if (ex.Message != LetzterFehler) Log.Schreiben("FEHLER: " + ex.Message);
                LetzterFehler = ex.Message;
            }
        }

        static void Melden()
        {
            // Copied to a local first so the handler cannot turn null between the check and the
            // call. Exceptions thrown by the tray's handler are ignored.
            Action a = Geaendert;
            if (a != null)
                try { a(); } catch { }
        }

        static void AllesFreigeben()
        {
            // Iterates over a copy because Entfernen removes entries from Sitzungen.
            foreach (Sitzung s in new List<Sitzung>(Sitzungen.Values)) Entfernen(s);
            foreach (Geraet g in Geraete)
            {
                g.Manager.UnregisterSessionNotification(g);
                Marshal.ReleaseComObject(g.Manager);
            }
            Geraete.Clear();
        }

        static void NeuScannen()
        {
            // Every scan is a full rebuild: all tracked sessions and managers are dropped first,
            // then the endpoints are enumerated again.
            AllesFreigeben();
            IMMDeviceCollection c;
            Marshal.ThrowExceptionForHR(Enumerator.EnumAudioEndpoints(
                (int)EDataFlow.Render, (int)DeviceState.Active, out c));
            try
            {
                int n; c.GetCount(out n);
                for (int i = 0; i < n; i++)
                {
                    IMMDevice geraet;
                    if (c.Item(i, out geraet) != 0) continue;
                    try
                    {
                        string name = GeraeteName(geraet);
                        // The name match is a case-insensitive substring test. An endpoint whose
                        // name cannot be read is skipped.
                        if (name == null || name.IndexOf(GeraetName, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        Guid iid = typeof(IAudioSessionManager2).GUID;
                        object obj;
                        // If activating the session manager fails, the endpoint is skipped.
                        if (geraet.Activate(ref iid, (int)CLSCTX.ALL, IntPtr.Zero, out obj) != 0) continue;
                        var g = new Geraet { Name = name, Manager = (IAudioSessionManager2)obj };

                        // Erst vorhandene Sitzungen erfassen, DANN registrieren - sonst fehlt alles,
                        // was Discord beim Start bereits geöffnet hat. Ein Fehler dabei wird nur
                        // protokolliert, der Scan laeuft weiter.
                        Sicher(delegate { SitzungenDurchgehen(g); });
                        // If registration fails, the manager is released and the endpoint is not
                        // kept in Geraete.
                        if (g.Manager.RegisterSessionNotification(g) != 0)
                        {
                            Marshal.ReleaseComObject(g.Manager);
                            continue;
                        }
                        Geraete.Add(g);
                        // The second pass catches sessions created between the first pass and the
                        // registration. Sessions that are already known only take the re-mute path
                        // in Behandeln.
                        Sicher(delegate { SitzungenDurchgehen(g); });
                    }
                    finally { Marshal.ReleaseComObject(geraet); }
                }
            }
            finally { Marshal.ReleaseComObject(c); }

            // "Sonar gefunden." is logged only on the change from not found to found. The
            // not-found line is logged on every scan that finds nothing.
            bool vorher = SonarGefunden;
            SonarGefunden = Geraete.Count > 0;
            if (SonarGefunden && !vorher)
                Log.Schreiben("Sonar gefunden.");
            if (!SonarGefunden)
                Log.Schreiben("Geraet \"" + GeraetName + "\" nicht gefunden - warte auf Sonar.");
            Melden();
        }

        static void Pruefen()
        {
            // With no endpoint kept, a silent check runs while Sonar has never been found. If
            // Sonar was found earlier, a full, logged scan runs.
            if (Geraete.Count == 0)
            {
                // Sonar noch nicht da - das Geraet still abwarten, bis es auftaucht, ganz ohne Log-
                // Eintraege. Erst wenn es gefunden ist, laeuft der normale Scan.
                if (!SonarGefunden) { NeuScannenStill(); return; }
                NeuScannen();
                return;
            }
            // Walking the sessions again re-mutes known ones and picks up any new session whose
            // callback was missed.
            foreach (Geraet g in Geraete) SitzungenDurchgehen(g);
        }      

        // Sonar nicht da: ohne Log-Eintraege warten.
        static void NeuScannenStill()
        {
            IMMDeviceCollection c;
            // If enumeration fails, this returns quietly, with no exception and no log entry.
            if (Enumerator.EnumAudioEndpoints((int)EDataFlow.Render, (int)DeviceState.Active, out c) != 0)
                return;
            bool da = false;
            try
            {
                int n; c.GetCount(out n);
                // The loop stops at the first matching endpoint.
                for (int i = 0; i < n && !da; i++)
                {
                    IMMDevice geraet;
                    if (c.Item(i, out geraet) != 0) continue;
                    try
                    {
                        string name = GeraeteName(geraet);
                        da = name != null && name.IndexOf(GeraetName, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    finally { Marshal.ReleaseComObject(geraet); }
                }
            }
            finally { Marshal.ReleaseComObject(c); }
            if (da) NeuScannen();
        }

        static void SitzungenDurchgehen(Geraet g)
        {
            IAudioSessionEnumerator e;
            Marshal.ThrowExceptionForHR(g.Manager.GetSessionEnumerator(out e));
            try
            {
                int n; e.GetCount(out n);
                for (int i = 0; i < n; i++)
                {
                    IAudioSessionControl c;
                    // Each wrapper obtained here is passed on to Behandeln, which releases it or
                    // keeps it.
                    if (e.GetSession(i, out c) == 0 && c != null)
                        Behandeln(c);
                }
            }
            finally { Marshal.ReleaseComObject(e); }
        }

        // Neue oder bereits vorhandene Sitzung: Discord stummschalten, alles andere in Ruhe lassen.
        public static void Behandeln(IAudioSessionControl control)
        {
            bool behalten = false;
            try
            {
                var ac2 = (IAudioSessionControl2)control;
                int pid;
                // Sessions without a process id, or whose id cannot be read, are left alone.
                if (ac2.GetProcessId(out pid) != 0 || pid == 0) return;

                string id;
                if (ac2.GetSessionInstanceIdentifier(out id) != 0 || id == null) return;
                Sitzung schon;
                // For a session that is already tracked, its existing Sitzung is muted again. The
                // new wrapper is released in finally because behalten is still false.
                if (Sitzungen.TryGetValue(id, out schon)) { StummHalten(schon); return; }
                // Sessions from any other process are left untouched and their wrapper is
                // released.
                if (!IstDiscord(pid)) return;

                int zustand;
                if (control.GetState(out zustand) != 0) return;
                if (zustand == (int)AudioSessionState.Expired) return;

                var s = new Sitzung { Id = id, Pid = pid, Control = control };
                    // If the event registration fails, the session is not tracked and its wrapper
                    // is released.
                    if (control.RegisterAudioSessionNotification(s) != 0) return;

                Sitzungen[id] = s;
                behalten = true;
                StummHalten(s);
            }
            finally
            {
                if (!behalten) Marshal.ReleaseComObject(control); // nach Registrierung gehoert der Wrapper der Sitzung
            }
        }

        static bool IstDiscord(int pid)
        {
            try
            {
                // Compares the process name, which has no ".exe", for full equality with each
                // listed name, ignoring case. "discordptb" matches, but other names that merely
                // contain "Discord" do not.
                using (Process p = Process.GetProcessById(pid))
                    foreach (string name in Prozesse)
                        if (p.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }                                                // Prozess schon beendet -> kein Treffer
            return false;
        }

        // Sitzung stummschalten, falls sie es nicht schon ist.
        public static void StummHalten(Sitzung s)
        {
            // A removed session's wrapper has already been released, so it must not be touched.
            if (s.Weg) return;
            var vol = (ISimpleAudioVolume)s.Control;
            bool mute;
            // If the session is already muted or its state cannot be read, nothing is counted or
            // logged.
            if (vol.GetMute(out mute) != 0 || mute) return;
            // A failing SetMute throws. The exception is caught by the Sicher that runs the
            // current job.
            Marshal.ThrowExceptionForHR(vol.SetMute(true, ref EigenerKontext));
            Interlocked.Increment(ref Stummgeschaltet);
            // Records the local time as day.month and hours:minutes for the tray.
            LetzteStummschaltung = DateTime.Now.ToString("dd.MM. HH:mm");
            Log.Schreiben("Discord (PID " + s.Pid + ") auf \"" + GeraetName + "\" stummgeschaltet.");
            Melden();
        }

        public static void Entfernen(Sitzung s)
        {
            if (s.Weg) return;
            s.Weg = true;                                        // auch wenn Unregister bereits wirft!
            // Removal is by session id.
            Sitzungen.Remove(s.Id);
            try { s.Control.UnregisterAudioSessionNotification(s); } catch {}
            Marshal.ReleaseComObject(s.Control);
        }

        static string GeraeteName(IMMDevice geraet)
        {
            IPropertyStore store;
            // Opens the property store for reading only.
            if (geraet.OpenPropertyStore(0 /* STGM_READ */, out store) != 0) return null;
            try
            {
                // The string read under this key is what the scans compare against GeraetName.
                var key = new PropKey { fmtid = new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), pid = 14 };
                PropVar v;
                if (store.GetValue(ref key, out v) != 0) return null;
                // Only a wide-string value is returned. Any other value type yields null, so the
                // endpoint is skipped.
                string name = v.vt == 31 /* VT_LPWSTR */ ? Marshal.PtrToStringUni(v.p) : null;
                // Frees the native string after it has been copied into a managed string.
                PropVariantClear(ref v);
                return name;
            }
            finally { Marshal.ReleaseComObject(store); }
        }

        /// <summary>
        /// Stays empty until the first mute.
        /// </summary>
        public static string LetzteStummschaltung = "";

        [DllImport("ole32")]
        static extern int PropVariantClear(ref PropVar pv);
    }
}
