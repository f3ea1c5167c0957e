using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalroZo
{
    /// <summary>Quick Support settings: the user's (ayarlar.json in Paths.UserDir) or the
    /// machine's (makine.json in Paths.MachineDir, used by the agent). The unattended password
    /// is kept only as a salt, a PBKDF2-derived key and its iteration count.</summary>
    public class Settings
    {
        /// <summary>A JSON object kept in one file; Save writes a .tmp beside it and moves it in.</summary>
        public class JsonFile
        {
            public readonly string Path;
            public readonly Dictionary<string, object> D;

            public JsonFile(string path)
            {
                Path = path;
                try { D = File.Exists(path) ? Json.Parse(File.ReadAllText(path, Encoding.UTF8)) : null; }
                catch (Exception e) { Log.E("ayar oku", e); }
                if (D == null) D = new Dictionary<string, object>();
            }

            /// <summary>Null removes the key.</summary>
            public void Set(string key, object value)
            {
                lock (D) { if (value == null) D.Remove(key); else D[key] = value; }
            }

            public void Save()
            {
                string tmp = Path + ".tmp";
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                lock (D) File.WriteAllText(tmp, Json.Ser(D), Encoding.UTF8);
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(tmp, Path);
            }
        }

        public readonly JsonFile C;
        readonly bool machine;

        Settings(string path, bool machine)
        {
            this.machine = machine;
            C = new JsonFile(path);
            // The device key is made once and then kept: the relay gives the same address to it.
            string k = C.D.Str("device_key");
            if (k == null || k.Length != 64)
            {
                C.Set("device_key", Crypto.Hex(Crypto.Rand(32)));
                try { C.Save(); } catch (Exception e) { Log.E("ayar kaydet", e); }
            }
        }

        public static Settings User() { return new Settings(Path.Combine(Paths.UserDir, "ayarlar.json"), false); }
        public static Settings Machine() { return new Settings(Path.Combine(Paths.MachineDir, "makine.json"), true); }
        /// <summary>The same settings read again from their file.</summary>
        public static Settings Reload(Settings s) { return new Settings(s.C.Path, s.machine); }

        public string DeviceKey { get { return C.D.Str("device_key"); } }
        public string DeviceName { get { return C.D.Str("device_name") ?? Environment.MachineName; } }

        public string Firm
        {
            get { return C.D.Str("firm") ?? ""; }
            set { C.Set("firm", string.IsNullOrEmpty(value) ? null : value); C.Save(); }
        }

        public bool UnattendedEnabled { get { return !string.IsNullOrEmpty(C.D.Str("ua_key")); } }

        /// <summary>Sets the unattended password, or removes it with null.</summary>
        public void SetUnattended(string pw)
        {
            if (pw == null) { C.Set("ua_salt", null); C.Set("ua_key", null); C.Set("ua_iter", null); }
            else
            {
                byte[] salt = Crypto.Rand(16);
                C.Set("ua_salt", Crypto.Hex(salt));
                C.Set("ua_key", Crypto.Hex(Crypto.Derive(pw, salt, K.PBKDF2_ITER)));
                C.Set("ua_iter", (long)K.PBKDF2_ITER);
            }
            C.Save();
        }
    }
}
