/*
 * Keeps one PubNub subscription alive for the user and turns incoming JSON messages into typed
 * messages broadcast through a Courier mediator. Connect stores the keys and runs InternalConnect,
 * which drops any previous proxy, builds a new one from PubnubFactory, attaches handlers and
 * awaits the proxy's connect. A failed connect or a critical error starts Recover, which retries
 * InternalConnect every five seconds on a timer until one succeeds and the timer is disposed.
 * Concurrent Connect calls share one pending TaskCompletionSource, and an interlocked flag keeps
 * timer ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PubNubMessaging.Core;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.WinClient.Extensions;
using Newtonsoft.Json.Linq;
using Courier;

namespace Jalsatro.WinClient.Pubnub
{
    public class PubnubClient
    {
        private readonly Mediator _mediator;
        private IPubnubProxy _pubnubProxy;

        private string _subscribeKey;
        private string _userChannel;
        private Timer _recoveryTimer;
        /// <summary>
        /// Either 0 or 1. It is swapped with Interlocked.Exchange so that a tick firing while an
        /// earlier tick is still awaiting InternalConnect returns at once.
        /// </summary>
        private int _recoveryTickRunning;
        private string _machineId;

        /// <summary>
        /// Top-level keys of the first array element that select a message kind.
        /// MessageReceivedHandler looks each one up by name.
        /// </summary>
        private const string OpenProjectPattern = "desktop_rev_manifest_load";
        private const string ReUploadProjectPattern = "reupload_msg";
        private const string NotificationPattern = "notification_msg";
        private const string PremiumSamplePattern = "premium_sample_dl";
        private const string PremiumSampleCollectionPattern = "premium_sample_collection_dl";
        private const string PluginLeasePattern = "new_plugin_lease";
        private const string PluginLeaseCancellationPattern = "completed_plugin_lease_cancellation";
        private const string PluginLeasePendingCancellationPattern = "pending_plugin_lease_cancellation";
        private const string PluginLeasePaidOffPattern = "plugin_lease_paid_off";

        ///<summary>
        /// Tracks if a connection is established or trying to establish connection.
        ///</summary>
        public bool IsConnected { get; private set; }

        ///<summary>
        /// Tracks if connect or disconnect used by underlying proxy.
        ///</summary>
        public bool IsTransitioning { get; private set; }

        /// <summary>
        /// True from the start of Recover until a connect succeeds. It stops Recover from creating
        /// a second timer and stops InternalConnect from restarting recovery.
        /// </summary>
        public bool IsRecovering { get; private set; }

        /// <summary>
        /// IDs taken from the second array element of each message, each stored once. Entries are
        /// never removed in this class.
        /// </summary>
        private readonly List<string> _receivedMessageIds = new List<string>(); 

        public PubnubClient(Mediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Does nothing if recovery is already running. Otherwise it marks the client as
        /// transitioning and recovering, drops the current proxy, and starts a timer that fires at
        /// once and then every 5000 ms, each tick trying InternalConnect.
        /// </summary>
        private void Recover()
        {
            if (IsRecovering)
            {
                return;
            }

            ////uses a timer to try to reconnect to pubnub in the case where the connecction was... disconnected :/
            IsTransitioning = true;
            IsRecovering = true;
            // Disconnect clears IsConnected, so the retries start from a disconnected state.
            Disconnect();

            _recoveryTimer = new Timer(async state =>
            {
                // Exchange returns the old value. A 1 means a previous tick is still running, so
                // this tick skips. The finally block resets the flag even if InternalConnect
                // throws.
                if (Interlocked.Exchange(ref _recoveryTickRunning, 1) == 1)
                {
                    return;
                }

                try
                {
                    await InternalConnect();
                }
                finally
                {
                    Interlocked.Exchange(ref _recoveryTickRunning, 0);
                }
            }, null, 0, 5000);
        }

        /// <summary>
        /// Non-null while a Connect call is running. Later callers await its task and return, so
        /// their own keys and machine id are ignored.
        /// </summary>
        private TaskCompletionSource<bool> _connecting;
        public async Task Connect(string subscribeKey, string userChannel, string machineId)
        {
            if (_connecting != null)
            {
                await _connecting.Task;
                return;
            }

            _connecting = new TaskCompletionSource<bool>();

            _subscribeKey = subscribeKey;
            _userChannel = userChannel;
            _machineId = machineId;

            await InternalConnect();

            // The result is IsConnected after the attempt. A false result does not end things,
            // because InternalConnect has already started recovery, which keeps retrying. Clearing
            // the field lets a later Connect start fresh.
            _connecting.SetResult(IsConnected);
            _connecting = null;
        }

        /// <summary>
        /// Creates a new proxy every time, so handlers are attached to that proxy only; any earlier
        /// proxy is dropped first, so on failure IsConnected is false.
        /// </summary>
        private async Task InternalConnect()
        {
            try
            {
                Disconnect();
                _pubnubProxy = PubnubFactory.GetPubnubProxy();
                _pubnubProxy.MessageReceived += MessageReceivedHandler;
                _pubnubProxy.ErrorReceived += ErrorReceivedHandler;
                // The await can take up to the proxy's own connect timeout. Any exception here or
                // from the factory is logged by the catch block below.
                var connected = await _pubnubProxy.Connect(_subscribeKey, _userChannel, _machineId);
                IsConnected = connected;
            }
            catch (Exception exception)
            {
                LogHelper.ExceptionHandled(Log, "Pubnub connect", exception);
            }
            finally
            {
                // On success this ends any recovery and disposes its timer. When it runs inside a
                // recovery tick, that stops further ticks.
                if (IsConnected)
                {
                    IsRecovering = false;
                    IsTransitioning = false;

                    if (_recoveryTimer != null)
                    {
                        _recoveryTimer.Dispose();
                        _recoveryTimer = null;
                    }
                }
                else if (!IsConnected && !IsRecovering)
                {
                    // A failure outside recovery starts it. A failure during recovery leaves the
                    // running timer to try again on its next tick.
                    Recover();
                }
            }
        }

        /// <summary>
        /// Logs every error that carries details, then restarts the connection only for critical
        /// severity. Non-critical errors are only logged.
        /// </summary>
        private void ErrorReceivedHandler(object sender, PubnubErrorEventArgs e)
        {
            if (e.Error == null)
            {
                return;
            }

            LogHelper.NetworkOperationDetail(
                Log, "Error received", "Pubnub", e.Error.IsDotNetException
                    ? e.Error.DetailedDotNetException.ToString()
                    : e.Error.Message);

            if (e.Error.Severity != PubnubErrorSeverity.Critical)
            {
                return;
            }

            Recover();
        }

        /// <summary>
        /// Expects a JSON array whose first element is an object keyed by message kind and whose
        /// optional second element is a message ID. The project-open, notification and reupload
        /// kinds are checked first and each returns after broadcasting, so the remaining keys are
        /// skipped. The premium sample and plugin lease kinds do not return, so several of them in
        /// one object are each broadcast.
        /// </summary>
        private void MessageReceivedHandler(object sender, PubnubMessageEventArgs e)
        {
            LogHelper.NetworkOperationDetail(Log, "Message received", "Pubnub", e.Message);

            // Parsing happens outside any try block, so a message that is not a JSON array throws
            // out of the handler.
            var parent = Newtonsoft.Json.Linq.JArray.Parse(e.Message);
            var data = parent[0];

            var desktopRevMsg = data[OpenProjectPattern];
            var notificationMsg = data[NotificationPattern];
            var reuploadMsg = data[ReUploadProjectPattern];
            var premiumSampleDownloadMsg = data[PremiumSamplePattern];
            var premiumSampleCollectionDownloadMsg = data[PremiumSampleCollectionPattern];
            var pluginLeaseMsg = data[PluginLeasePattern];
            var pluginLeaseCancellationMsg = data[PluginLeaseCancellationPattern];
            var pluginLeasePendingCancellationMsg = data[PluginLeasePendingCancellationPattern];
            var pluginLeasePaidOffMsg = data[PluginLeasePaidOffPattern];

            try
            {
                // ElementAtOrDefault returns null when the array has only one element, so messages
                // without an ID skip this block. A failure while reading the ID is only logged.
                var messageId = parent.ElementAtOrDefault(1);
                if (messageId != null)
                {
                    var messageIdString = messageId.Value<string>();
                    if (!_receivedMessageIds.Contains(messageIdString))
                    {
                        _receivedMessageIds.Add(messageIdString);
                    }
                }
            }
            catch (Exception exception)
            {
                LogHelper.ExceptionHandled(Log, "Pubnub message ID", exception);
            }
            
            if (desktopRevMsg != null)
            {
                var parentUuid = new Guid?();
                // The string is checked first so that an empty parent_uuid leaves ParentUuid null
                // rather than Guid.Empty.
                if (!string.IsNullOrEmpty(desktopRevMsg["parent_uuid"].Value<string>()))
                {
                    parentUuid = desktopRevMsg.GetGuidSafe("parent_uuid");
                }

                var projectInfo = new ProjectInfo
                {
                    Collaboration = desktopRevMsg["collaboration"].Value<bool>(),
                    ParentUuid = parentUuid,
                    Path = desktopRevMsg["path"].Value<string>(),
                    ProjectUuid = desktopRevMsg.GetGuidSafe("project_uuid"),
                    RevisionUuid = desktopRevMsg.GetGuidSafe("revision_uuid"),
                    Url = desktopRevMsg["url"].Value<string>(),
                    Username = desktopRevMsg["username"].Value<string>()
                };

                var projectTypeMessage = desktopRevMsg["project_type"];

                // project_type is optional. Without it, ProjectType keeps whatever default
                // ProjectInfo gives it.
                if (projectTypeMessage != null)
                {
                    projectInfo.ProjectType = projectTypeMessage.Value<string>().AsProjectType();
                }
                
                _mediator.BroadcastMessage(projectInfo);
                return;
            }

            if (notificationMsg != null)
            {
                // For notifications, the other fields sit beside the notification key on the same
                // object, not inside it. A missing project_type becomes an empty string.
                var typeMsg = data["project_type"];

                var notificationInfo = new NotificationInfo
                {
                    Message = notificationMsg.Value<string>(),
                    ProjectUuid = data.GetGuidSafe("project_uuid"),
                    RevisionUuid = data.GetGuidSafe("revision_uuid"),
                    Url = data["url"].Value<string>(),
                    ProjectType = typeMsg != null ? typeMsg.Value<string>() : string.Empty
                };

                _mediator.BroadcastMessage(notificationInfo);
                return;
            }

            if (reuploadMsg != null)
            {
                var reuploadProjectInfo = new ReuploadProjectInfo
                {
                    ProjectUuid = reuploadMsg.GetGuidSafe("project_uuid")
                };
              
                _mediator.BroadcastMessage(reuploadProjectInfo);
                return;
            }

            if (premiumSampleDownloadMsg != null)
            {
                var filehash = premiumSampleDownloadMsg["file_hash"];
                var ps = new PremiumSample
                {
                    FileHash = filehash.Value<string>()
                };
                // Premium sample and plugin lease messages are broadcast through the mediator from
                // MediatorFactory, not the injected _mediator.
                var mediator = MediatorFactory.GetMediator();
                mediator.BroadcastMessage(ps);
            }

            if (premiumSampleCollectionDownloadMsg != null)
            {
                // Builds one PremiumSample per entry in file_hashes and broadcasts them together
                // as a single list message.
                IEnumerable<PremiumSample> filehashes = premiumSampleCollectionDownloadMsg["file_hashes"].Select(sampleHash => new PremiumSample {FileHash = sampleHash.Value<string>()}).ToList();

                var mediator = MediatorFactory.GetMediator();
                mediator.BroadcastMessage(filehashes);
            }

            if (pluginLeaseMsg != null)
            {
                var pluginLeaseUuid = pluginLeaseMsg["plugin_lease_uuid"];

                var pluginLease = new PluginLease
                {
                    Uuid = pluginLeaseUuid.Value<string>()
                };

                var mediator = MediatorFactory.GetMediator();
                mediator.BroadcastMessage(pluginLease);
            }

            if (pluginLeaseCancellationMsg != null)
            {
                var pluginLeaseUuid = pluginLeaseCancellationMsg["plugin_lease_uuid"].Value<string>();
                var mediator = MediatorFactory.GetMediator();
                // Completed and pending cancellations are both broadcast under the name
                // "LeaseCanceled" with the lease UUID string, so receivers get the same name and
                // payload for either.
                mediator.BroadcastMessage("LeaseCanceled", pluginLeaseUuid);
            }

            if (pluginLeasePendingCancellationMsg != null)
            {
                var pluginLeaseUuid = pluginLeasePendingCancellationMsg["plugin_lease_uuid"].Value<string>();
                var mediator = MediatorFactory.GetMediator();
                mediator.BroadcastMessage("LeaseCanceled", pluginLeaseUuid);
            }

            if (pluginLeasePaidOffMsg != null)
            {
                var pluginLeaseUuid = pluginLeasePaidOffMsg["plugin_lease_uuid"].Value<string>();
                var mediator = MediatorFactory.GetMediator();
                // A paid-off lease is broadcast as "LeasePaidOff" with the lease UUID string.
                mediator.BroadcastMessage("LeasePaidOff", pluginLeaseUuid);
            }
        }

        /// <summary>
        /// Returns at once when there is no proxy. Otherwise it asks the proxy to disconnect,
        /// detaches both handlers so late callbacks from the old proxy no longer reach this client,
        /// and drops the reference.
        /// </summary>
        public void Disconnect()
        {
            if (_pubnubProxy == null)
            {
                return;
            }

            _pubnubProxy.Disconnect();
            _pubnubProxy.MessageReceived -= MessageReceivedHandler;
            _pubnubProxy.ErrorReceived -= ErrorReceivedHandler;

            // Cleared here rather than taken from the proxy, which may still report connected until
            // its disconnect callback runs.
            IsConnected = false;
            _pubnubProxy = null;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
