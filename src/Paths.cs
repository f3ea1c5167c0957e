using System;
using System.IO;

namespace CalroZo
{
    /// <summary>Where Quick Support keeps its files: the user's settings and logs, the machine's
    /// (shared with the service), and the installed copy.</summary>
    public static class Paths
    {
        public static string UserDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalroZo", "Hizli"); } }
        public static string MachineDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalroZo", "Hizli"); } }
        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalroZo", "Hizli"); } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "CalroZoHizli.exe"); } }

        /// <summary>The user's Downloads folder, made if missing.</summary>
        public static string UserDownloadsRoot()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
