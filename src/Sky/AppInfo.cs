namespace Sky
{
    // Name, Version und Akzentfarbe (HTML, z. B. "#2BB673") eines Programms - fuer den Tray.
    public class AppInfo
    {
        public string Name;
        public string Version;
        public string Akzent;
    }
}
