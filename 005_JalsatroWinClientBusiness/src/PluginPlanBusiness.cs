/*
 * Wraps the API client's plugin lease calls and keeps the stored plugin license file in step with
 * the server. GetPluginLeasesAsync fetches leases with exponential-backoff retries. For each lease
 * it either deletes the license file or downloads a license and writes it, both through the
 * PluginPlanDataManager singleton, and then hands the leases to a callback. The other methods are
 * single requests whose results go to a callback or back to the caller: installed plugins from
 * MachineBusiness, an install URL, the newest update version, an updater URL, and report upload.
 */
using Jalsatro.Api;
using Jalsatro.Api.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsatro.Interfaces;
using System.Threading.Tasks;
using CommonServiceLocator;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Handles all plugin related data, data requests
    /// </summary>
    public class PluginPlanBusiness
    {
        private static readonly ILog Log = LogManager.GetLogger("PluginPlanBusiness");

        private readonly IApiClient _apiClient;

        #region Constructors
        public PluginPlanBusiness(IApiClient apiClient)
        {
            this._apiClient = apiClient;
        }
        #endregion

        #region Properties

        IFactory<IWebClient> webClientFactory;
        /// <summary>
        /// Resolved from the service locator on first access and cached in the field afterwards.
        /// </summary>
        public IFactory<IWebClient> WebClientFactory =>
            webClientFactory ?? (webClientFactory = ServiceLocator.Current.GetInstance<IFactory<IWebClient>>());

        #endregion

        #region Methods

        private async Task<PluginLeasesResult> GetPluginLeaseResult()
        {
            var apiResponse = await _apiClient.GetPluginLeasesAsync();
            // Turns an unsuccessful API response into an exception, which the retry loop below
            // catches and retries.
            apiResponse.ThrowIfNotSucceeded();
            return new PluginLeasesResult(apiResponse.Data);
        }

        /// <summary>
        /// Gets the latest plugin leases using API
        /// </summary>
        /// <param name="updatePluginLeasesCallback"></param>
        public async Task GetPluginLeasesAsync(Action<PluginLeases> updatePluginLeasesCallback)
        {
            PluginLeasesResult result = null;
            int retryMs = 0;
            // The first attempt runs without delay and sets the wait to 500 ms. Each later attempt
            // waits, then doubles the wait, giving waits of 500, 1000, 2000 and so on up to 64000
            // ms. After the 64000 ms wait the value becomes 128000 and the loop ends. That makes
            // nine attempts at most, with about 127.5 s of total waiting.
            while (result == null && retryMs <= 64000)
            {
                if (retryMs > 0)
                {
                    await Task.Delay(retryMs);
                    Log.DebugFormat($"Retrying lease API after {retryMs} ms");
                    retryMs *= 2;
                }
                else
                {
                    retryMs = 500;
                }

                try
                {
                    result = await GetPluginLeaseResult();
                    if (result == null)
                    {
                        // A null result is thrown only so that it is logged and retried the same
                        // way as a failed call.
                        throw new NullReferenceException("No result returned.");
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ExceptionHandled(Log, "Get plugin leases", e);
                }
            }

            // If every attempt failed, the callback is never invoked.
            if (result == null)
            {
                Log.WarnFormat($"Failed to reach plugin lease API.");
                return;
            }

            if (result.PluginLeases?.Plugin_Leases != null)
            {
                foreach (var pluginLease in result.PluginLeases.Plugin_Leases)
                {
                    if (pluginLease != null)
                    {
                        if (IsInvalidLicense(pluginLease))
                        {
                            Log.Info($"Invalid lease license for '{pluginLease.Plugin_Name}': {pluginLease.State}. Deleting.");
                            Log.Info($"Lease license start date: {pluginLease.Period_Start_At} end date: {pluginLease.Period_End_At}");
                            // The license file has one fixed path, so this deletion is not
                            // specific to the lease. Because leases are handled in order, a later
                            // lease can delete or overwrite the file written for an earlier one.
                            PluginPlanDataManager.Instance.DeletePluginLicense();
                        }
                        else if (IsPaidOffLicense(pluginLease))
                        {
                            Log.Info($"Fully paid license for '{pluginLease.Plugin_Name}': {pluginLease.State}. Deleting.");
                            Log.Info($"Lease license start date: {pluginLease.Period_Start_At} end date: {pluginLease.Period_End_At}");
                            PluginPlanDataManager.Instance.DeletePluginLicense();
                        }
                        else
                        {
                            // Leases that are neither invalid nor paid off get their license
                            // fetched; the file is rewritten only when license data comes back.
                            var licenseResponse = await _apiClient.GetPluginLeaseLicenseAsync(pluginLease.Uuid);
                            if (licenseResponse?.Data != null)
                            {
                                Log.Info($"Lease license updating for '{pluginLease.Plugin_Name}': {pluginLease.State}.");
                                await PluginPlanDataManager.Instance.UpdatePluginLicenseAsync(licenseResponse.Data);
                            }
                        }
                    }
                }

                // Invoked only when the lease list is present, after every lease has been
                // processed.
                updatePluginLeasesCallback?.Invoke(result.PluginLeases);
            }
        }

        public async Task GetPluginLeaseAsync(string leasePluginUuid, Action<PluginLease> updatePluginLeaseCallback)
        {
            // Runs the full refresh, including its license-file changes, and then passes on only
            // the lease with a matching Uuid, or null if there is none.
            await GetPluginLeasesAsync(leases => updatePluginLeaseCallback?.Invoke(leases?.Plugin_Leases?.FirstOrDefault(l => l.Uuid == leasePluginUuid)));
        }

        private static bool IsInvalidLicense(PluginLease pluginLease)
        {
            // State strings are compared exactly, so "Trialing" would not match. A trial counts as
            // invalid once its end time is at or before the current UTC time from TimeProvider.
            if (pluginLease.State == "trialing" && pluginLease.Period_End_At <= TimeProvider.Current.UtcNow)
            {
                return true;
            }
            if (pluginLease.State == "canceled")
            {
                return true;
            }
            
            return false;
        }

        private static bool IsPaidOffLicense(PluginLease pluginLease)
        {
            if (pluginLease.State == "paid-off")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the list of installed plugins using CLR
        /// </summary>
        /// <param name="updatePluginPlans"></param>
        public async Task GetInstalledPluginsAsync(Action<List<Plugin>> updatePluginPlans)
        {
            // The callback is called directly with no null check, so callers must supply one.
            var plugins = await MachineBusiness.LocatePluginPlans();
            updatePluginPlans(plugins);
        }

        public async Task GetPluginPlanDataAsync(string leasePluginUuid, Action<Uri> installPlugin)
        {
            var pluginUrl = await _apiClient.GetPluginLeaseUrlAsync(leasePluginUuid);

            if (pluginUrl.Data != null)
            {
                if (!string.IsNullOrEmpty(pluginUrl.Data?.Url))
                {
                    Log.Info($"Installing plugin from '{pluginUrl.Data.Url}'");

                    // Only a non-empty URL reaches installPlugin. A string that is not an absolute
                    // URI makes the Uri constructor throw before installPlugin is called.
                    installPlugin(new Uri(pluginUrl.Data.Url));
                }
            }
        }

        /// <summary>
        /// Gets the latest update version for the plugin lease
        /// </summary>
        /// <returns>The latest update version.</returns>
        public async Task<string> GetLatestPluginUpdateAsync(string leasePluginUuid)
        {
            // Get the plugin updates for this lease
            var pluginUpdates = await _apiClient.GetPluginLeaseUpdaters(leasePluginUuid);

            // Lastest version is the first item
            var latestVersion = pluginUpdates.Data?.Versions?.FirstOrDefault();

            // Logs and returns null when the response has no data or no versions.
            Log.Info($"Updating plugin lease to {latestVersion}");

            return latestVersion;
        }

        public async Task<string> GetPluginUpdaterUrlAsync(string uuid, string versionNumber)
        {
            var response = await _apiClient.GetPluginLeaseUpdaterUrl(uuid, versionNumber);
            // Null when the response carries no data.
            return response.Data?.Updater_url;
        }

        /// <summary>
        /// Uploads plugin report
        /// </summary>
        public async Task UploadPluginReport(string pluginName, string leaseUuid, string pluginFilePath)
        {
            await _apiClient.PostPluginReport(pluginName, leaseUuid, pluginFilePath);
        }

        #endregion
    }
}
