/*
 * Drives DeviceDialog through its private Save method and fields by reflection. It checks the
 * nine-digit address rule and the three password outcomes: null keeps the saved one, a value
 * replaces it, and empty clears it. It also checks that Startup.Set toggles the start-up setting
 * and reports success.
 */
using System;
using System.Reflection;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Reads a private instance field of DeviceDialog by name; if the field is renamed,
        /// GetField returns null and the test fails with NullReferenceException.
        /// </summary>
        static T Private<T>(object o, string name) { return (T)typeof(DeviceDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        static void Save(DeviceDialog d) { typeof(DeviceDialog).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, null); }

        [Fact]
        public void DeviceDialogNeedsNineDigitsAndTellsThePasswordStates()
        {
            using (var d = new DeviceDialog(null, null, false))
            {
                // Eight digits are rejected, so DevId stays null and the error text is set.
                Private<Field>(d, "tId").Text = "1234 5678";
                Save(d);
                Assert.Equal("Geçerli bir 9 haneli bağlantı adresi girin.", Private<Txt>(d, "err").Text);
                Assert.Null(d.DevId);

                // Spaces are stripped from the address, and the name is trimmed on save.
                Private<Field>(d, "tId").Text = "123 456 789";
                Private<Field>(d, "tName").Text = "  Muhasebe ";
                Save(d);
                Assert.Equal("123456789", d.DevId);
                Assert.Equal("Muhasebe", d.DevName);
                Assert.Null(d.Pw);   // empty box: keep what is saved
            }
            using (var d = new DeviceDialog("123456789", "Muhasebe", true))
            {
                Private<Field>(d, "tPw").Text = "yeni-sifre";
                Save(d);
                Assert.Equal("yeni-sifre", d.Pw);
                // The clear box wins over the password still typed in tPw, giving an empty string.
                Private<Check>(d, "chkClear").Checked = true;
                Save(d);
                Assert.Equal("", d.Pw);   // clear the saved one
            }
        }

        [Fact]
        public void StartupFollowsSet()
        {
            // Remembers the current setting so the finally block puts it back whatever fails.
            bool was = Startup.Enabled();
            try
            {
                Assert.True(Startup.Set(true));
                Assert.True(Startup.Enabled());
                Assert.True(Startup.Set(false));
                Assert.False(Startup.Enabled());
            }
            finally { Startup.Set(was); }
        }
    }
}
