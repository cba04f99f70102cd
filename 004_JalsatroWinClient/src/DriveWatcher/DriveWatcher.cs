using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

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
    /// Asks before a drive is removed: listens for the system's device-change messages in a hidden
    /// window and raises DriveRemoveRequest for each drive about to be removed.
    /// </summary>
    public class DriveWatcher : IDisposable
    {
        private const int WmDeviceChange = 0x0219;
        private const int DbtDeviceQueryRemove = 0x8001;
        private const int DbtDeviceRemovePending = 0x8003;
        private const int DbtDevTypVolume = 2;
        private const int BroadcastQueryDeny = 0x424D5144;

        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastVolume
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public int UnitMask;
            public short Flags;
        }

        private readonly HwndSource _window;

        public event EventHandler<DriveEventArgs> DriveRemoveRequest;

        public DriveWatcher()
        {
            _window = new HwndSource(new HwndSourceParameters("DriveWatcher") { Width = 0, Height = 0, WindowStyle = 0 });
            _window.AddHook(OnMessage);
        }

        private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var change = wParam.ToInt32();
            if (msg != WmDeviceChange || (change != DbtDeviceQueryRemove && change != DbtDeviceRemovePending) || lParam == IntPtr.Zero)
                return IntPtr.Zero;
            var volume = (DevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(DevBroadcastVolume));
            if (volume.DeviceType != DbtDevTypVolume)
                return IntPtr.Zero;
            var refused = false;
            for (var letter = 0; letter < 26; letter++)
            {
                if ((volume.UnitMask & (1 << letter)) == 0)
                    continue;
                var args = new DriveEventArgs((char)('A' + letter) + @":\");
                DriveRemoveRequest?.Invoke(this, args);
                refused |= args.Cancel;
            }
            handled = refused;
            return refused ? new IntPtr(BroadcastQueryDeny) : IntPtr.Zero;
        }

        public void Dispose()
        {
            _window.RemoveHook(OnMessage);
            _window.Dispose();
        }
    }
}
