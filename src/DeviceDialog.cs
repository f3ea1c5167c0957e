using System;

namespace CalroZo
{
    // SKELETON: to be written (issue 8).
    public partial class DeviceDialog
    {
        public DeviceDialog() : base(460, 400) { }
    }
}
