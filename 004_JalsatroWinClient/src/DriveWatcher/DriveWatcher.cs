using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace Jalsatro.DriveWatcher
{
    public class DriveEventArgs : EventArgs
    {
        public DriveEventArgs(string drive)
        {
            Drive = drive;
        }

        /// <summary>
        /// The drive's root, e.g. "E:\".
        /// </summary>
        public string Drive { get; }

        /// <summary>
        /// Set to refuse the removal.
        /// </summary>
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Asks before a drive is removed. Windows sends a query-remove only for a device handle that
    /// was registered for notifications, so a handle on each ready drive is opened and registered
    /// to a hidden window; on a query-remove for one of them DriveRemoveRequest is raised, and
    /// unless a handler refuses, the handle is closed so that it does not block the removal.
    /// </summary>
    public class DriveWatcher : IDisposable
    {
        private const int WmDeviceChange = 0x0219;
        private const int DbtDeviceQueryRemove = 0x8001;
        private const int DbtDevTypHandle = 6;
        private const int BroadcastQueryDeny = 0x424D5144;
        private const uint GenericRead = 0x80000000;
        private const uint FileShareReadWrite = 0x3;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;

        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastHandle
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public IntPtr Handle;
            public IntPtr DevNotify;
            public Guid EventGuid;
            public int NameOffset;
            public byte Data;
        }

        private class Registration
        {
            public string Drive;
            public SafeFileHandle Handle;
            public IntPtr Notification;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DevBroadcastHandle filter, int flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr notification);

        private readonly HwndSource _window;
        private readonly List<Registration> _drives = new List<Registration>();

        public event EventHandler<DriveEventArgs> DriveRemoveRequest;

        public DriveWatcher()
        {
            _window = new HwndSource(new HwndSourceParameters("DriveWatcher") { Width = 0, Height = 0, WindowStyle = 0 });
            _window.AddHook(OnMessage);
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                Register(drive.RootDirectory.FullName);
            }
        }

        private void Register(string drive)
        {
            var handle = CreateFile(drive, GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid)
                return;
            var filter = new DevBroadcastHandle { DeviceType = DbtDevTypHandle, Handle = handle.DangerousGetHandle() };
            filter.Size = Marshal.SizeOf(filter);
            var notification = RegisterDeviceNotification(_window.Handle, ref filter, 0);
            if (notification == IntPtr.Zero)
            {
                handle.Dispose();
                return;
            }
            _drives.Add(new Registration { Drive = drive, Handle = handle, Notification = notification });
        }

        private void Release(Registration registration)
        {
            UnregisterDeviceNotification(registration.Notification);
            registration.Handle.Dispose();
            _drives.Remove(registration);
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The header's second field tells the kind of device, and with it the size of what
            // lParam points to.
            if (msg != WmDeviceChange || wParam.ToInt32() != DbtDeviceQueryRemove || lParam == IntPtr.Zero
                || Marshal.ReadInt32(lParam, 4) != DbtDevTypHandle)
                return IntPtr.Zero;
            var notice = (DevBroadcastHandle)Marshal.PtrToStructure(lParam, typeof(DevBroadcastHandle));
            var registration = _drives.FirstOrDefault(r => r.Notification == notice.DevNotify);
            if (registration == null)
                return IntPtr.Zero;
            var args = new DriveEventArgs(registration.Drive);
            DriveRemoveRequest?.Invoke(this, args);
            if (!args.Cancel)
                Release(registration);
            handled = true;
            return args.Cancel ? new IntPtr(BroadcastQueryDeny) : new IntPtr(1);
        }

        public void Dispose()
        {
            foreach (var registration in _drives.ToList())
            {
                Release(registration);
            }
            _window.RemoveHook(OnMessage);
            _window.Dispose();
        }
    }
}
