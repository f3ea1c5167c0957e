/*
 * Shows a read-only, copyable message left by a named sender, or "Destek" when no name is given,
 * in a top-most dialog that also appears in the taskbar and plays the asterisk sound when it is
 * shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    // Destek tarafından bırakılan bir mesajı gösterir; metin kopyalanabilir.
    public class LeftMessageForm : ModernDialog
    {
        public LeftMessageForm(string who, string text) : base(520, 360)
        {
            Text = "CalroZo — mesaj";
            Heading = "Size bir mesaj bırakıldı";
            // The timestamp is taken when the dialog is built, not when the message was left.
            Sub = (string.IsNullOrEmpty(who) ? "Destek" : who) + " · " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            HeadIcon = "chat";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            TopMost = true;

            // Line endings are first collapsed to LF and then expanded to CRLF, so both lone LF
            // and CRLF end up as single CRLF breaks, which a multiline TextBox needs in order to
            // wrap lines.
            TextBox tb = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Font = Theme.F(11.5f),
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false
            };
            Panel box = new Panel { Bounds = new Rectangle(28, 108, ClientSize.Width - 56, 150), BackColor = Theme.Field, Padding = new Padding(14) };
            box.Controls.Add(tb);
            tb.Dock = DockStyle.Fill;
            Controls.Add(box);

            Btn ok = new Btn("Tamam", BtnKind.Primary, "check");
            ok.Click += delegate { Close(); };
            Btn copy = new Btn("Kopyala", BtnKind.Secondary, "copy");
            copy.Click += delegate
            {
                // If the clipboard is unavailable the exception is swallowed and the label stays
                // "Kopyala".
                try { Clipboard.SetText(tb.Text); copy.Text = "Kopyalandı"; } catch { }
            };
            Buttons(new Btn[] { copy, ok });

            Shown += delegate
            {
                // Clears the default full-text selection so the message does not open highlighted,
                // and puts focus on the OK button instead of the text.
                tb.SelectionStart = 0;
                tb.SelectionLength = 0;
                ok.Focus();
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            };
        }
    }
}
