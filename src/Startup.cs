/*
 * Reads and sets launching at logon through the Windows Run registry key, using the value name
 * CalroZo. Enabled checks the current-user key and then the machine key. Set writes or deletes the
 * current-user value, and when disabling it also tries to delete the machine value.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalroZo {
public static class Startup {
  const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
  public static bool Enabled() {
    try {
      // Any registry error makes Enabled report false.
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN)) if (k != null && k.GetValue("CalroZo") != null) return true;
      using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RUN)) if (k != null && k.GetValue("CalroZo") != null) return true;
    } catch { }
    return false;
  }
  public static bool Set(bool on) {
    try {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN)) {
        // The path is quoted so spaces survive, and the command appends --tray.
        if (on) k.SetValue("CalroZo", "\"" + Application.ExecutablePath + "\" --tray");
        else k.DeleteValue("CalroZo", false);
      }
      // Deleting the machine-wide value may fail for lack of rights; that error is ignored, so Set
      // still returns true.
      if (!on) { try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RUN, true)) { if (k != null) k.DeleteValue("CalroZo", false); } } catch { } }
      return true;
    } catch (Exception x) { Log.E("", x); return false; }
  }
}
}
