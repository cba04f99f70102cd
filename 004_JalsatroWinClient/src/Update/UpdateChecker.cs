/*
 * Polls for application updates on a dispatcher timer and can also be asked to check on demand.
 * Each attempt runs an optional extra action, then lets only one check proceed at a time using a
 * lock-guarded flag. Scheduled attempts first wait for the activity queue to go idle and back off
 * for five minutes if that wait times out. The check is handed to InstallHelper, whose two
 * callbacks resolve a completion source into the returned UpdateStatus. An update offer is always
 * accepted, and a newer local installation is launched before the app shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using CommonServiceLocator;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Update;

namespace Jalsatro.WinClient.Update
{
	public class UpdateChecker : IDisposable
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (UpdateChecker));

		private readonly bool forceAllUpdates;
		private readonly object syncRoot = new object();
		private DispatcherTimer timer;
		/// <summary>
		/// Starting at MinValue makes the first CheckUpdateTime call always run a check, because
		/// now minus MinValue exceeds any polling interval.
		/// </summary>
		private DateTime lastCheckTime = DateTime.MinValue;
		private TimeSpan pollingTime;
		private const int UpdateMinNagDurationHours = 24;
		/// <summary>
		/// Guarded by syncRoot and true only while a check is in progress, so concurrent attempts
		/// are turned away.
		/// </summary>
		private bool? updateActive = null;
		private readonly Version currentVersion;
		private IUserQuery<bool> queryUpdate;
		private IApplicationState settings;
		private readonly Action additionalAction;
		private IFactory<IWebClient> webClientFactory;

		public Version CurrentVersion
		{
			get { return currentVersion; }
		}

		public UpdateChecker(int pollDuration, IUserQuery<bool> queryUpdate, IApplicationState settings,
		                     Dispatcher dispatcher, Version currentVersion, Action additionalAction = null,
		                     bool checkNow = false, bool forceAllUpdates = false)
		{
			this.queryUpdate = queryUpdate;
			this.settings = settings;
			this.currentVersion = currentVersion;
			this.forceAllUpdates = forceAllUpdates;
			this.additionalAction = additionalAction;

			if (this.currentVersion == null)
			{
				Log.Error("No current version was passed to update checker.");
				this.currentVersion = new Version("0.0.0.0");
			}

			// pollDuration is in milliseconds; for example, 3600000 gives a one-hour interval.
			pollingTime = TimeSpan.FromMilliseconds(pollDuration);
			// Ticks run on the given dispatcher at ContextIdle priority, so a check starts only
			// once higher-priority UI work is done.
			timer = new DispatcherTimer(pollingTime, DispatcherPriority.ContextIdle, CheckForUpdate, dispatcher);
			timer.Start();

			if (checkNow)
			{
				// checkNow queues a first check right away instead of waiting a full interval for
				// the first tick.
				dispatcher.BeginInvoke(new Action(async () => await CheckForUpdate()), DispatcherPriority.ContextIdle);
			}
		}

		public IFactory<IWebClient> WebClientFactory
		{
			// Resolved from the service locator on first use and cached afterwards.
			get { return webClientFactory ?? (webClientFactory = ServiceLocator.Current.GetInstance<IFactory<IWebClient>>()); }
		}

		public event EventHandler<EventArgs> ApplicationUpdated;
		
		protected virtual void OnApplicationUpdated(EventArgs e)
		{
			var handler = ApplicationUpdated;
			if (handler != null) handler(this, e);
		}

		/// <summary>
		/// async void adapter that matches the timer's EventHandler signature and forwards to the
		/// Task-returning check.
		/// </summary>
		private async void CheckForUpdate(object s, EventArgs e)
		{
			await CheckForUpdate();
		}

		public async Task<UpdateStatus> CheckUpdateTime()
		{
			// Checks only if more than pollingTime has passed since the last attempt; for example,
			// with a one-hour interval and a check 30 minutes ago, it returns None without
			// checking.
			if (DateTime.Now - lastCheckTime > pollingTime)
			{
				return await CheckForUpdate();
			}
			return UpdateStatus.None;
		}

		private async Task<KeyValuePair<Version, XDocument>> GetExternalAppManifest(string updateUri)
		{
			using (IWebClient webClient = WebClientFactory.Create())
			{
				string updateManifest = await webClient.DownloadStringTaskAsync(updateUri);

				// The version is read from the first assemblyIdentity element in the asm.v1
				// namespace; First throws if there is none, and the Version constructor throws on
				// a malformed value.
				XDocument manifest = XDocument.Parse(updateManifest);
				XNamespace asm1 = "urn:schemas-microsoft-com:asm.v1";
				var newVersion =
					new Version(
						manifest.Descendants(asm1 + "assemblyIdentity").First().Attribute("version").Value);
				return new KeyValuePair<Version, XDocument>(newVersion, manifest);
			}
		}

		private async Task<UpdateStatus> CheckForUpdate(bool checkImmediate = false, bool isManualUpdate = false)
		{
			// Recorded before the concurrency guard, so rejected and postponed attempts also
			// restart the CheckUpdateTime window.
			lastCheckTime = DateTime.Now;

			try
			{
				// The extra action runs on every attempt, and its exceptions are logged and
				// swallowed so they never stop the update check.
				if (additionalAction != null)
				{
					additionalAction();
				}
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Update check addition", ex);
			}

			// Restores the normal interval, undoing a five-minute postponement left by an earlier
			// attempt.
			timer.Interval = pollingTime;

			// The lock makes test-and-set atomic; a second caller receives UpdateRunning and
			// returns before the try, so it does not clear the flag of the running check.
			lock (syncRoot)
			{
				if (updateActive == true)
				{
					return UpdateStatus.UpdateRunning;
				}
				updateActive = true;
			}

			try
			{
				if (!checkImmediate)
				{
					// Only scheduled checks wait for the queue to go idle; 60*1000 is the wait
					// limit, and running past it surfaces as TaskCanceledException.
					var queueIdle = new ActivityStatus(60*1000);
					try
					{
						await queueIdle.QueueIdle;
					}
					catch (TaskCanceledException)
					{
						// timed out waiting for idle, go in 5 minutes
						Log.Info("Update timed out waiting for queue idle. Postponing 5 minutes.");
						// The next tick comes in five minutes instead of after pollingTime, and
						// this attempt reports None.
						timer.Interval = TimeSpan.FromMinutes(5);
						return UpdateStatus.None;
					}
				}

				LogHelper.AppEvent(Log, "Checking for update.");

				// Bridges the InstallHelper callbacks to a single awaited status.
				TaskCompletionSource<UpdateStatus> statusSource = new TaskCompletionSource<UpdateStatus>();
				var install = new Jalsatro.Install.Common.InstallHelper(Jalsatro.Install.Common.InstallHelper.ActiveUpdateLocation, Application.Current.Shutdown);
				await install.CheckForUpdates(
					(v) =>       // no update action
					{
						// In the no-update callback, a newer local installation is launched and
						// the app shuts down with StartingUpdate; if launching throws, the error
						// is logged and the status falls through to AlreadyUpToDate.
						string installPath = install.NewerInstallation(CurrentVersion);
						if (!string.IsNullOrEmpty(installPath))
						{
							Log.InfoFormat("Restarting to copy for version: {0}", v);
							try
							{
								Process.Start(installPath);
								statusSource.TrySetResult(UpdateStatus.StartingUpdate);
								Application.Current.Shutdown();
								return;
							}
							catch (Exception e)
							{
								LogHelper.ExceptionHandled(Log, e);
							}
						}

						Log.InfoFormat("Running latest version: {0}", v);
						statusSource.TrySetResult(UpdateStatus.AlreadyUpToDate);
					},
					(s) =>      // query update
					{
						// Accepts any offered update by returning true without showing a prompt,
						// and reports StartingUpdate.
						statusSource.TrySetResult(UpdateStatus.StartingUpdate);
						return true;   // yes to auto-update
					}, isManualUpdate);

				return await statusSource.Task;
			}
			catch (Exception ex)
			{
				// Errors from the idle wait, the helper or the callbacks are logged, with the
				// inner exception when present, and reported as Error.
				Log.Error("Error checking for update", ex);
				if (ex.InnerException != null)
				{
					Log.Error("Root error", ex.InnerException);
				}
				return UpdateStatus.Error;
			}
			finally
			{
				// Clears the flag on every exit path, including postponement and errors, so the
				// next attempt can run.
				lock (syncRoot)
				{
					updateActive = false;
				}
			}
		}

		public async Task<UpdateStatus> ManualCheckForUpdate()
		{
			// A manual check skips the idle wait and passes isManualUpdate as true to the install
			// helper.
			return await CheckForUpdate(true, true);

		}
		#region IDisposable
		/// <summary>
		/// Internal variable which checks if Dispose has already been called
		/// </summary>
		private Boolean _disposed;

		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers.
		/// </summary>
		public void Dispose()
		{
			// SuppressFinalize stops the finalizer from running again after an explicit Dispose.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected implementation of Dispose pattern.
		/// </summary>
		/// <param name="disposing"></param>
		private void Dispose(bool disposing)
		{
			// _disposed turns repeated calls into no-ops; the finalizer path passes false, so only
			// unmanaged release runs there.
			if (_disposed)
				return;

			ReleaseUnmanagedResources();

			if (disposing)
			{
				ReleaseManagedResources();
			}

			_disposed = true;
		}


		/// <summary>
		/// This destructor will run only if the Dispose method 
		/// does not get called.
		/// It gives your base class the opportunity to finalize.
		/// Do not provide destructors in types derived from this class.
		/// </summary>
		~UpdateChecker()
		{
			Dispose(false);
		}

		/// <summary>
		/// Dispose unmanaged resources
		/// </summary>
		protected virtual void ReleaseUnmanagedResources()
		{
		}

		/// <summary>
		/// Dispose managed resources
		/// </summary>
		protected virtual void ReleaseManagedResources()
		{
		}
		#endregion
	}
}
