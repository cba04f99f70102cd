/*
 * Keeps an in-memory table of plugin plan entries keyed by lease UUID and manages one license file
 * under the local application data folder. Leases are registered through
 * GetPluginPlanData(PluginLease), which rebuilds the entry for that lease on each call.
 * UpdatePlugins then marks entries installed by matching locally found plugins by name, so leases
 * must be registered first or nothing matches. Lookups by plugin file path and installed checks
 * read the same dictionary. The dictionary has no locking.
 */
using log4net;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Holds the plugin plan data and manages the stored plugin license file.
    /// </summary>
    public class PluginPlanDataManager
    {
        protected static readonly ILog Log = LogManager.GetLogger("PluginPlanDataManager");

        #region Singleton

        public PluginPlanDataManager() { }

        /// <summary>
        /// A single shared instance that PluginPlanBusiness uses for its license writes and
        /// deletions.
        /// </summary>
        public static PluginPlanDataManager Instance = new PluginPlanDataManager();
        
        #endregion

        /// <summary>
        /// Contains no await, so it clears the table and completes synchronously.
        /// </summary>
        public async Task InitializePluginsDataAsync()
        {
            // Clear previous instance first before initializing new data instance
            _pluginData.Clear();
        }
        
        private readonly Dictionary<string, PluginPlanData> _pluginData = new Dictionary<string, PluginPlanData>();

        public PluginPlanData GetPluginPlanData(Plugin plugin)
        {
            // Returns the first entry whose FilePaths holds the plugin's path, or null if none
            // does.
            return _pluginData.Values.FirstOrDefault(p => p.FilePaths.Contains(plugin.FilePath));
        }

        public PluginPlanData GetPluginPlanData(PluginLease pluginLease)
        {
            var planStatus = GetLeaseState(pluginLease);
            var data = new PluginPlanData
            {
                Uuid = pluginLease.Uuid,
                Author = pluginLease.Plugin.Manufacturer.Name,
                ImagePath = pluginLease.Plugin.Thumbnail_Url,
                Name = pluginLease.Plugin_Name,
                PlanStatus = planStatus
            };
            // Only IsInstalled carries over from the old entry. Fields that UpdatePlugins sets,
            // such as Version and FilePaths, start again from the new object's defaults.
            if (_pluginData.ContainsKey(pluginLease.Uuid))
            {
                data.IsInstalled = _pluginData[pluginLease.Uuid].IsInstalled;
                _pluginData.Remove(pluginLease.Uuid);
            }

            _pluginData.Add(pluginLease.Uuid, data);
            return data;
        }

        private string GetLeaseState(PluginLease pluginLease)
        {
            // Other states are passed through in upper case, for example "canceled" becomes
            // "CANCELED". A null State throws here.
            var planStatus = pluginLease.State.ToUpper();
            switch (pluginLease.State.ToLower())
            {
                case "trialing":
                    planStatus = "ACTIVE";
                    break;
                case "paid-off":
                    planStatus = "OWNED";
                    break;
            }

            return planStatus;
        }


        /// <summary>
        /// Updates plugin status after lease associated with plugin is retrieved
        /// </summary>
        public void UpdatePlugins(List<Plugin> plugins)
        {
            // Distinct compares names exactly, so of two plugins both named "X" only the first
            // one's path is recorded. The lookup below then matches plan names case-insensitively.
            var pluginsDistinct = plugins.Distinct(new PluginNameComparer());
            foreach (var plugin in pluginsDistinct)
            {
                // Plugin clr and api matches using plugin name
                var key = _pluginData.Values.FirstOrDefault(p => p.Name.ToLower() == plugin.Name.ToLower());
                if (key != null)
                {
                    key.IsInstalled = true;
                    key.Version = plugin.Version;
                    key.FilePaths.Add(plugin.FilePath);
                }
            }
        }

        /// <summary>
        /// Updates the license stored in the local application data folder. Creates a new one, if it doesn't exist.
        /// </summary>
        public async Task UpdatePluginLicenseAsync(PluginLicense pluginLicense)
        {
            string folderPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\Jalsatro";
            string filePath = $@"{folderPath}\serum.lic";

            // An expired license deletes the file instead of writing it. This check uses
            // DateTime.UtcNow directly rather than TimeProvider.
            if (pluginLicense.Period_End_At < DateTime.UtcNow)
            {
                DeletePluginLicense();
            }
            else
            {
                // Invalid Base64 throws here, before any file is touched.
                var data = Convert.FromBase64String(pluginLicense.License);

                await Task.Run(async () =>
                {
                    try
                    {
                        File.WriteAllBytes(filePath, data);
                    }
                    catch (Exception e)
                    {
                        LogHelper.ExceptionHandled(Log, "License Write", e);

                        // Retries the write once after 2 s; a second failure is only logged and
                        // the task still completes normally.
                        await Task.Delay(2000);
                        try
                        {
                            File.WriteAllBytes(filePath, data);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.ExceptionHandled(Log, "License Write Retry", ex);
                        }
                    }
                });
            }
        }

        public void DeletePluginLicense()
        {
            string fileName = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\Jalsatro\serum.lic";

            try
            {
                // File.Delete does not throw when the file is absent; any other failure is logged
                // and swallowed.
                File.Delete(fileName);
            }
            catch (Exception e)
            {
                Log.Error($"Delete plugin license:", e);
            }
        }

        public bool IsPluginInstalled(PluginLease lease)
        {
            return _pluginData.Any(p => p.Value.Uuid == lease.Uuid && p.Value.IsInstalled == true);
        }
    }
}
