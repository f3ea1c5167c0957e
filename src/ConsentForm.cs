using System;
using System.Windows.Forms;

namespace CalroZo.Modern
{
    // SKELETON: to be written (issue 4).
    public class ConsentForm : ModernDialog
    {
        public ConsentForm(string who, bool askControl) : base(460, 300) { }
        public bool AllowControl { get; private set; }
    }
}
