using System.Drawing;
using System.Windows.Forms;

namespace CalroZo.Modern
{
    /// <summary>Asks the customer whether an expert may connect; OK = accepted. With askControl the
    /// customer also chooses whether mouse and keyboard are allowed (AllowControl).</summary>
    public class ConsentForm : ModernDialog
    {
        readonly Check control;
        readonly bool ask;

        public ConsentForm(string who, bool askControl) : base(460, 304)
        {
            ask = askControl;
            who = string.IsNullOrEmpty(who) ? "Destek uzmanı" : who;
            Text = Heading = "Bağlantı isteği";
            Sub = who;
            HeadIcon = "monitor";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            TopMost = true;

            Controls.Add(new Txt(who + " bilgisayarınıza bağlanmak istiyor. Kabul ederseniz ekranınızı görür; oturumu istediğiniz an bitirebilirsiniz.",
                Theme.F(10f), Theme.Text2, true) { Bounds = new Rectangle(PadX, 106, ClientSize.Width - PadX * 2, 62) });
            control = new Check
            {
                Text = "Fare ve klavyeyi kullanmasına izin ver",
                Checked = askControl,
                Visible = askControl,
                Bounds = new Rectangle(PadX, 178, ClientSize.Width - PadX * 2, 26)
            };
            Controls.Add(control);

            Btn no = CancelBtn("Reddet");
            Btn yes = new Btn("Kabul et", BtnKind.Primary, "check");
            yes.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Buttons(no, yes);
            Shown += delegate { Activate(); };
        }

        public bool AllowControl { get { return ask && control.Checked; } }
    }
}
