/*
 * Watches WMI device-change events of types 2 and 3 and runs a caller-supplied action once, after
 * a delay. Start creates and starts the watcher. The first event schedules a delayed continuation,
 * and later events are ignored while it is pending. The continuation disposes and clears the
 * watcher before invoking the action, so Start must be called again to receive further
 * notifications. Stop and Dispose tear down the watcher if one exists.
 */
using System;
using System.Management;
using System.Threading.Tasks;
using log4net;

namespace Jalsatro.WinClient
{
    public class DriveStatusWatcher : IDisposable
    {
        private readonly ILog _log = LogManager.GetLogger("DriveStatusWatcher");
        private Task _drivesUpdating;
        private ManagementEventWatcher _driveCheck;
        private readonly object _driveCheckSync = new object();

        private readonly Action _actionOnChange;
        public int ActionDelayMs { get; set; }

        public DriveStatusWatcher(Action actionOnChange)
        {
            _actionOnChange = actionOnChange;
            ActionDelayMs = 5000;//We need to give a reasonable delay according to the app's responsiveness.
        }

        /// <summary>
        /// Runs on WMI's event thread. Events arriving inside the ActionDelayMs window (5000 ms by
        /// default) coalesce into the one pending task, so a burst of device events triggers the
        /// action only once.
        /// </summary>
        private void ReportDriveStatusChange(object s, EventArrivedEventArgs e)
        {
            lock (_driveCheckSync)
            {
                if (_drivesUpdating != null) return;//We need to give a reasonable delay according to the app's responsiveness, so just attach once.

                _drivesUpdating = Task.Delay(ActionDelayMs)
                    .ContinueWith(t =>
                    {
                        if (_driveCheck != null)
                        {
                            _driveCheck.Dispose();
                            _driveCheck = null;
                        }

                        // Cleared before the action runs, so an event seen after a later Start can
                        // schedule a new notification.
                        _drivesUpdating = null;

                        _actionOnChange.Invoke();
                    });

                _drivesUpdating.LogOnError(_log);
            }
        }

        public void Start()
        {
            // Calling Start while a watcher already exists does nothing.
            if (_driveCheck != null) return;

            _driveCheck = new ManagementEventWatcher();
            _driveCheck.EventArrived += ReportDriveStatusChange;
            _driveCheck.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3");
            _driveCheck.Start();
        }

        public void Stop()
        {
            if (_driveCheck == null) return;
            
            _driveCheck.Dispose();
            _driveCheck = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
