/*
 * Provides the privileged side of the program's setup. It runs a program through a UAC prompt and
 * waits for its exit code. It moves per-user settings and resume tokens into machine-wide state
 * through a temporary handoff file that WriteHandoff creates and ApplyHandoff consumes and
 * deletes. It also rebuilds an access-restricted directory for those tokens. The Sh class adds
 * hidden process runs, Windows service queries and shortcut creation, and every one of these
 * helpers reports failure through its return value or the log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;

namespace CalroZo
{
    public static class Elevation
    {
        // Devir jetonlarının tutulduğu, yalnızca SYSTEM ve Yöneticiler'in erişebildiği dizin.
        public static string SecureDir { get { return Path.Combine(Paths.MachineDir, "guvenli"); } }
        public static string TokenFile { get { return Path.Combine(SecureDir, "devir_jeton.txt"); } }

        // Yönetici olarak (UAC) çalıştırır ve bitmesini bekler.
        // Dönüş: çıkış kodu; -1 = kullanıcı İptal etti; -2 = başlatılamadı.
        public static int RunElevated(string exe, string args, int waitMs = 120000)
        {
            // UseShellExecute must be true for the "runas" verb to raise the UAC prompt, which is
            // why this cannot reuse Sh.Run. Timeouts are reported as -2 too, so -2 covers both a
            // process that failed to start and one that did not finish within waitMs.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -2;
                    if (!p.WaitForExit(waitMs)) return -2; // süresi doldu
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                if (wex.NativeErrorCode == 1223) return -1; // ERROR_CANCELLED
                Log.E("Betik çalıştırmadı", wex);
                return -2;
            }
            catch (Exception ex) { Log.E("Betik çalıştırmadı", ex); return -2; }
        }

        // Kullanıcı ayarlarını ve canlı/geri devam jetonlarını geçici bir devir dosyasına yazar; dosyanın yolunu döndürür.
        public static string WriteHandoff(Settings user, IEnumerable<HostSession> live)
        {
            // Six random bytes in hex keep the temp name unique per call. Each line is prefixed "k
            // " for a setting or "j " for a token, which is the format ApplyHandoff parses.
            string path = Path.Combine(Path.GetTempPath(), "pd_devir_" + Crypto.Hex(Crypto.Rand(6)) + ".txt");
            List<string> lines = new List<string>();
            // Only this fixed set of keys is copied, and null values are skipped. Invariant
            // culture makes booleans serialize as "True" or "False", which matches the comparison
            // in ApplyHandoff.
            foreach (string k in new string[] { "device_key", "device_name", "ua_salt", "ua_key", "ua_iter", "firm", "allow_control", "ask_each" })
            {
                object v;
                if (user.C.D.TryGetValue(k, out v) && v != null)
                    lines.Add("k " + k + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            if (live != null)
            {
                // Live session tokens are written as token|viewer|control flag (1 or 0). Sessions
                // without a resume token are skipped.
                foreach (HostSession s in live)
                    if (s.ResumeToken != null)
                        lines.Add("j " + s.ResumeToken + "|" + s.ViewerId + "|" + (s.Control ? 1 : 0));
            }
            foreach (string t in Resume.Export())
                lines.Add("j " + t);
            File.WriteAllLines(path, lines.ToArray());
            return path;
        }

        // Devir dosyasını makine ayarlarına uygular, jetonları güvenli dizine yazar ve dosyayı siler.
        public static void ApplyHandoff(string path, Settings machine)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                List<string> tokens = new List<string>();
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.StartsWith("k "))
                    {
                        // The "k " prefix occupies indexes 0 and 1, so '=' at index 2 or earlier
                        // means an empty key and the line is skipped. For example, "k firm=X"
                        // gives eq=6 and key "firm".
                        int eq = line.IndexOf('=');
                        if (eq < 3) continue;
                        string key = line.Substring(2, eq - 2);
                        string val = line.Substring(eq + 1);
                        // A non-numeric ua_iter makes long.Parse throw, and the outer catch then
                        // abandons the remaining lines and the save. The file is still deleted
                        // below.
                        if (key == "ua_iter") machine.C.Set(key, long.Parse(val));
                        else if (key == "allow_control" || key == "ask_each") machine.C.Set(key, val == "True" || val == "true");
                        else if (key == "device_key") { if (val.Length == 64) machine.C.Set(key, val); }
                        else machine.C.Set(key, val);
                    }
                    else if (line.StartsWith("j "))
                    {
                        tokens.Add(line.Substring(2));
                    }
                }
                // The settings are saved before the token directory is rebuilt, so a failure while
                // writing tokens leaves the settings applied. PrepareSecureDir wipes any previous
                // token file, so the new list replaces the old one rather than adding to it.
                machine.C.Set("migrated", true);
                machine.C.Save();
                PrepareSecureDir();
                File.WriteAllLines(TokenFile, tokens.ToArray());
                Log.W("devir uygulandı (" + tokens.Count + " jeton)");
            }
            catch (Exception ex) { Log.E("", ex); }
            // This sits in its own try, after the main block, so the handoff file is removed
            // whether or not applying it succeeded.
            try { File.Delete(path); } catch { }
        }

        // Güvenli dizini yeniden oluşturur; erişimi SYSTEM ve Yöneticiler ile sınırlar.
        public static void PrepareSecureDir()
        {
            // Deleting and recreating the directory, rather than adjusting it in place, ensures
            // nothing placed there earlier survives with other permissions.
            try { if (Directory.Exists(SecureDir)) Directory.Delete(SecureDir, true); } catch { }
            Directory.CreateDirectory(SecureDir);
            // In the icacls call, /inheritance:r drops inherited entries and /grant:r replaces
            // grants with full control, inherited by files and subfolders, for the well-known SIDs
            // of LocalSystem and Administrators. Exit codes from icacls are not checked.
            Sh.Run("icacls", "\"" + SecureDir + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /Q");
            Sh.Run("icacls", "\"" + SecureDir + "\" /setowner *S-1-5-32-544 /T /C /Q");
        }
    }

    // ---- Gizli komut çağrısı (çıktı bekler) ve servis yardımcıları --------------------
    public static class Sh
    {
        /// <summary>
        /// Runs without a shell and without a window, and waits up to waitMs. A null process, a
        /// timeout or an exception all return -1, so -1 cannot be told apart from a program that
        /// itself exits with -1.
        /// </summary>
        public static int Run(string file, string args, int waitMs = 15000)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (p == null) return -1;
                    if (!p.WaitForExit(waitMs)) return -1;
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { Log.E("Run " + file, ex); return -1; }
        }
        public const string SERVICE_SDDL = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";
        public static bool ServiceRunning(string name)
        {
            // StartPending also counts as running. Any exception, including for a service that
            // does not exist, yields false.
            try { using (ServiceController c = new ServiceController(name)) { var s = c.Status; return s == ServiceControllerStatus.Running || s == ServiceControllerStatus.StartPending; } }
            catch { return false; }
        }
        public static bool ServiceInstalled(string name)
        {
            // Reading Status throws for a service name that does not exist, so reaching the return
            // means the service is registered.
            try { using (ServiceController c = new ServiceController(name)) { var _ = c.Status; return true; } }
            catch { return false; }
        }
        public static bool TryStartService(string name, int waitMs = 8000)
        {
            try
            {
                using (ServiceController c = new ServiceController(name))
                {
                    if (c.Status == ServiceControllerStatus.Running) return true;
                    c.Start();
                    // WaitForStatus throws on timeout, so a service that does not reach Running
                    // within waitMs lands in the catch and returns false.
                    c.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(waitMs));
                    return true;
                }
            }
            catch (Exception ex) { Log.E("WinService start", ex); return false; }
        }

        public static void Shortcut(string lnk, string target, string args, string desc)
        {
            try
            {
                // Uses late-bound COM through the WScript.Shell ProgID, so no interop assembly is
                // referenced. If the ProgID is not registered, the method returns silently.
                Type w = Type.GetTypeFromProgID("WScript.Shell");
                if (w == null) return;
                object sh = Activator.CreateInstance(w);
                object sc = w.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type t = sc.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { args ?? "" });
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { desc ?? "" });
                // ",0" selects the first icon embedded in the target executable.
                t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception ex) { Log.E("", ex); }
        }
    }
}
