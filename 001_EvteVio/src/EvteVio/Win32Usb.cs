using System;
using System.Runtime.InteropServices;

namespace EvteVio
{
    /// <summary>
    /// Base class of the devices: registers a window for the USB arrival and removal notices of a
    /// device-interface class.
    /// </summary>
    public class Win32Usb
    {
        public const int WM_DEVICECHANGE = 0x0219;

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceBroadcastInterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public short Name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DeviceBroadcastInterface notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// The window receives WM_DEVICECHANGE for devices of the class. Returns the notification
        /// handle, zero on failure.
        /// </summary>
        public static IntPtr RegisterForUsbEvents(IntPtr windowHandle, Guid classGuid)
        {
            DeviceBroadcastInterface filter = new DeviceBroadcastInterface();
            filter.Size = Marshal.SizeOf(filter);
            filter.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            filter.ClassGuid = classGuid;
            return RegisterDeviceNotification(windowHandle, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public static bool UnregisterForUsbEvents(IntPtr handle)
        {
            return UnregisterDeviceNotification(handle);
        }
    }
}
