/*
 * Decides at launch whether the app should shut down, restart or continue. A settings-reset
 * argument resets persisted state and ends in Shutdown. Otherwise, when the C++ redistributable is
 * missing and has not been handled today, it runs the redistributable installer, which can lead to
 * Restart, Shutdown or None. A static completion source lets other code await the end of the
 * current run.
 */
using log4net;
using Jalsatro.Install.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Jalsatro.WinClient.Update
{
    public class StartupAction
    {
        private static readonly ILog Log = LogManager.GetLogger("StartupAction");

        private static TaskCompletionSource<bool> _runningAction;

        public static Task RunningAction
        {
            // Returns null until ExecuteAction has been called; after that, the task completes
            // when ExecuteAction leaves by any path, because the finally block sets it.
            get { return _runningAction == null ? null : _runningAction.Task; }
        }

        /// <summary>
        /// Performs startup tasks. Either Shutdown, Resart, or None.
        /// </summary>
        /// <param name="args">arguments provided on startup</param>
        /// <returns>Startupactionresult</returns>
        public async Task<StartupActionResult> ExecuteAction(IEnumerable<string> args)
        {
            _runningAction = new TaskCompletionSource<bool>();

            try
            {
                StartupActionResult actionResult = StartupActionResult.None;
                if (AppParameters.ParseSettingsResetFromArguments(args.ToArray()))
                {
                    // A full reset is requested unless a soft-reset argument is also present; the
                    // method then returns Shutdown, so the app exits instead of starting with the
                    // reset state.
                    PersistableApplicationState.Instance.Reset(!AppParameters.ParseSoftResetFromArguments(args.ToArray()));
                    return StartupActionResult.Shutdown;
                }

                // The installer path is taken only when the redistributable is missing and the
                // daily tracker's CheckRunToday("VCRedist") returns false.
                if (!InstallManager.IsRedistributableAlreadyInstalled() && !Utility.DailyOperationTracker.CheckRunToday("VCRedist"))
                {
                    var installManager = new InstallManager(() => { actionResult = StartupActionResult.Shutdown; },
                        s => MessageBox.Show(s, "Jalsatro Install", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                             MessageBoxResult.Yes);

                    LogHelper.AppEvent(Log, "Verifying installed components");

                    string loc = Jalsatro.Install.Common.Properties.Resources.AppUpdateLocation;
                    Log.DebugFormat("Update location: {0}", loc);
                    try
                    {
                        // A true result means components were installed, so the app must restart;
                        // any exception is logged and mapped to None so startup carries on.
                        if (await installManager.RunInstallForCRedistributables(loc))
							return StartupActionResult.Restart;
                    }
                    catch (Exception e)
                    {
                        LogHelper.ExceptionHandled(Log, "Redist install", e);
                        return StartupActionResult.None;
                    }
                }
                return actionResult;
            }
            finally 
            {
                _runningAction.TrySetResult(true);
            }
        }
    }
}
