using System;
using System.Windows.Forms;

namespace Jalmebex.Driver
{
    public static class Program
    {
        /// <summary>
        /// Asks for the device whose name contains one of <paramref name="args"/>.
        /// Exit code: 0 detected, 1 cancelled, 2 go on without the device.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            using (DeviceConnectForm form = new DeviceConnectForm { SearchedDeviceNameFragments = args })
            {
                Application.Run(form);
                return form.DeviceDetected ? 0 : form.InstallCancelled ? 1 : 2;
            }
        }
    }
}
