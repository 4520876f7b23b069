/*
 * Asks the Windows SetupAPI whether a present device of any class has a friendly name or
 * description containing a given text. It opens one device information set, walks its members by
 * index, and reads both name properties of each into one reused buffer. The set is freed in a
 * finally block whatever the outcome.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmebex.Driver
{
    internal static class UnsafeNativeMethods
    {
        private const int DIGCF_PRESENT = 0x2;
        private const int DIGCF_ALLCLASSES = 0x4;
        private const int SPDRP_DEVICEDESC = 0x0;
        private const int SPDRP_FRIENDLYNAME = 0xC;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            int property, out int propertyRegDataType, StringBuilder propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// True when a present device's friendly name or description contains one of the fragments.
        /// </summary>
        public static bool IsDeviceConnected(IntPtr hwndParent, string[] nameFragments)
        {
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, hwndParent, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            // A failed SetupDiGetClassDevs returns INVALID_HANDLE_VALUE (-1). That case is
            // reported as no device, not as an error.
            if (set == new IntPtr(-1))
                return false;
            try
            {
                // cbSize must hold the struct's marshalled size before the first enumeration call,
                // or SetupAPI rejects the struct.
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                StringBuilder name = new StringBuilder(1024);
                // The loop ends at the first index SetupDiEnumDeviceInfo fails for, which is
                // normally one past the last device.
                for (int i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
                {
                    foreach (int property in new[] { SPDRP_FRIENDLYNAME, SPDRP_DEVICEDESC })
                    {
                        // The buffer size is given in bytes, so 1024 UTF-16 characters give 2048.
                        // A property that is missing or longer than the buffer fails the call and
                        // is skipped. Contains is ordinal and case-sensitive, so an empty fragment
                        // matches any name read, and an empty fragment array gives false.
                        if (SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, name, name.Capacity * 2, out _) &&
                            nameFragments.Any(fragment => name.ToString().Contains(fragment)))
                            return true;
                    }
                }
                return false;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
        }
    }
}
