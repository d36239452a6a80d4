// Stand-in for Microsoft.WindowsAPICodePack.ApplicationServices.PowerManager (Windows API Code
// Pack), which no NuGet feed here serves. It reports the monitor's power state and holds only the
// two members that this program calls. The monitor is a device: IsMonitorOn stays true until it is
// set otherwise, and setting it to a new value raises IsMonitorOnChanged.
using System;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public static class PowerManager
    {
        private static bool isMonitorOn = true;

        public static event EventHandler IsMonitorOnChanged;

        public static bool IsMonitorOn
        {
            get
            {
                return isMonitorOn;
            }
            set
            {
                if (isMonitorOn != value)
                {
                    isMonitorOn = value;
                    IsMonitorOnChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }
    }
}
