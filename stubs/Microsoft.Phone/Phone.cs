// Stand-ins for the Windows Phone 8 SDK and Toolkit members that the app's compiled code calls:
// the Toolkit's PerformanceProgressBar and DeviceStatus.DeviceName.
using System;
namespace Microsoft.Phone.Controls
{
    public class PerformanceProgressBar
    {
        public bool IsIndeterminate { get; set; }
        public System.Windows.Visibility Visibility { get; set; }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static string DeviceName
        {
            get { return Environment.MachineName; }
        }
    }
}
