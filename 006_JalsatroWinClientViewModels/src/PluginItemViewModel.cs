/*
 * Wraps a PluginPlan for display, exposing its fields as read-only properties. Its commands either
 * hand the plan to PluginsViewModel through the shared mediator or open a server page in the
 * browser. Only plans named "serum" (any case) take the mediator path for install and update.
 * Equality and the hash code follow the wrapped Plan, which lets PluginsViewModel replace an
 * existing list entry with a new wrapper for the same plan.
 */
using System;
using System.IO;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.ViewModels
{
    public class PluginItemViewModel: PluginItemViewModelBase
    {
        public PluginPlan Plan { get; }
        public string PlanImage => Plan.Image;
        public string PlanName => Plan.Name;
        public string PlanAuthor => Plan.Author;
        public string PlanStatus => GetPlanStatus(Plan.Status);
        public bool IsPlanInstalled => Plan.IsInstalled;
        public string PlanVersion => Plan.Version;
        public string PlanInstallUrl => Plan.InstallUrl;
        public string PlanUpdateUrl => Plan.UpdateUrl;
        public string UpdateVersion => Plan.UpdateVersion;

        /// <summary>
        /// Read on each use, so it follows the current JalsatroServer.BaseUrl.
        /// </summary>
        private string _baseUrl => Jalsatro.Network.JalsatroServer.BaseUrl;

        /// <summary>
        /// Gives the folder that holds the installed file, or null when no installation path is
        /// recorded; ShowInFileExplorer opens this folder.
        /// </summary>
        public string PlanInstallationDirectory => !string.IsNullOrWhiteSpace(Plan.InstallationPath) ? Path.GetDirectoryName(Plan.InstallationPath) : null;
        public DelegateCommand ActivePlanConfig { get; set; }
        public DelegateCommand ActivePlanInstall { get; set; }
        public DelegateCommand ActivePlanUpdate { get; set; }
        public DelegateCommand ShowInFileExplorer { get; set; }

        public PluginItemViewModel(PluginPlan plan)
        {
            Plan = plan;
            ActivePlanConfig = new DelegateCommand(OnActivePlanConfig, null);
            ActivePlanInstall = new DelegateCommand(OnActivePlanInstall, null);
            ActivePlanUpdate = new DelegateCommand(OnActivePlanUpdate, null);
            ShowInFileExplorer = new DelegateCommand(OnShowInFileExplorer, null);
        }

        private void OnActivePlanUpdate(object obj)
        {
            // Sends the whole plan because PluginsViewModel needs both its UUID and its
            // UpdateVersion to request the updater URL.
            if (PlanName.ToLower() == "serum")
            {
                _mediator.BroadcastMessage("GetSerumLeasePluginUpdate", Plan);
            }
            else
            {
                $"{_baseUrl}/plugins/install/serum".LaunchLink();
            }
        }

        private void OnShowInFileExplorer(object obj)
        {
            new ProcessStarter().StartProcess(PlanInstallationDirectory);
        }

        private void OnActivePlanInstall(object obj)
        {
            if (PlanName.ToLower() == "serum")
            {
                // Only the UUID is sent; PluginsViewModel refreshes the lease and then downloads
                // from the install URI it gets back.
                _mediator.BroadcastMessage("GetSerumLeasePlugin", Plan.UUID);
            }
            else
            {
                $"{_baseUrl}/plugins/install/serum".LaunchLink();
            }
        }

        private void OnActivePlanConfig(object obj)
        {
            if (PlanName.ToLower() == "serum")
            {
                $"{_baseUrl}/plugins/plans/serum".LaunchLink();
            }
            else
            {
                $"{_baseUrl}/plugins/plans/serum".LaunchLink();
            }
        }

        private string GetPlanStatus(string status)
        {
            // Example: "pending-cancelation" in any case becomes "CANCELLED", and "active" becomes
            // "ACTIVE".
            return status.ToLower() == "pending-cancelation" ? "CANCELLED" : status.ToUpper();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PluginItemViewModel))
                return false;
            return Equals((PluginItemViewModel)obj);
        }

        protected bool Equals(PluginItemViewModel other)
        {
            return object.Equals(Plan, other.Plan);
        }

        public override int GetHashCode()
        {
            // Returns 0 for a null Plan, which matches Equals, since object.Equals treats two null
            // Plans as equal.
            return Plan?.GetHashCode() ?? 0;
        }
    }

    public class PluginItemViewModelBase:BaseViewModel
    {
        protected readonly Courier.Mediator _mediator;
        public PluginItemViewModelBase()
        {
            // The mediator is fetched once for each item, when the item is constructed.
            _mediator = MediatorFactory.GetMediator();

        }
    }

}
