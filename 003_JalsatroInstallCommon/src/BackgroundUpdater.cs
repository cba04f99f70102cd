/*
 * Updates a ClickOnce-deployed application in the background and returns whether the update
 * succeeded or was unnecessary; it returns false when the application is not network-deployed.
 */
using System;
using System.Deployment.Application;
using System.Threading.Tasks;
using log4net;

namespace Jalsatro.Install.Common
{
	public static class BackgroundUpdater
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (BackgroundUpdater));

		public static async Task<bool> UpdateAsync()
		{
			if (!ApplicationDeployment.IsNetworkDeployed)
			{
				return false;
			}

			try
			{
				var updateIsAvailable = ApplicationDeployment.CurrentDeployment.CheckForUpdate();

				if (!updateIsAvailable)
				{
					Log.WarnFormat("Already up to date as {0}. Skipping update.", ApplicationDeployment.CurrentDeployment.CurrentVersion);
					return true;
				}

				// Update runs on the thread pool so the caller is not blocked; a false result is
				// retried once, and that second result is returned.
				var updated = await Task.Run(() => ApplicationDeployment.CurrentDeployment.Update());
				if (!updated)
				{
					Log.Warn("First update pass failed, retrying.");
					return await Task.Run(() => ApplicationDeployment.CurrentDeployment.Update());
				}

				return updated;
			}
			catch (Exception e)
			{
				Log.Error("Error updating application", e);
			}
			// This is reached only after an exception in the block above, including one from
			// CheckForUpdate; one more Update attempt is made before returning false.
			try
			{
				Log.Warn("Error in first update pass, retrying.");
				return await Task.Run(() => ApplicationDeployment.CurrentDeployment.Update());
			}
			catch (Exception e)
			{
				Log.Error("Error updating application", e);
			}

			return false;
		}
	}
}
