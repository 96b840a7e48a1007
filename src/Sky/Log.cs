using System;
using System.IO;
using System.Reflection;

namespace Sky
{
    // Protokoll des Programms: %LOCALAPPDATA%\<Programm>\<Programm>.log, eine Zeile je Eintrag.
    public static class Log
    {
        // Sky wird in das Programm hineinkompiliert - die ausfuehrende Assembly ist also das Programm.
        static readonly string Programm = Assembly.GetExecutingAssembly().GetName().Name;
        internal static readonly string Datei = Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Programm), Programm + ".log");
        static readonly object Sperre = new object();

        /// <summary>
        /// Called from several threads and from catch blocks, so writes are serialised and any
        /// failure is swallowed.
        /// </summary>
        public static void Schreiben(string text)
        {
            try
            {
                lock (Sperre)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Datei));
                    File.AppendAllText(Datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
