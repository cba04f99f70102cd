/*
 * Wraps a PubNub client so that a subscribe can be awaited as a Task<bool>. TryConnect runs on a
 * pool thread, subscribes with three callbacks and blocks up to five seconds on a reset event that
 * ConnectCallback sets once it has read the connect status. IsTransitioning gates the callbacks:
 * connect results count only while transitioning, and user messages are forwarded only when not
 * transitioning and connected. Disconnect unsubscribes and clears the channel details, and
 * DisconnectCallback resets the flags once the library reports the disconnect.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using PubNubMessaging.Core;

namespace Jalsatro.WinClient.Pubnub
{
    public class PubnubProxy : IPubnubProxy
    {
        private string _userChannel;
        private string _subscribeKey;
        private PubNubMessaging.Core.Pubnub _pubnub;
        private readonly ManualResetEvent _connectionResetEvent;
        private string _machineId;

        public event EventHandler<PubnubMessageEventArgs> MessageReceived;
        public event EventHandler<PubnubErrorEventArgs> ErrorReceived;

        public bool IsTransitioning { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsDisconnected { get; private set; }

        public PubnubProxy()
        {
            _connectionResetEvent = new ManualResetEvent(false);
        }

        public Task<bool> Connect(string subscribeKey, string userChannel, string machineId)
        {
            return Task.Factory.StartNew(() => TryConnect(subscribeKey, userChannel, machineId));
        }

        private bool TryConnect(string subscribeKey, string userChannel, string machineId)
        {
            // A connect already in progress makes a second call return false at once instead of
            // waiting. IsTransitioning also stays true after Disconnect until DisconnectCallback
            // runs, so a connect attempt then also returns false.
            if (IsTransitioning)
            {
                return false;
            }

            _userChannel = userChannel;
            _subscribeKey = subscribeKey;
            _machineId = machineId;
            Log.InfoFormat("Pubnub connecting to: subkey-{0}/channel-{1}", _subscribeKey, _userChannel);
            IsTransitioning = true;

            // Reset before subscribing so that a signal left from an earlier connect does not end
            // this wait early.
            _connectionResetEvent.Reset();
            _pubnub = new PubNubMessaging.Core.Pubnub(string.Empty, _subscribeKey);
            // Example: a machine id of abc gives the session id desktop-win-abc.
            _pubnub.SessionUUID = "desktop-win-" + _machineId;
            _pubnub.Subscribe<string>(_userChannel, UserCallback, ConnectCallback, ErrorCallback);

            _connectionResetEvent.WaitOne(TimeSpan.FromSeconds(5)); // subscribe sometimes takes 3-4 seconds

            // A timeout is not treated as an error here. The result is whatever IsConnected holds,
            // which is false on a fresh proxy.
            IsTransitioning = false;

            return IsConnected;
        }

        private void PresenceCallback(string obj)
        {
            Log.InfoFormat("Pubnub presence callback: {0}", obj);
        }

        public void Disconnect()
        {
            // Stays true until DisconnectCallback runs. Meanwhile user messages are dropped and
            // TryConnect returns false.
            IsTransitioning = true;

            Log.InfoFormat("Pubnub disconnecting from: subkey-{0}/channel-{1}", _subscribeKey, _userChannel);
            // Passes the same delegates used for Subscribe, plus DisconnectCallback to receive the
            // disconnect report.
            _pubnub.Unsubscribe<string>(_userChannel, UserCallback, ConnectCallback, DisconnectCallback, ErrorCallback);

            _subscribeKey = null;
            _userChannel = null;
            _pubnub = null;
        }

        private void UserCallback(string json)
        {
            Log.InfoFormat("Pubnub user callback: {0}", json);

            // Messages are dropped while a connect or disconnect is in progress, while not
            // connected, or when no one listens.
            if (MessageReceived == null || IsTransitioning || !IsConnected)
            {
                return;
            }

            MessageReceived(this, new PubnubMessageEventArgs {Message = json});
        }

        private void ConnectCallback(string json)
        {
            Log.InfoFormat("Pubnub connect callback: {0}", json);

            // Connect status reports that arrive outside a connect attempt are ignored.
            if (!IsTransitioning)
            {
                return;
            }

            var parent = JArray.Parse(json);
            // Success means the array starts with "1" and "Connected". For example,
            // [1,"Connected","ch"] gives true; anything else is logged as an error and gives
            // false.
            var connected = IsConnected = parent[0].ToString() == "1" && parent[1].ToString() == "Connected";

            if (!connected)
            {
                Log.ErrorFormat("Pubnub connect error: {0}", json);
            }
            else
            {
                // Clearing the last code lets the next error be logged even if it repeats a code
                // seen before this connect.
                _lastErrorCode = int.MinValue;
            }

            IsConnected = connected;

            // Releases the wait in TryConnect, which then returns IsConnected.
            _connectionResetEvent.Set();
        }

        /// <summary>
        /// Status code of the last logged error. int.MinValue means none since the last successful
        /// connect or disconnect.
        /// </summary>
        private int _lastErrorCode = int.MinValue;

        private void ErrorCallback(PubnubClientError error)
        {
            // Only a change of status code is logged, so a run of identical errors logs once.
            // Every error is still forwarded.
            if (error.StatusCode != _lastErrorCode)
            {
                _lastErrorCode = error.StatusCode;
                Log.InfoFormat("Pubnub error callback: {0}", error);
            }

            if (ErrorReceived == null)
            {
                return;
            }

            ErrorReceived(this, new PubnubErrorEventArgs {Error = error});
        }

        /// <summary>
        /// Runs when the library reports the disconnect. It ends the transition and clears the
        /// connection state, which lets a new TryConnect proceed.
        /// </summary>
        private void DisconnectCallback(string json)
        {
            Log.InfoFormat("Pubnub disconnect callback: {0}", json);

            IsTransitioning = false;
            IsConnected = false;
            IsDisconnected = true;

            _pubnub = null;
            _userChannel = null;
            _subscribeKey = null;
            _lastErrorCode = int.MinValue;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
