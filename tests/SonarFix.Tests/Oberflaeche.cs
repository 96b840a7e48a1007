using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SonarFix.Tests
{
    // Mono's Windows Forms posts the WM_QUIT of ExitThread to the thread that started Windows Forms
    // first. So every message loop of the test run runs on this one STA thread, one after another.
    static class Oberflaeche
    {
        static readonly BlockingCollection<Action> Laeufe = new BlockingCollection<Action>();

        static Oberflaeche()
        {
            Thread t = new Thread(delegate() { foreach (Action a in Laeufe.GetConsumingEnumerable()) a(); });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // Runs a on the UI thread; the event is set when a has returned.
        public static ManualResetEvent Starten(Action a)
        {
            ManualResetEvent fertig = new ManualResetEvent(false);
            Laeufe.Add(delegate { try { a(); } finally { fertig.Set(); } });
            return fertig;
        }
    }
}
