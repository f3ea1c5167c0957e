using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    public partial class DeviceDialog
    {
        /// <summary>A new device (id null) or the saved one to edit; hasPassword offers to clear
        /// its saved password.</summary>
        public DeviceDialog(string id, string name, bool hasPassword) : base(460, 470)
        {
            bool edit = !string.IsNullOrEmpty(id);
            Text = Heading = edit ? "Cihazı düzenle" : "Cihaz ekle";
            Sub = edit ? K.FormatId(id) : "Cihazlarım listesine yeni bilgisayar";
            HeadIcon = "devices";
            Label("Cihaz adı", 104);
            tName = AddField(128, "Örn. Muhasebe bilgisayarı", "monitor");
            tName.Text = name ?? "";
            Label("Bağlantı adresi", 186);
            tId = AddField(210, "123 456 789", "link");
            tId.Text = edit ? K.FormatId(id) : "";
            Label("Gözetimsiz erişim şifresi (isteğe bağlı)", 268);
            tPw = AddField(292, hasPassword ? "Kayıtlı şifreyi değiştirmek için yazın" : "Şifre", "lock", true);
            if (hasPassword)
            {
                chkClear = new Check { Text = "Kayıtlı şifreyi sil", Bounds = new Rectangle(PadX, 348, ClientSize.Width - PadX * 2, 26) };
                Controls.Add(chkClear);
            }
            err = ErrorLine(hasPassword ? 380 : 350);
            tPw.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Save(); } };
            Btn save = new Btn("Kaydet", BtnKind.Primary, "check");
            save.Click += delegate { Save(); };
            Buttons(CancelBtn("Vazgeç"), save);
            Shown += delegate { (edit ? tName : tId).Box.Focus(); };
        }
    }
}
