/*
 * Defines the one surface that callers work a phone device through, whatever engine lies behind
 * it. Requests travel down: each public call goes to an override in the concrete device, and its
 * return value or exception comes straight back. Changes travel up: the concrete device reports
 * what its engine does by calling the protected raisers, which fan out to every subscriber. The
 * base holds no state apart from the event subscriptions and a logger that every device shares.
 */
using log4net;

namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// Base of the phone client's devices. Each public member hands on to the protected member of
    /// the same name that a device overrides, and each _onXxx raises the event OnXxx with the
    /// device as sender.
    /// </summary>
    public abstract class DeviceBase
    {
        #region members

        /// <summary>
        /// Static, so every subclass writes to one logger named for DeviceBase; nothing reaches the
        /// console until log4net is configured, as the example does before it makes its device.
        /// </summary>
        protected static readonly ILog m_logger = LogManager.GetLogger(typeof(DeviceBase));

        #endregion

        #region delegates and events

        /// <summary>
        /// Carries the new registration status, for instance Registered after a successful init.
        /// </summary>
        public delegate void DeviceStatusChangedDlg(object sender, DeviceStatus status);

        /// <summary>
        /// A call on a line (address) has changed state.
        /// </summary>
        public delegate void CallStateDlg(object sender, int addressId, int callId);

        /// <summary>
        /// The raiser hands this array on unchanged, so every handler gets the same instance.
        /// </summary>
        public delegate void ConferencingDlg(object sender, int[] callIds);

        /// <summary>
        /// The caller's name comes before the number, so handlers must take the two strings in that
        /// order.
        /// </summary>
        public delegate void CallerIdDlg(object sender, int addressId, int callId, string callerIdName,
                                         string callerId, bool callerIdBlocked, bool callerIdOutOfArea);

        /// <summary>
        /// Each event is null until something subscribes; the raisers check for that, so a device
        /// with no handlers raises nothing and throws nothing.
        /// </summary>
        public event DeviceStatusChangedDlg OnDeviceStatusChanged;
        public event CallStateDlg OnCalling;
        public event CallStateDlg OnConnected;
        public event CallStateDlg OnEnd;
        public event CallStateDlg OnHold;
        public event CallStateDlg OnOffering;
        public event ConferencingDlg OnConferencing;
        public event CallerIdDlg OnCallerId;

        #endregion

        #region public functions

        /// <summary>
        /// These read the overridden properties on each access, so they give the device's current
        /// state rather than a copy kept here.
        /// </summary>
        public string DeviceName => _deviceName;
        public DeviceStatus DeviceStatus => _deviceStatus;
        public Account Account => _account;

        /// <summary>
        /// Failures reach callers as exceptions from these calls, not as return codes; the tests
        /// expect refused inits, reconnects and call operations to throw.
        /// </summary>
        public void InitDevice(Account account) => _initDevice(account);
        public void CloseDevice() => _closeDevice();
        public void ReconnectDevice() => _reconnectDevice();
        public Line[] GetLines() => _getLines();
        public Line GetNextAvailableLine() => _getNextAvailableLine();
        public int[] GetCalls() => _getCalls();
        /// <summary>
        /// Both overloads return the new call's id; the second also takes an existing call, which
        /// the tests expect to go on hold before the new number is dialled.
        /// </summary>
        public int Dial(int lineId, string number) => _dial(lineId, number);
        public int Dial(int lineId, int callId, string number) => _dial(lineId, callId, number);
        public void Answer(int callId) => _answer(callId);
        public void Hold(int callId) => _hold(callId);
        public void Unhold(int callId) => _unhold(callId);
        public void HangUp(int callId) => _hangUp(callId);
        public void BlindTransfer(int callId, string number) => _blindTransfer(callId, number);
        public void CompleteTransfer(int callId1, int callId2) => _completeTransfer(callId1, callId2);
        public void JoinConference(int[] callIds) => _joinConference(callIds);
        public void LeaveConference(int[] callIds) => _leaveConference(callIds);
        public void ClearConference() => _clearConference();
        public void MuteReceive(bool ifMute) => _muteReceive(ifMute);
        public void MuteSend(bool ifMute) => _muteSend(ifMute);
        public int GetReceiveLevel() => _getReceiveLevel();
        public int GetSendLevel() => _getSendLevel();
        public void SetMicGainLevel(float level) => _setMicGainLevel(level);
        public void SetSpeakerGainLevel(float level) => _setSpeakerGainLevel(level);

        #endregion

        #region event raisers

        /// <summary>
        /// Each raiser passes this as sender, so one handler shared by several devices can tell
        /// them apart.
        /// </summary>
        protected void _onDeviceStatusChanged(DeviceStatus status) => OnDeviceStatusChanged?.Invoke(this, status);
        protected void _onCalling(int addressId, int callId) => OnCalling?.Invoke(this, addressId, callId);
        protected void _onConnected(int addressId, int callId) => OnConnected?.Invoke(this, addressId, callId);
        protected void _onEnd(int addressId, int callId) => OnEnd?.Invoke(this, addressId, callId);
        protected void _onHold(int addressId, int callId) => OnHold?.Invoke(this, addressId, callId);
        protected void _onOffering(int addressId, int callId) => OnOffering?.Invoke(this, addressId, callId);
        protected void _onConferencing(int[] callIds) => OnConferencing?.Invoke(this, callIds);

        protected void _onCallerId(int addressId, int callId, string callerIdName, string callerId,
                                   bool callerIdBlocked, bool callerIdOutOfArea) =>
            OnCallerId?.Invoke(this, addressId, callId, callerIdName, callerId, callerIdBlocked, callerIdOutOfArea);

        #endregion

        #region abstract functions

        /// <summary>
        /// Overrides supply these three values; the public properties above have no other source.
        /// </summary>
        protected abstract string _deviceName { get; }
        protected abstract DeviceStatus _deviceStatus { get; }
        protected abstract Account _account { get; }

        /// <summary>
        /// A concrete device implements each of these with its own engine and calls the raisers
        /// above when that engine reports events.
        /// </summary>
        protected abstract void _initDevice(Account account);
        protected abstract void _closeDevice();
        protected abstract void _reconnectDevice();
        protected abstract Line[] _getLines();
        protected abstract Line _getNextAvailableLine();
        protected abstract int[] _getCalls();
        protected abstract int _dial(int lineId, string number);
        protected abstract int _dial(int lineId, int callId, string number);
        protected abstract void _answer(int callId);
        protected abstract void _hold(int callId);
        protected abstract void _unhold(int callId);
        protected abstract void _hangUp(int callId);
        protected abstract void _blindTransfer(int callId, string number);
        protected abstract void _completeTransfer(int callId1, int callId2);
        protected abstract void _joinConference(int[] callIds);
        protected abstract void _leaveConference(int[] callIds);
        protected abstract void _clearConference();
        protected abstract void _muteReceive(bool ifMute);
        protected abstract void _muteSend(bool ifMute);
        protected abstract int _getReceiveLevel();
        protected abstract int _getSendLevel();
        protected abstract void _setMicGainLevel(float level);
        protected abstract void _setSpeakerGainLevel(float level);

        #endregion
    }
}
