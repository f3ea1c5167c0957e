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
        /// <summary>Program Files; where the system names none (Mono on Linux), the common data folder.</summary>
        public static string InstallDir
        {
            get
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (pf.Length == 0) pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(pf, "CalroZo", "Hizli Destek");
            }
        }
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
