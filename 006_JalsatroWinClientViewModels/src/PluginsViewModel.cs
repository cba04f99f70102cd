/*
 * Keeps the plugin screen's list of leased and installed plugin plans up to date. Data arrives
 * through PluginPlanBusiness callbacks, is turned into PluginPlanData by PluginPlanDataManager and
 * lands in ActivePlans through AddOrUpdatePluginLease, which also flags an active Serum plan.
 * Refreshes are triggered by Initialize, network-availability changes, a 12-hour timer, system
 * clock changes, finished plugin downloads and mediator messages sent by PluginItemViewModel. Work
 * that touches the UI goes through the dispatcher stored by Initialize; before that call, it runs
 * on whichever thread raised it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using log4net;
using CommonServiceLocator;
using Microsoft.Win32;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Messages;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;


namespace Jalsatro.WinClient.ViewModels
{

    public class PluginsViewModel : BaseViewModel, IDisposable
    {
        private readonly PluginPlanBusiness _pluginPlanBusiness;
        private ObservableCollection<PluginItemViewModel> _activePlans = new ObservableCollection<PluginItemViewModel>();
        private readonly ObservableCollection<PluginUpdateItemViewModel> _updates = new ObservableCollection<PluginUpdateItemViewModel>();
        private readonly ObservableCollection<PluginItemViewModel> _ownedPlugins = new ObservableCollection<PluginItemViewModel>();
        private bool _isSerumPlanActive;
        /// <summary>
        /// Set only by Initialize. Handlers pass it along, so until Initialize runs, TryRunOnUi
        /// executes work inline and logs a warning.
        /// </summary>
        private Dispatcher UiThread;

        IApiClient _apiClient;

        public ObservableCollection<PluginItemViewModel> ActivePlans
        {
            get { return _activePlans; }
            set
            {
                if (value == _activePlans) return;
                _activePlans = value;
                OnPropertyChanged();
            }
        }
        public IEnumerable<PluginUpdateItemViewModel> Updates => _updates;
        public IEnumerable<PluginItemViewModel> OwnedPlugins => _ownedPlugins;
        public bool IsSerumPlanActive { get { return _isSerumPlanActive; } set { _isSerumPlanActive = value; OnPropertyChanged(); } }
        /// <summary>
        /// Resolved from the service locator on first access and cached after that.
        /// </summary>
        protected IApiClient ApiClient => _apiClient ?? (_apiClient = ServiceLocator.Current.GetInstance<IApiClient>());

        public DelegateCommand OpenPlugins { get; set; }
        public DelegateCommand LearnMore { get; set; }

        private DispatcherTimer refreshLeaseTimer = new DispatcherTimer();

        public PluginsViewModel(PluginPlanBusiness pluginPlanBusiness)
        {
            _pluginPlanBusiness = pluginPlanBusiness;
            OpenPlugins = new DelegateCommand(OnOpenPlugins, null);
            LearnMore = new DelegateCommand(OnLearnMore, null);

            var mediator = MediatorFactory.GetMediator();

            // The handler reads UiThread when the notification arrives, not at construction, and
            // fetches leases only when the network is available.
            ClientConnectionManager.Instance.Subscribe(async _ =>
            {
                if (ClientConnectionManager.Instance.IsNetworkAvailable)
                {
                    await GetPluginLeases(UiThread);
                }
            });

            // These messages come from PluginItemViewModel commands and from lease events; the
            // lease-type registration has no message name and is matched by the PluginLease
            // payload type.
            mediator.RegisterForMessage<string>("GetSerumLeasePlugin", OnPluginLeaseInstall);
            mediator.RegisterForMessage<PluginPlan>("GetSerumLeasePluginUpdate", OnPluginLeaseUpdateInstall);
            mediator.RegisterForMessage<string>("LeaseCanceled", OnUpdatePlugin);
            mediator.RegisterForMessage<string>("LeasePaidOff", OnUpdatePlugin);
            mediator.RegisterForMessage<PluginLease>(OnNewSerumLease);

            // Leases are fetched again every 12 hours while the dispatcher timer runs.
            refreshLeaseTimer.Interval = TimeSpan.FromHours(12);
            refreshLeaseTimer.Tick += RefreshLeaseTimer_Tick;
            refreshLeaseTimer.Start();

            SystemEvents.TimeChanged += OnTimeChanged;

            TransferManager.Instance.Removed += OnTransferRemoved;
        }

        private async void OnTransferRemoved(object sender, TransferManagerEventArgs e)
        {
            // Only the removal of a plugin download refreshes the installed list.
            if (e.Process is DownloadPluginProcess)
            {
                await GetInstalledPlugins(UiThread);
            }
        }

        private  async void OnTimeChanged(object sender, EventArgs e)
        {
            // Ignored when the user is signed out. When online, leases are fetched again; when
            // offline, the stored plugin license is deleted instead.
            if (!PersistableApplicationState.Instance.IsAuthenticated) return;
            if (ClientConnectionManager.Instance.IsNetworkAvailable)
            {
                try
                {
                    await GetPluginLeases(UiThread);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Clock change plugin check", ex);
                }
            }
            else
            {
                PluginPlanDataManager.Instance.DeletePluginLicense();
            }
        }

        private async void RefreshLeaseTimer_Tick(object sender, EventArgs e)
        {
            await GetPluginLeases(UiThread);
        }

        private async void OnPluginLeaseUpdateInstall(PluginPlan plan)
        {
            // The lease refresh is awaited before the updater URL, built from the plan's
            // UpdateVersion, is requested and downloaded.
            await UpdatePluginLease(plan.UUID);

            var url = await _pluginPlanBusiness.GetPluginUpdaterUrlAsync(plan.UUID, plan.UpdateVersion);
            TransferManager.Instance.DownloadPlugin(new Uri(url));
        }

        private async void OnUpdatePlugin(string uuid)
        {
            // Resolves PluginPlanBusiness from the service locator instead of using the injected
            // field. A null lease is ignored, and unlike UpdatePluginLease no report is uploaded
            // here.
            await ServiceLocator.Current.GetInstance<PluginPlanBusiness>().GetPluginLeaseAsync(uuid, (pluginLease) =>
            {
                if (pluginLease == null) return;
                var pluginPlanData = PluginPlanDataManager.Instance.GetPluginPlanData(pluginLease);
                AddOrUpdatePluginLease(pluginPlanData);
            });
        }

        private async void OnNewSerumLease(PluginLease lease)
        {
            await UpdatePluginLease(lease.Uuid);

            await GetInstalledPlugins(UiThread);
        }

        private async void OnPluginLeaseInstall(string leasePluginUuid)
        {
            await UpdatePluginLease(leasePluginUuid);

            await _pluginPlanBusiness.GetPluginPlanDataAsync(leasePluginUuid, (installUri) =>
            {
                TransferManager.Instance.DownloadPlugin(installUri);
            });
        }

        private async Task UpdatePluginLease(string leasePluginUuid)
        {
            await _pluginPlanBusiness.GetPluginLeaseAsync(leasePluginUuid, async (lease) =>
            {
                if (lease == null) return;
                var pluginPlanData = PluginPlanDataManager.Instance.GetPluginPlanData(lease);
                AddOrUpdatePluginLease(pluginPlanData);
                await UpdatePluginReport(pluginPlanData);
            });
        }

        private async Task UpdatePluginReport(PluginPlanData pluginPlanData)
        {
            if (pluginPlanData == null) return;

            // The report file is fixed at %LocalAppData%\Jalsatro\serum.esf and is uploaded only
            // when it exists, tagged with the plan's name and UUID.
            var reportFilePath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\Jalsatro\serum.esf";

            if(File.Exists(reportFilePath))
            await _pluginPlanBusiness.UploadPluginReport(pluginPlanData.Name, pluginPlanData.Uuid, reportFilePath);
        }

        private void OnLearnMore(object obj)
        {
            MixpanelManager.Instance.ClickedPromoAd(MixpanelManager.AdType.Serum, MixpanelManager.PromoSource.Plugins);
            $"{JalsatroServer.BaseUrl}/plugins/15493-serum-none-fl-vst-au-by-xfer-records".LaunchLink();
        }

        private void OnOpenPlugins(object obj)
        {
            $"{JalsatroServer.BaseUrl}/plugins/your-plugins".LaunchLink();
        }

        /// <summary>
        /// Always builds a fresh wrapper; the overload below replaces any equal entry.
        /// </summary>
        protected void AddOrUpdatePlan(PluginPlanData pluginPlanData)
        {
            AddOrUpdatePlan(new PluginItemViewModel(new PluginPlan(pluginPlanData)));
        }

        private void AddOrUpdatePlan(PluginItemViewModel pluginItemViewModel)
        {
            TryRunOnUi(() =>
            {
                // Removing before adding replaces an entry that has an equal Plan with the new
                // wrapper and moves it to the end of the list.
                if (ActivePlans.Contains(pluginItemViewModel))
                    ActivePlans.Remove(pluginItemViewModel);
                ActivePlans.Add(pluginItemViewModel);
                OnPropertyChanged(nameof(ActivePlans));
            });
        }

        private bool _isActivePlansVisible;
        public bool IsActivePlansVisible
        {
            get => _isActivePlansVisible;
            set
            {
                _isActivePlansVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _isOwnedPlansVisible;
        public bool IsOwnedPlansVisible
        {
            get => _isOwnedPlansVisible;
            set
            {
                _isOwnedPlansVisible = value;
                OnPropertyChanged();
            }
        }

        public async Task Initialize(Dispatcher uiThread)
        {
            // Clears both lists and stores the dispatcher before fetching. Leases are fetched
            // first, then installed plugins, and the installed-plugin step resets IsLoading.
            IsLoading = true;

            ActivePlans.Clear();
            _ownedPlugins.Clear();

            UiThread = uiThread;
            await GetPluginLeases(uiThread);
            await GetInstalledPlugins(uiThread);
        }

        private async Task GetInstalledPlugins(Dispatcher uiThread)
        {
            await _pluginPlanBusiness.GetInstalledPluginsAsync((plugins) =>
            {
                // The async lambda becomes an async void Action, so the dispatcher's work ends at
                // the lambda's first await. IsLoading is reset only after every plugin's update
                // check finishes. A null plugin list skips the loop and leaves IsOwnedPlansVisible
                // unchanged.
                TryRunOnUi(async () =>
                {
                    PluginPlanDataManager.Instance.UpdatePlugins(plugins);

                    if (plugins != null)
                        IsOwnedPlansVisible = true;

                    foreach (var plugin in plugins ?? Enumerable.Empty<Plugin>())
                    {
                        var pluginPlanData = PluginPlanDataManager.Instance.GetPluginPlanData(plugin);

                        if (pluginPlanData != null)
                        {
                            var uuid = pluginPlanData.Uuid;

                            var updateVersion = await _pluginPlanBusiness.GetLatestPluginUpdateAsync(uuid);

                            // The update URL and version are attached only when the server reports
                            // a version that differs from the installed one.
                            if (updateVersion != null && NeedUpdate(pluginPlanData.Version, updateVersion))
                            {
                                var url = await _pluginPlanBusiness.GetPluginUpdaterUrlAsync(uuid, updateVersion);
                                pluginPlanData.UpdateUrl = url;
                                pluginPlanData.UpdateVersion = updateVersion;
                            }

                            AddOrUpdatePluginLease(pluginPlanData);
                        }
                    }

                    IsLoading = false;
                }, "Get Installed Plugins", uiThread);

            });
        }

        /// <summary>
        /// Only updateVersion is normalized, and any difference counts, not just a newer version.
        /// Installed "2.16.1003" against "2.16.1003-alpha" gives false, while against "2.17.0" or
        /// an older "2.15.0" it gives true.
        /// </summary>
        private bool NeedUpdate(string version, string updateVersion)
        {
            // remove all characters that are not numeric or the decimal place.
            // example 2.16.1003-alpha is normalized to 2.16.1003
            string normalized = Regex.Replace(updateVersion, "[^0-9.]", "");
            // remove any additional white space for a more accurate comparison.
            return normalized.Trim() != version.Trim();
        }

        private async Task GetPluginLeases(Dispatcher uiThread)
        {
            await _pluginPlanBusiness.GetPluginLeasesAsync(pluginLeases =>
            {
                // The try covers scheduling the work and, when there is no dispatcher, the inline
                // part up to the first await; exceptions raised later inside the async lambda do
                // not reach this catch.
                try
                {
                    TryRunOnUi(async () =>
                    {
                        if (pluginLeases.Plugin_Leases != null)
                        {
                            await AddPluginLeases(pluginLeases);
                        }
                    }, "Add Plugin Lease", uiThread);
                }
                catch (Exception e)
                {
                    LogHelper.ExceptionHandled(Log, "Lease callback", e);
                }
            });
        }

        public async Task AddPluginLeases(PluginLeases pluginLeases)
        {
            // Leases are handled one at a time: null entries are skipped, and each report upload
            // is awaited before the next lease.
            foreach (var pluginLease in pluginLeases.Plugin_Leases)
            {
                if (pluginLease == null) continue;
                var pluginPlanData = PluginPlanDataManager.Instance.GetPluginPlanData(pluginLease);
                AddOrUpdatePluginLease(pluginPlanData);
                await UpdatePluginReport(pluginPlanData);
            }
        }

        private void AddOrUpdatePluginLease(PluginPlanData pluginPlanData)
        {
            if (pluginPlanData == null) return;

            // The match is a case-insensitive substring, so "Serum 2" also sets the flag; nothing
            // in this class sets it back to false.
            if (pluginPlanData.Name.ToLower().Contains("serum"))
            {
                IsSerumPlanActive = true;
            }
            AddOrUpdatePlan(pluginPlanData);
        }

        private void TryRunOnUi(Action action, string logAction = "Plugin")
        {
            TryRunOnUi(action, logAction, UiThread);
        }

        private void TryRunOnUi(Action action, string logAction, Dispatcher uiThread)
        {
            // With no dispatcher, the action runs synchronously on the calling thread; otherwise
            // BeginInvoke queues it and returns without waiting.
            if (uiThread == null)
            {
                Log.Warn($"Attempt to execute {logAction} with null UI Thread context.");
                action();
                return;
            }

            uiThread.BeginInvoke(action);
        }

        public void Dispose()
        {
            // SystemEvents.TimeChanged is a static event, so the handler has to be removed or the
            // event keeps this instance referenced.
            SystemEvents.TimeChanged -= OnTimeChanged;
        }

        public override void ViewShown()
        {
            // The promo view is recorded only when no Serum plan has been seen.
            if (!IsSerumPlanActive)
            {
                MixpanelManager.Instance.ViewedPromoAd(MixpanelManager.AdType.Serum, MixpanelManager.PromoSource.Plugins);
            }
        }
    }
}
