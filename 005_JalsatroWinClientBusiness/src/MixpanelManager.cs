/*
 * Reports client activity to Mixpanel through one lazily created shared instance. Each public
 * method builds an event from GetGlobalParams, adds its own properties, sends it with the tracker,
 * and may also update the user's profile through EngageSet or EngageIncrement. The login state set
 * by LoggedIn and cleared by LoggedOut decides whether events and profile updates carry a user id.
 * Every reporting method catches and logs its own exceptions, so analytics failures never reach
 * callers. The constructor looks up DAW versions and the public IP once, and every later event
 * reuses them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using Mixpanel.NET.Engage;
using Mixpanel.NET.Events;
using Jalsatro;
using Jalsatro.Api;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using BelreVel;
using CommonServiceLocator;
using log4net;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Wrapper around the Mixpanel .NET library that logs certain JalsatroClient events we are interested in.
    /// 
    /// This class is a singleton, access it through MixpanelManager.Instance
    /// </summary>
    public class MixpanelManager
    {
        #region private constructors, instance data and singleton stuff
        //our logging export
        private static readonly ILog Log = LogManager.GetLogger(typeof(MixpanelManager));
        //object instance for synchronization
        private static readonly object instanceLock = new object();
        //the singleton instance
        private static MixpanelManager instance;
        //Mixpanel tracker
        private MixpanelTracker tracker;

        /// <summary>
        /// Tagged only onto the Loaded Save, Promoted Revision and Added Revision Description
        /// events, as their "source" property.
        /// </summary>
        private const string Source = "client";

        //global properties attached to every event, also set by Login event
        private string currentUserId;
        /// <summary>
        /// Set together with currentUserId in LoggedIn and cleared in LoggedOut. GetGlobalParams
        /// sends these values only while currentUserId is non-null.
        /// </summary>
        private string currentMachineId;
        private string currentJalsatroUserName;

        /// <summary>
        /// Resolved from the service locator on first use and then cached; see WebClientFactory.
        /// </summary>
        private IFactory<Jalsatro.Interfaces.IWebClient> webClientFactory;

        /// <summary>
        /// The MixpanelManager singleton
        /// </summary>
        public static MixpanelManager Instance
        {
            get
            {
                // Every access takes the lock, so two threads reading Instance for the first time
                // cannot each build a tracker.
                lock (instanceLock)
                {
                    // If the constructor throws, instance stays null and the next access tries
                    // again.
                    if (instance == null)
                        try
                        {
                            instance = new MixpanelManager();
                        }
                        catch (Exception e)
                        {
                            // Wrapping in ApplicationException puts the original exception's text
                            // in the message and keeps it as the inner exception.
                            Log.Fatal("Mixpanel init error", e);
                            throw new ApplicationException("Mixpanel init: " + e, e);
                        }
                }
                return instance;
            }
        }

        /// <summary>
        /// Create singleton instance, fetching application data
        /// </summary>
        /// <exception cref="ApplicationException">if fetching version information fails</exception>
        internal MixpanelManager()
        {
            try
            {
                // The tracker keeps the key resolved here for the life of the instance, while
                // EngageSet and EngageIncrement resolve ApiKey again on each call.
                tracker = new MixpanelTracker(ApiKey);

                // Ableton is reported by ProductVersion and FL Studio by FileVersion; either is an
                // empty string when the application is not found.
                var abletonInfo = ExternalProcess.FindApplicationVersion(ExternalProcess.Ableton);
                AbletonVersion = abletonInfo != null ? abletonInfo.ProductVersion : string.Empty;

                // This needs the service locator configured before Instance is first read, because
                // WebClientFactory resolves through it.
                IpAddress = GetMyPublicIpAddress();

                var flStudioInfo = ExternalProcess.FindApplicationVersion(ExternalProcess.FlStudio);
                FlStudioVersion = flStudioInfo != null ? flStudioInfo.FileVersion : string.Empty;
            }
            catch (Exception e)
            {
                // A failure here leaves every later step in the try unrun: if the Ableton lookup
                // throws, IpAddress and FlStudioVersion stay null and are sent as null in every
                // event.
                Log.Error("MixPanel initialization failed.", e);
            }
        }
        #endregion

        public IFactory<Jalsatro.Interfaces.IWebClient> WebClientFactory
        {
            get
            {
                if (webClientFactory == null)
                {
                    // This is not locked. Its first use is in the constructor, which runs under
                    // instanceLock.
                    webClientFactory = ServiceLocator.Current.GetInstance<IFactory<Jalsatro.Interfaces.IWebClient>>();
                }
                return webClientFactory;
            }
        }

        public string IpAddress
        {
            get; private set;
        }
        /// <summary>
        /// The version of Ableton found by the last clien started, or null
        /// </summary>
        public string AbletonVersion { get; set; }
        /// <summary>
        /// The version of FL Studio found by the last clien started, or null
        /// </summary>
        public string FlStudioVersion { get; set; }
        /// <summary>
        /// The version of Cubase found by the last clien started, or null
        /// </summary>
        public string CubaseVersion { get; set; }
        /// <summary>
        /// The version of PreSonus found by the last clien started, or null
        /// </summary>
        public string PreSonusVersion { get; set; }

        internal string GetMyPublicIpAddress()
        {
            using (Jalsatro.Interfaces.IWebClient webClient = WebClientFactory.Create())
            {
                try
                {
                    string ipResponse = webClient.DownloadString("http://icanhazip.com");
                    if (!string.IsNullOrEmpty(ipResponse))
                    {
                        return ipResponse.Trim();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("IP address resolution failed.", e);
                }
                // Also reached when the download succeeds but returns null or an empty string.
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Sent as "WinClientVersion" on every event, and stays null until the host application
        /// sets it.
        /// </summary>
        public string Version { set; get; }

        /// <summary>
        /// API key to use.  Test apps may override this.
        /// </summary>
        protected string ApiKey
        {
            // Resolved in priority order: the MixpanelToken app setting, then a token chosen by
            // deployment environment, then the dev token.
            get
            {
                try {
                    // Overrides configuration
                    string configKey = ConfigurationManager.AppSettings["MixpanelToken"];
                    // A missing or empty setting falls through to environment detection.
                    if (!string.IsNullOrEmpty(configKey))
                    {
                        return configKey;
                    }

                    // Environment names other than "production" and "staging" fall through to the
                    // dev token below.
                    var deploymentEnvironment = DeploymentDetector.GetDeploymentEnvironment(); 
                    if(deploymentEnvironment == "production")
                    {
                        return "YOUR_MIXPANEL_PRODUCTION_TOKEN";
                    }
                    else if(deploymentEnvironment == "staging")
                    {
                        return "YOUR_MIXPANEL_STAGING_TOKEN";
                    }
                }
                catch (Exception e) 
                {
                    // Any failure reading config or detecting the environment also ends at the dev
                    // token.
                    Log.Error("Failed to resolve MixPanel API key. Falling back to default.", e);
                }

                // This is the dev environment token
                return "YOUR_MIXPANEL_DEV_TOKEN";
            }
        }

        #region public logging methods
        public void Opened()
        {
            try
            {
                var e = CreateEvent("Client opened");
                tracker.Track(e);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Client opened", e);
            }
        }

        /// <summary>
        /// The user fields are stored first so that the login event itself, and the profile update,
        /// already carry distinct_id and user_id.
        /// </summary>
        public void LoggedIn(string userId, string email, string machineId, string jalsatroUserName)
        {
            try
            {
                currentUserId = userId;
                currentMachineId = machineId;
                currentJalsatroUserName = jalsatroUserName;

                var e = CreateEvent("Client logged in");
                e.Properties.Add("$email", email);
                // "$email" and "mp_name_tag" are added on top of the global properties, which do
                // not contain either key.
                e.Properties.Add("mp_name_tag", jalsatroUserName);
                tracker.Track(e);

                // The profile update starts from a fresh copy of the global properties plus the
                // login time as ISO UTC. EngageSet then addresses it to the user id stored above.
                var profileSet = GetGlobalParams();
                profileSet.Add("Last client login", DateTime.Now.ToUTCInIsoFormat());
                profileSet.Add("$email", email);
                this.EngageSet(profileSet);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Client logged in", e);
            }
        }

        public void NewProjectCreated(string fileName, string absolutePath, string dawType)
        {
            try
            {
                var e = CreateEvent("New project record created");
                e.Properties.Add("filename", fileName);
                e.Properties.Add("absolutePath", absolutePath);
                e.Properties.Add("daw", dawType);
                tracker.Track(e);

                // Engage increment adds 1 to the profile's "Project count" rather than overwriting
                // it.
                var countIncrementOne = new Dictionary<string, object>();
                countIncrementOne.Add("Project count", 1);
                this.EngageIncrement(countIncrementOne);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: New project record created", e);
            }
        }

        public void AuthenticationSucceeded(string login)
        {
            try
            {
                var e = CreateEvent("Authentication succeeded");
                e.Properties.Add("login", login);
                tracker.Track(e);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Authentication succeeded", e);
            }
        }

        public void AuthenticationFailed(string login, string reason, int httpCode)
        {
            try
            {
                var e = CreateEvent("Authentication failed");
                e.Properties.Add("login", login);
                e.Properties.Add("reason", reason);
                e.Properties.Add("http code", httpCode);
                tracker.Track(e);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Authentication failed", e);
            }
        }

        /// <summary>
        /// The event and profile update are sent before the ids are cleared, so the log-out is
        /// still attributed to the user who is leaving.
        /// </summary>
        public void LoggedOut(string machineId)
        {
            try
            {
                var e = CreateEvent("Client logged out");
                tracker.Track(e);

                var profileSet = GetGlobalParams();
                profileSet.Add("Last client log out", DateTime.Now.ToUTCInIsoFormat());
                this.EngageSet(profileSet);

                // After this, events go out without distinct_id, user_id, MachineId or $username
                // until the next LoggedIn.
                currentUserId = null;
                currentMachineId = null;
                currentJalsatroUserName = null;
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Client logged out", e);
            }
        }

        /// <summary>
        /// Sends the save event, then sets "Last save at" and the sync preference on the profile,
        /// then adds 1 to "Save count".
        /// </summary>
        public void SavedProject(string userName, Jalsatro.PersistedRevision revision, bool newProject, string dawType, string owner, string syncPreference)
        {
            try
            {
                var e = CreateEvent("Saved Project");
                e.Properties.Add("project_uuid", revision.ProjectUuid);
                e.Properties.Add("revision_uuid", revision.RevisionUuid);
                e.Properties.Add("new_project", newProject);
                e.Properties.Add("daw", dawType);
                // is_project_creator is sent only when the owner is known. The comparison is
                // ordinal and case-sensitive, so "Bob" and "bob" count as different users.
                if (!string.IsNullOrEmpty(owner))
                {
                    e.Properties.Add("is_project_creator", userName == owner);
                }
                tracker.Track(e);

                var profileSet = GetGlobalParams();
                profileSet.Add("Last save at", DateTime.Now.ToUTCInIsoFormat());
                profileSet.Add("User Sync Preference", syncPreference);
                this.EngageSet(profileSet);

                var countIncrementOne = new Dictionary<string, object>();
                countIncrementOne.Add("Save count", 1);
                this.EngageIncrement(countIncrementOne);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Saved Project", e);
            }
        }

        public void UploadSuccessful(string fileName, string fileType, string projectName, Guid project, Guid revision, string dawType)
        {
            try
            {
                var e = CreateEvent("Upload Successful");
                e.Properties.Add("project_name", projectName);
                e.Properties.Add("project_uuid", project);
                e.Properties.Add("revision_uuid", revision);
                e.Properties.Add("filename", fileName);
                e.Properties.Add("filetype", fileType);
                e.Properties.Add("daw", dawType);
                tracker.Track(e);
            }
            catch (Exception e1)
            {
                Log.Error("MixPanel event failed: Upload Successful", e1);
            }
        }

        public void RemotelyOpenedJalsatroFolder()
        {
            try
            {
                var e = CreateEvent("Remotely opened the jalsatro folder");
                tracker.Track(e);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Remotely opened the jalsatro folder", e);
            }
        }

        /// <summary>
        /// The Guids are added as Guid objects; how they are serialized is left to the Mixpanel
        /// library.
        /// </summary>
        public void LoadingSaveFromWeb(string userId, Guid projectUuid, Guid revisionUuid, string dawType)
        {
            try
            {
                var props = CreateEvent("Loaded Save");
                props.Properties.Add("source", Source);

                // While someone is logged in, the global properties already hold user_id, so the
                // logged-in id wins and the userId parameter is ignored.
                if (!props.Properties.ContainsKey("user_id"))
                {
                    props.Properties.Add("user_id", userId);
                }
                props.Properties.Add("project_uuid", projectUuid);
                props.Properties.Add("revision_uuid", revisionUuid);
                props.Properties.Add("daw", dawType);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Loaded Save", e);
            }
        }

        public void ErrorMissingSampleFile(Guid projectUuid, Guid revisionUuid, string[] missingSampleFiles, string userId = null)
        {
            try
            {
                var props = CreateEvent("ERROR MISSING SAMPLE FILES");

                // This branch runs only when the global properties lack user_id: the user is
                // logged out, or GetGlobalParams fell back to an empty dictionary. In that second
                // case currentUserId can still supply the id when userId is null.
                if (!props.Properties.ContainsKey("user_id"))
                {
                    props.Properties.Add("user_id", userId ?? currentUserId);
                }
                // The whole array is sent as a single property value.
                props.Properties.Add("missing_sample_files", missingSampleFiles);
                props.Properties.Add("project_uuid", projectUuid);
                props.Properties.Add("revision_uuid", revisionUuid);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: ERROR MISSING SAMPLE FILES", e);
            }
        }

        public void PromotedRevisionPosted(Guid projectUuid, Guid revisionUuid, string dawType, bool isProjectCreator)
        {
            try
            {
                var props = CreateEvent("Promoted Revision");
                props.Properties.Add("source", Source);
                props.Properties.Add("project_uuid", projectUuid);
                props.Properties.Add("revision_uuid", revisionUuid);
                props.Properties.Add("daw", dawType);
                props.Properties.Add("is_project_creator", isProjectCreator);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Promoted Revision", e);
            }
        }

        public void RevisionDescriptionAdded(Guid projectUuid, Guid revisionUuid, string dawType, bool isProjectCreator)
        {
            try
            {
                var props = CreateEvent("Added Revision Description");
                props.Properties.Add("source", Source);
                props.Properties.Add("project_uuid", projectUuid);
                props.Properties.Add("revision_uuid", revisionUuid);
                props.Properties.Add("daw", dawType);
                props.Properties.Add("is_project_creator", isProjectCreator);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Added Revision Description", e);
            }
        }

        public void DawNotFound(ISupportedApplication daw)
        {
            try
            {
                var props = CreateEvent("DAW Not Found");
                props.Properties.Add("daw", daw.ReportingIdentifier);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: DAW Not Found", e);
            }
        }

        /// <summary>
        /// Shares its event name with ExternalProjectChanged. The two differ in the "New project"
        /// flag and in which profile counter they increment.
        /// </summary>
        public void ExternalProjectCreated(string dawType)
        {
            try {
                var props = CreateEvent("Saved Project Outside Jalsatro");
                props.Properties.Add("daw", dawType);
                props.Properties.Add("New project", true);
                tracker.Track(props);

                var countIncrementOne = new Dictionary<string, object>();
                countIncrementOne.Add("New projects outside of Jalsatro", 1);
                this.EngageIncrement(countIncrementOne);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Saved Project Outside Jalsatro", e);
            }
        }

        public void ExternalProjectChanged(string dawType)
        {
            try {
                var props = CreateEvent("Saved Project Outside Jalsatro");
                props.Properties.Add("daw", dawType);
                props.Properties.Add("New project", false);
                tracker.Track(props);

                var countIncrementOne = new Dictionary<string, object>();
                countIncrementOne.Add("Saves outside of Jalsatro", 1);
                this.EngageIncrement(countIncrementOne);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Saved Project Outside Jalsatro", e);
            }
        }

        public void ProjectNotSynced()
        {
            try {
                var props = CreateEvent("Don't Sync Project");
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Don't Sync Project", e);
            }
        }

        public void SyncPreferenceChanged(string syncPref)
        {
            try {
                var props = CreateEvent("User Sync Preference Changed");
                props.Properties.Add("value", syncPref);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: User Sync Preference Changed", e);
            }
        }

        private MixpanelEvent CreateEvent(string eventName)
        {
            // Every event starts from a freshly built global-property dictionary, so changes to
            // the login state show up on the next event.
            var @event = new MixpanelEvent(eventName, GetGlobalParams());
            return @event;
        }

        private IDictionary<string, object> GetGlobalParams()
        {
            try
            {
                // Strips the prefix and the space after it. For example, "Microsoft Windows 10
                // Pro" gives Substring(18), which is "10 Pro".
                var osVersion = Diagnostics.ModernOSVersion;
                if (osVersion.StartsWith("Microsoft Windows"))
                {
                    osVersion = osVersion.Substring("Microsoft Windows".Length + 1);
                }

                // If the current identity is null, an empty username is sent.
                var identity = WindowsIdentity.GetCurrent();

                var dict = new Dictionary<string, object>
                {
                    { "WinClientVersion", Version},
                    { "Windows Version", osVersion},
                    { "Ableton Version", AbletonVersion},
                    { "FL Version", FlStudioVersion},
                    { "Windows Username", identity == null ? "" : identity.Name },
                    { "$os", "Windows" },
                    { "ip", this.IpAddress }, // $ip prop not supported, it's dropped by Mixpanel
                    { "$os_version", osVersion }
                };

                // Identity keys are added only while logged in. distinct_id is what ties the event
                // to the user's Mixpanel profile.
                if (currentUserId != null)
                {
                    dict.Add("distinct_id", currentUserId);
                    dict.Add("user_id", currentUserId);
                    dict.Add("MachineId", currentMachineId);
                    dict.Add("$username", currentJalsatroUserName);
                }
                return dict;
            }
            catch(Exception e)
            {
                Log.Error("Could not resolve global parameters.", e);
                // Events still go out with an empty property set, so no version, OS or user fields
                // are attached.
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// A new engage client is built on each call with the ApiKey resolved now, and the update
        /// goes to whatever currentUserId holds at that moment.
        /// </summary>
        private void EngageSet(IDictionary<string, object> dict)
        {
            try
            {
                var engage = new MixpanelEngage(this.ApiKey);
                engage.Set(this.currentUserId, dict);
            }
            catch (Exception e) {
                Log.Error("MixPanel engage set failed.", e);
            }
        }

        private void EngageIncrement(IDictionary<string, object> dict)
        {
            try
            {
                var engage = new MixpanelEngage(this.ApiKey);
                engage.Increment(this.currentUserId, dict);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel engage increment failed.", e);
            }
        }
        #endregion

        public void AutoSyncPreferenceChanged(bool value)
        {
            try
            {
                var props = CreateEvent("User Auto Sync Preference Changed");
                props.Properties.Add("value", value);
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: User Auto Sync Preference Changed", e);
            }
        }

        public enum AdType
        {
            Serum, Sounds
        }

        /// <summary>
        /// Every value other than Serum maps to "sounds", including integers cast to AdType that
        /// name no member.
        /// </summary>
        public static string GetAdTypeReportString(AdType type)
        {
            switch (type)
            {
                case AdType.Serum:
                    return "serum";
                default:
                    return "sounds";
            }
        }

        public enum PromoSource
        {
            Plugins, Sounds
        }

        /// <summary>
        /// Every value other than Plugins maps to "client sounds tab".
        /// </summary>
        public static string GetPromoSourceReportString(PromoSource source)
        {
            switch (source)
            {
                case PromoSource.Plugins:
                    return "client plugins tab";
                default:
                    return "client sounds tab";
            }
        }

        // Promo ad interactions

        public void ViewedPromoAd(AdType type, PromoSource source)
        {
            try
            {
                var props = CreateEvent("Viewed Jalsatro promo ad");
                props.Properties.Add("content_type", GetAdTypeReportString(type));
                props.Properties.Add("promo_source", GetPromoSourceReportString(source));
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Viewed Jalsatro promo ad", e);
            }
        }

        public void ClickedPromoAd(AdType type, PromoSource source)
        {
            try
            {
                var props = CreateEvent("Clicked Jalsatro promo ad");
                props.Properties.Add("content_type", GetAdTypeReportString(type));
                props.Properties.Add("promo_source", GetPromoSourceReportString(source));
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Clicked Jalsatro promo ad", e);
            }
        }

        public void ScanStarted()
        {
            try
            {
                var props = CreateEvent("Started Windows system scan");
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Started Windows system scan", e);
            }
        }

        public void ScanCompleted(int projectsFound, TimeSpan runDuration, long bytesScanned, int filesScanned, IEnumerable<string> drivesScanned)
        {
            try
            {
                var props = CreateEvent("Completed system scan");
                props.Properties.Add("found", projectsFound);
                // Formatted with up to two decimals in the current culture. For example, 12.3456
                // seconds gives "12.35" and 3 seconds gives "3".
                props.Properties.Add("durationSec", runDuration.TotalSeconds.ToString("0.##"));
                props.Properties.Add("files", filesScanned);
                // Integer division truncates twice. For example, 5,500,000 bytes becomes 5,371 KB
                // and then 5 MB.
                props.Properties.Add("mb", bytesScanned / 1024 / 1024);
                // Enumerates the sequence only to count it, so a lazy sequence is run here.
                props.Properties.Add("drives", drivesScanned.Count());
                tracker.Track(props);
            }
            catch (Exception e)
            {
                Log.Error("MixPanel event failed: Completed system scan", e);
            }
        }
    }
}
