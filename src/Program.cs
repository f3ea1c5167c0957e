/*
 * Chooses a role from command-line switches: service host, elevated install or uninstall, SYSTEM
 * agent, or a per-user portable window. When the service is already installed, a user launch may
 * offer to update an older installed copy. It then starts the service and signals the agent
 * through a named event, and falls back to the portable window if either step fails. Each window
 * role holds a named mutex, so a second launch only sets the first instance's show event and
 * exits. Installing copies the running executable to the install path, registers a service on that
 * copy, adds shortcuts and an uninstall entry, and reports success only if the service reaches the
 * running state.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace CalroZo
{
    static class QsApp
    {
        internal const string SITE = "https://destek.quanolor.example/";

        // Ayrık süreçler paylaşılan olaylar üzerinden haberleşir.
        const string EV_SHOW = @"Local\CalroZoHizli_Goster";
        /// <summary>
        /// The agent creates this event with an access rule granting Everyone modify and
        /// synchronize rights, so an ordinary user process can open it and set it.
        /// </summary>
        const string EV_SHOW_AGENT = @"Local\CalroZoHizli_Ajan_Goster";

        /// <summary>
        /// Set to true only in the --agent branch, before Run is called.
        /// </summary>
        public static bool AgentMode;
        /// <summary>
        /// Set from --updated. It makes Run wait for the previous instance's mutex and remove
        /// leftover .old files.
        /// </summary>
        public static bool Updated;

        [STAThread]
        static int Main(string[] args)
        {
            // These switches are checked before any UI setup and return at once, so --service wins
            // if several are given. Install's result becomes the process exit code. After yields
            // the token following --handoff, or null.
            if (Has(args, "--service")) { ServiceHost.Run(); return 0; }
            if (Has(args, "--qs-install")) return QsInstall.Install(After(args, "--handoff"));
            if (Has(args, "--qs-uninstall")) return QsInstall.Uninstall();

            // Visual styles must be enabled before any window is created, including the Confirm
            // dialog below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Updated = Has(args, "--updated");
            if (Has(args, "--agent"))
            {
                AgentMode = true;
                // Sessiz ölüm yok: SYSTEM süreci çökerse neden olay günlüğüne düşer.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    // The inner try keeps a failure while reporting the crash from throwing again
                    // inside the handler.
                    try { Diag.Event("qs-ajan-cokme", Diag.Describe(e.ExceptionObject as Exception ?? new Exception("?")),
                        new[] { Path.Combine(Paths.MachineDir, "ajan.log") }); } catch { }
                };
                // The --show switch decides whether the agent opens its main window at once or
                // only shows the tray icon.
                try { Run(true, Has(args, "--show")); }
                catch (Exception ex)
                {
                    // The log path is set again here because Run may have thrown before it set the
                    // path itself.
                    Log.File = Path.Combine(Paths.MachineDir, "ajan.log");
                    Log.E("ajan", ex);
                    Diag.Event("qs-ajan-hata", Diag.Describe(ex), new[] { Path.Combine(Paths.MachineDir, "ajan.log") });
                }
                return 0;
            }

            // The user log is set up before the service checks so that the warning below is
            // written to hizli.log.
            Directory.CreateDirectory(Paths.UserDir);
            Log.File = Path.Combine(Paths.UserDir, "hizli.log");

            if (Sh.ServiceInstalled(QsInstall.SVC))
            {
                // Kurulu sürüm bu sürümden eskiyse güncelleme önerilir.
                if (InstalledOlder() && Confirm.Ask(null, "Hızlı Destek güncellensin mi?",
                    "Bu bilgisayarda kurulu Hızlı Destek'ten daha yeni bir sürüm açtınız (v" + K.VERSION + "). Kurulu sürüm güncellensin mi? Windows yönetici onayı istenir.", "Güncelle", false))
                {
                    // Waits up to 120 seconds for the elevated installer. The service start below
                    // then runs whatever is installed at that point.
                    Elevation.RunElevated(Application.ExecutablePath, "--qs-install", 120000);
                }
                // Short-circuit order: the agent is signalled only if the service start succeeds.
                // The process exits with 0 only when the running agent acknowledged the signal
                // within 20 seconds.
                if (Sh.TryStartService(QsInstall.SVC, 8000) && SignalAgent(20000)) return 0;
                // Hizmet kurulu ama ajana ulaşılamadı: taşınabilir kipte açılır,
                // teşhis bilgisi arka planda gönderilir.
                Log.W("hizmet kurulu ama ajana ulaşılamadı — taşınabilir kipte açılıyor");
                // The diagnostics thread is a background thread, so it never keeps the process
                // alive after the portable window closes.
                var diagThread = new Thread(() =>
                {
                    Diag.Event("qs-ajan-yok", "hizmet çalışıyor=" + Sh.ServiceRunning(QsInstall.SVC),
                        new[] { Path.Combine(Paths.MachineDir, "hizmet.log"), Path.Combine(Paths.MachineDir, "ajan.log"),
                            Path.Combine(Paths.MachineDir, "kurulum.log") });
                });
                diagThread.IsBackground = true;
                diagThread.Start();
            }
            // For a non-agent run the show argument has no effect; the form is always shown by
            // Application.Run.
            Run(false, true);
            return 0;
        }
        /// <summary>
        /// Matches an exact, case-sensitive element anywhere in the arguments.
        /// </summary>
        static bool Has(string[] a, string k) { return Array.IndexOf(a, k) >= 0; }
        /// <summary>
        /// Returns null when the key is missing or is the last argument.
        /// </summary>
        static string After(string[] a, string k) { int i = Array.IndexOf(a, k); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

        // Kurulu sürüm BU sürümden daha eski mi.
        static bool InstalledOlder()
        {
            try
            {
                string self = Path.GetFullPath(Application.ExecutablePath);
                // A copy running from the installed path is never "older" than itself, so the
                // installed executable does not offer to update itself.
                if (string.Equals(self, Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;
                // Only the first space-separated token of FileVersion is parsed. Any exception,
                // such as a missing file or an unparsable version, returns false, so no update
                // prompt appears.
                string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(Paths.InstalledExe).FileVersion ?? "0";
                return new Version(K.VERSION) > new Version(v.Split(' ')[0]);
            }
            catch { return false; }
        }

        // Çalışan ajan pencereyi öne alsın; süre dolana kadar denenir.
        internal static bool SignalAgent(int waitMs)
        {
            // The do-while loop makes at least one attempt even when waitMs is 0. With 20000 ms
            // and 400 ms sleeps, that gives about 50 attempts.
            int end = Environment.TickCount + waitMs;
            do
            {
                try
                {
                    // Only Modify and Synchronize are requested. These are exactly the rights the
                    // agent grants Everyone, so a non-SYSTEM caller can open the event.
                    using (var ev = EventWaitHandle.OpenExisting(EV_SHOW_AGENT, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize))
                    { ev.Set(); return true; }
                }
                catch { }
                Thread.Sleep(400);
            } while (Environment.TickCount < end);
            return false;
        }

        static void Run(bool agent, bool show)
        {
            Mutex mu;
            bool own;
            // Separate names keep the agent and the portable window from blocking each other. An
            // access-denied error on an existing mutex is treated as not owning it.
            try { mu = new Mutex(true, agent ? @"Local\CalroZoHizliAjan" : @"Local\CalroZoHizli", out own); }
            catch (UnauthorizedAccessException) { mu = null; own = false; }
            // Güncelleme: yenisi, mutex eskiden çıkınca devralır — üst üste binip iki kopya çıkmasın.
            if (!own && Updated && mu != null)
            {
                // Gives the old instance up to 15 seconds to exit. An abandoned mutex means the
                // old owner died without releasing it, and ownership still passes to this thread.
                try { own = mu.WaitOne(15000); }
                catch (AbandonedMutexException) { own = true; }
            }
            // Güncellenmiş kabuk açıldı: öz-güncellemeden kalan .old'ları temizle.
            if (Updated) Updater.CleanupOld();
            // Without ownership, a user launch only asks the existing window to come forward,
            // while a duplicate agent simply exits.
            if (!own)
            {
                if (!agent)
                {
                    try { using (var ev = EventWaitHandle.OpenExisting(EV_SHOW)) ev.Set(); } catch { }
                }
                return;
            }
            string dir = agent ? Paths.MachineDir : Paths.UserDir;
            Directory.CreateDirectory(dir);
            Log.File = Path.Combine(dir, agent ? "ajan.log" : "hizli.log");
            Log.W((agent ? "hızlı destek AJANI (SYSTEM) başladı v" : "hızlı destek başladı v") + K.VERSION);
            Application.ThreadException += (s, e) => Log.E("UI", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.E("fatal", e.ExceptionObject as Exception ?? new Exception("?"));

            Settings set = agent ? Settings.Machine() : Settings.User();
            if (agent)
            {
                Resume.ImportFile(Elevation.TokenFile);
            }
            var relay = new RelayClient(set.DeviceKey, set.DeviceName, true);
            relay.QuickSupport = true;
            relay.FirmCode = set.Firm;
            var form = new QsForm(set, relay, agent);
            var handle = form.Handle; // tanıtıcı önceden yaratılır: BeginInvoke çağrıları beklemeden çalışabilsin.
            relay.Start();

            if (agent)
            {
                var sec = new EventWaitHandleSecurity();
                sec.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                sec.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
                // AutoReset releases one wait per Set, so each signal triggers exactly one
                // ShowMain. The watcher thread is a background thread so it never blocks exit, and
                // BeginInvoke failures, for example after the form is disposed, are swallowed.
                bool cr; var ev2 = new EventWaitHandle(false, EventResetMode.AutoReset, EV_SHOW_AGENT, out cr, sec);
                new Thread(delegate() { while (true) { ev2.WaitOne(); try { form.BeginInvoke((Action)form.ShowMain); } catch { } } }) { IsBackground = true }.Start();
            }
            else
            {
                // The user-side event is created with default security and is opened by later
                // launches in the same session.
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset, EV_SHOW);
                new Thread(delegate() { while (true) { ev.WaitOne(); try { form.BeginInvoke((Action)form.ShowMain); } catch { } } }) { IsBackground = true }.Start();
            }

            if (agent)
            {
                form.BuildTray();
                if (show) form.ShowMain();
                // The message loop runs with no main form, so the window stays hidden until
                // ShowMain is called.
                Application.Run(); // pencere olmadan, tepsi üzerinden
            }
            else
            {
                Application.Run(form);
            }
            try { relay.Stop(); } catch { }
            Log.W("kapandı");
            // Keeps the mutex reachable until shutdown. Otherwise it could be collected mid-run
            // and its handle closed, which would free the name for a second instance.
            GC.KeepAlive(mu);
        }
    }

    // Kurulum / kaldırma — yönetici bağlamında çalışır.
    static class QsInstall
    {
        /// <summary>
        /// The service name is used by every sc call, by the installed and running checks, and by
        /// the registry path read in AutoStart.
        /// </summary>
        internal const string SVC = "CalroZoHizli";
        const string UNINST = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CalroZoHizli";
        const string DISPLAY = "CalroZo Hızlı Destek";

        /// <summary>
        /// Exit codes: 0 when the service is running, 2 for an unexpected exception, 3 when the
        /// copy keeps failing, and 5 when the service never reaches the running state.
        /// </summary>
        public static int Install(string handoff)
        {
            try { Directory.CreateDirectory(Paths.MachineDir);
                Log.File = Path.Combine(Paths.MachineDir, "kurulum.log");
                Log.W("kurulum v" + K.VERSION + (handoff != null ? " (devir)" : ""));
                // icacls /reset /T /C /Q replaces the ACLs on the machine folder and everything
                // below it with inherited ones, continuing past errors. The result is only logged.
                int ri = Sh.Run("icacls", "\"" + Paths.MachineDir + "\" /reset /T /C /Q", 15000);
                Log.W("izinler sıfırlandı: " + ri);
                // A stale .tmp file is removed before the machine settings are saved. A failure
                // here is logged but does not stop the install.
                try { var t = Path.Combine(Paths.MachineDir, "makine.json") + ".tmp"; try { if (File.Exists(t)) File.Delete(t); } catch { }
                    Settings.Machine().C.Save(); }
                catch (Exception e) { Log.E("makine ayarı", e); }
            // The service and agent are stopped first because a running binary cannot be
            // overwritten.
            StopService();
            // Kaynak = şu an çalışan EXE.
            string src = Path.GetFullPath(Application.ExecutablePath);
            Directory.CreateDirectory(Paths.InstallDir);
            // When the installer is already the installed executable, the copy is skipped.
            if (!string.Equals(src, Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase))
            {
                int tries = 0;
                // Up to 11 attempts are made (tries 0 to 10). After each failure, processes using
                // the installed file are killed and the loop waits 500 ms. The eleventh failure
                // returns 3.
                for (;;)
                {
                    try { File.Copy(src, Paths.InstalledExe, true); break; }
                    catch (Exception e) { if (tries >= 10) { Log.E("kopyala", e); return 3; } KillInstalled(); Thread.Sleep(500); }
                    tries++;
                }
            }
            // Devir belirteci varsa uygulanır.
            var mSet = Settings.Machine();
            if (handoff != null) Elevation.ApplyHandoff(handoff, mSet);

            // Hizmetin yolu KURULU EXE'yi gösterir: hizmet böylece her zaman kurulu sürüm olur.
            string exe = Paths.InstalledExe;
            // sc receives binPath= "\"<exe>\" --service", so the stored command line quotes the
            // path, which may contain spaces, and passes --service.
            string binpath = "\"\\\"" + exe + "\\\" --service\"";
            // create fails if the service already exists, so config then rewrites binPath and the
            // start type. Either way the service ends up pointing at the installed copy.
            int c1 = Sh.Run("sc", "create " + SVC + " binPath= " + binpath + " start= auto DisplayName= \"" + DISPLAY + "\"", 15000);
            int c2 = Sh.Run("sc", "config " + SVC + " binPath= " + binpath + " start= auto", 15000);
            Log.W("sc create=" + c1 + " config=" + c2);
            Sh.Run("sc", "description " + SVC + " \"" + DISPLAY + ": açılışta hazır olma ve yönetici (UAC) ekranlarında uzaktan destek\"", 15000);
            // The failure counter resets after 86400 seconds. Restarts happen 3, 5 and then 10
            // seconds after successive failures.
            Sh.Run("sc", "failure " + SVC + " reset= 86400 actions= restart/3000/restart/5000/restart/10000", 15000);
            Sh.Run("sc", "sdset " + SVC + " " + Sh.SERVICE_SDDL, 15000);
            // Ortak masaüstü kestirmesi.
            string pubDesk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            Sh.Shortcut(Path.Combine(pubDesk, DISPLAY + ".lnk"), exe, "", DISPLAY);
            // Ortak Başlat menüsü kestirmesi.
            string pubStart = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            Sh.Shortcut(Path.Combine(pubStart, DISPLAY + ".lnk"), exe, "", DISPLAY);
            // The uninstall entry runs the installed executable with --qs-uninstall. NoModify and
            // NoRepair hide those options.
            using (var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UNINST))
            {
                rk.SetValue("DisplayName", DISPLAY);
                rk.SetValue("DisplayVersion", K.VERSION);
                rk.SetValue("Publisher", "QuanoLor");
                rk.SetValue("DisplayIcon", exe);
                rk.SetValue("UninstallString", "\"" + exe + "\" --qs-uninstall");
                rk.SetValue("NoModify", 1);
                rk.SetValue("NoRepair", 1);
            }
            int st = Sh.Run("sc", "start " + SVC, 15000);
            // Polls for up to 25 × 400 ms = 10 seconds before the final running check.
            for (int i = 0; i < 25 && !Sh.ServiceRunning(SVC); i++) Thread.Sleep(400);
            bool running = Sh.ServiceRunning(SVC);
            Log.W("kurulum bitti, hizmet başlat=" + st + " çalışıyor=" + running);
            Diag.Event("qs-kurulum", "create=" + c1 + " config=" + c2 + " start=" + st + " çalışıyor=" + running + " exe=" + exe,
                new[] { Path.Combine(Paths.MachineDir, "kurulum.log"), Path.Combine(Paths.MachineDir, "hizmet.log") });
            // Hizmet ayağa kalkamadıysa arayan bunu bilsin.
            return running ? 0 : 5;
            } catch (Exception e) { Log.E("kurulum", e);
                // The outer catch covers every step after the log is opened and returns 2.
                Diag.Event("qs-kurulum-hata", Diag.Describe(e), new[] { Path.Combine(Paths.MachineDir, "kurulum.log") }); return 2; }
        }

        // Çalışan hizmeti/ajanı durdur: binary kullanımda olunca kurulum EXE'yi ezemez.
        static void StopService()
        {
            // When no service is registered, no processes are killed here. The copy retry loop
            // still calls KillInstalled on its own.
            if (!Sh.ServiceInstalled(SVC)) return;
            Sh.Run("sc", "stop " + SVC, 15000);
            // Waits up to 20 × 400 ms = 8 seconds for the stop before force-killing.
            for (int i = 0; i < 20 && Sh.ServiceRunning(SVC); i++) Thread.Sleep(400);
            KillInstalled();
        }

        // Kurulu binary'i çalıştıran süreçler — süreç adı tahmine değil, YOL esasıyla.
        static void KillInstalled()
        {
            try
            {
                int me = System.Diagnostics.Process.GetCurrentProcess().Id;
                // Processes are filtered by name first, then by full module path. The current
                // process is skipped so an installer running from the installed path does not kill
                // itself. Processes whose module cannot be read are skipped by the inner catch.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Paths.InstalledExe)))
                {
                    try { if (p.Id != me && string.Equals(p.MainModule.FileName, Paths.InstalledExe, StringComparison.OrdinalIgnoreCase)) p.Kill(); }
                    catch { }
                }
            }
            catch { }
        }

        public static int Uninstall()
        {
            try
            {
                Directory.CreateDirectory(Paths.MachineDir);
                Log.File = Path.Combine(Paths.MachineDir, "kurulum.log");
                Log.W("kaldırma");
                // The service is deleted before it is stopped. sc delete only marks a running
                // service, which is removed once the stop below completes.
                Sh.Run("sc", "delete " + SVC, 15000);
                string pubDesk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                try { File.Delete(Path.Combine(pubDesk, DISPLAY + ".lnk")); } catch { }
                try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), DISPLAY + ".lnk")); } catch { }
                try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UNINST, false); } catch { }
                try { if (Directory.Exists(Elevation.SecureDir)) Directory.Delete(Elevation.SecureDir, true); } catch { }
                Sh.Run("sc", "stop " + SVC, 15000);
                for (int i = 0; i < 20 && Sh.ServiceRunning(SVC); i++) Thread.Sleep(400);
                KillInstalled();
                // Kurulum klasörü, bu süreç kapandıktan kısa süre sonra silinir.
                Sh.Run("cmd", "/c start \"\" /min cmd /c \"ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + Paths.InstallDir + "\"\"", 2000);
                return 0;
            }
            catch (Exception e) { Log.E("kaldırma", e); return 2; }
        }

        /// <summary>
        /// Reads the service's Start registry value: 2 means automatic, and a missing value
        /// defaults to 3, meaning manual. A missing key or any error gives false.
        /// </summary>
        public static bool AutoStart
        {
            get
            {
                try
                {
                    using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + SVC))
                        return rk != null && Convert.ToInt32(rk.GetValue("Start", 3)) == 2;
                }
                catch { return false; }
            }
        }
        public static void SetAutoStart(bool on)
        {
            // "demand" is sc's manual start type, the counterpart of the value 3 read by
            // AutoStart.
            Sh.Run("sc", "config " + SVC + " start= " + (on ? "auto" : "demand"), 15000);
        }
    }
}
