/*
 * Adapts a SIPManager to the DeviceBase phone-device model. _initDevice copies the Account into a
 * Configuration, attaches handlers to the manager's call and registration events, registers, and
 * turns the numeric result into a DeviceStatus and, on failure, an exception. The call-control
 * overrides forward to the manager, and those that check its int result throw ApplicationException
 * when it is nonzero. Manager events come back through the handlers into the base class's _on
 * callbacks. m_deviceStatus is shared by init, close, reconnect and the register-state handler,
 * and m_sipConfig stays null until _initDevice runs, so account and line queries return null
 * before that.
 */
using System;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Library.SIP;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPDevice : DeviceBase
    {
        #region members

        #region constant variables

        /// <summary>
        /// Space-separated words that a device name must all contain, compared case-insensitively;
        /// with the single word here, "MySipPhone" matches and "Skype" does not.
        /// </summary>
        const string SIPDeviceMatch = @"SIP";

        #endregion

        /// <summary>
        /// The name that this device was built with.
        /// </summary>
        string m_sipDeviceName;

        /// <summary>
        /// Starts at the enum's default value and is written by _initDevice, _closeDevice,
        /// _reconnectDevice and the register-state handler; _deviceStatus reports it as is.
        /// </summary>
        DeviceStatus m_deviceStatus;

        /// <summary>
        /// Null until _initDevice runs; _closeDevice does not clear it, so account and line queries
        /// keep answering from the last init after a close.
        /// </summary>
        Configuration m_sipConfig;

        /// <summary>
        /// sip manager.
        /// </summary>
        SIPManager m_sipManager;

        #endregion

        #region constructor

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="deviceName">sip device name</param>
        public SIPDevice(string deviceName, SIPManager sipManager)
        {
            m_sipDeviceName = deviceName;
            // Only stores the manager; no handlers are attached and nothing is registered until
            // _initDevice.
            m_sipManager = sipManager;
        }

        /// <summary>
        ///  device match rule to determin if the name is accepted
        /// </summary>
        /// <param name="deviceName">device name</param>
        /// <returns>true or fasle</returns>
        public static bool ifMatchDevice(string deviceName)
        {
            // A null name and a name that is empty after trimming both fail the match before any
            // word is tested.
            if (deviceName == null)
            {
                return false;
            }

            deviceName = deviceName.Trim();
            if (deviceName.Length == 0)
            {
                return false;
            }

            var sipNameList = SIPDeviceMatch.Split(' ');

            foreach (var sipName in sipNameList)
            {
                // Each word must occur somewhere in the lowered name, not as a whole word; "
                // SIP-Phone " trims to "SIP-Phone", lowers to "sip-phone", contains "sip" and
                // returns true.
                if (deviceName.ToLower().IndexOf(sipName.ToLower()) == -1)
                {
                    //if the device name is not match return false
                    return false;

                }
            }

            return true;
        }

        #endregion

        #region private functions

        /// <summary>
        /// Formats with string.Format, logs the text as an error and returns it so callers can
        /// reuse it as an exception message; callers that throw a typed SIP exception discard it.
        /// </summary>
        private string logError(string format, params object[] args)
        {
            string msg = string.Format(format, args);
            m_logger.Error(msg);
            return msg;
        }


        #endregion

        #region override functions

        #region properties

        protected override string _deviceName
        {
            get { return m_sipDeviceName; }
        }

        protected override DeviceStatus _deviceStatus
        {
            get { return m_deviceStatus; }
        }

        protected override Account _account
        {
            get
            {
                // Before any init there is no configuration, so the base class gets null rather
                // than an empty account.
                if (m_sipConfig == null)
                {
                    return null;
                }
                // A new Account is built on every read and carries only name, password, proxy and
                // STUN domain from the configuration.
                Account account = new Account();
                account.Name = m_sipConfig.UserAccount;
                account.Password = m_sipConfig.Password;
                account.SIPProxy = m_sipConfig.SIPProxy;
                account.STUNDomain = m_sipConfig.STUNDomain;

                return account;
            }
        }

        #endregion

        #region interface functions

        protected override void _initDevice(Account account)
        {
            // A fresh Configuration replaces any earlier one and is stored before the init check,
            // so the new account's values are kept even when the method then throws.
            m_sipConfig = new Configuration();
            m_sipConfig.UserAccount = account.Name;
            m_sipConfig.Password = account.Password;
            m_sipConfig.SIPProxy = account.SIPProxy;
            m_sipConfig.STUNDomain = account.STUNDomain;
            m_sipConfig.SpeakerGainLevel = account.SpeakGainLevel;
            m_sipConfig.MicGainLevel = account.MicGainLevel;

            // If the manager did not initialise, the status becomes Init_Failed and the method
            // throws before any handler is attached or any registration is tried.
            if (!m_sipManager.IfInitSuccessful)
            {
                m_deviceStatus = DeviceStatus.Init_Failed;
                string error = logError("Failed to initialize SIP device!");
                throw new ApplicationException(error);
            }


            // Drops the handlers that an earlier init left, so a repeated init does not raise each
            // event twice.
            m_sipManager.OnRegisterState -= m_sipManager_OnRegisterState;
            m_sipManager.OnCallBegin -= m_sipManager_OnCallBegin;
            m_sipManager.OnCallBusy -= m_sipManager_OnCallBusy;
            m_sipManager.OnCallConferenced -= m_sipManager_OnCallConferenced;
            m_sipManager.OnCallConnected -= m_sipManager_OnCallConnected;
            m_sipManager.OnCallDialtone -= m_sipManager_OnCallDialtone;
            m_sipManager.OnCallDisconnected -= m_sipManager_OnCallDisconnected;
            m_sipManager.OnCallEnd -= m_sipManager_OnCallEnd;
            m_sipManager.OnCallerId -= m_sipManager_OnCallerId;
            m_sipManager.OnCallHold -= m_sipManager_OnCallHold;
            m_sipManager.OnCallOffering -= m_sipManager_OnCallOffering;
            m_sipManager.OnCallRingBack -= m_sipManager_OnCallRingBack;

            //set event handlers
            m_sipManager.OnRegisterState += new SIPManager.RegisterStateDlg(m_sipManager_OnRegisterState);

            // Handlers are attached before Register is called, so events the manager raises during
            // or after registration reach this device.
            m_sipManager.OnCallBegin += new PELDEBEX.Library.SIP.SIPManager.CallBeginDlg(m_sipManager_OnCallBegin);
            m_sipManager.OnCallBusy += new PELDEBEX.Library.SIP.SIPManager.CallBusyDlg(m_sipManager_OnCallBusy);
            m_sipManager.OnCallConferenced += new PELDEBEX.Library.SIP.SIPManager.CallConferencedDLg(m_sipManager_OnCallConferenced);
            m_sipManager.OnCallConnected += new PELDEBEX.Library.SIP.SIPManager.CallConnectedDlg(m_sipManager_OnCallConnected);
            m_sipManager.OnCallDialtone += new PELDEBEX.Library.SIP.SIPManager.CallDialtoneDlg(m_sipManager_OnCallDialtone);
            m_sipManager.OnCallDisconnected += new PELDEBEX.Library.SIP.SIPManager.CallDisconnectedDlg(m_sipManager_OnCallDisconnected);
            m_sipManager.OnCallEnd += new PELDEBEX.Library.SIP.SIPManager.CallEndDlg(m_sipManager_OnCallEnd);
            m_sipManager.OnCallerId += new PELDEBEX.Library.SIP.SIPManager.CallerIdDlg(m_sipManager_OnCallerId);
            m_sipManager.OnCallHold += new PELDEBEX.Library.SIP.SIPManager.CallHoldDlg(m_sipManager_OnCallHold);
            m_sipManager.OnCallOffering += new PELDEBEX.Library.SIP.SIPManager.CallOfferingDlg(m_sipManager_OnCallOffering);
            m_sipManager.OnCallRingBack += new PELDEBEX.Library.SIP.SIPManager.CallRingBackDlg(m_sipManager_OnCallRingBack);

            //register sip server
            int ret = m_sipManager.Register(m_sipConfig);
            // Register's result picks both the status and the exception: 0 sets Registered without
            // raising _onDeviceStatusChanged; 408 gives Registing_Failed; every other nonzero code
            // gives Register_Error. For example 403 sets Register_Error and throws
            // SIPBadPasswordException.
            if(ret == 0)
                m_deviceStatus = DeviceStatus.Registered;
            else if (ret == 408)
            {
                // Of the register failures, only the timeout gets its own status, and its
                // exception carries the logged text.
                m_deviceStatus = DeviceStatus.Registing_Failed;
                string error = logError("Failed to register sip server, request timeout!");
                throw new ApplicationException(error);
            }
            else if (ret == 70004 || ret == 404)
            {
                m_deviceStatus = DeviceStatus.Register_Error;
                // The typed SIP exceptions carry fixed message keys, so the logged text is not
                // passed on.
                logError("Failed to register sip server, Invalid argument!");
                throw new SIPInvalidArgumentException();
            }
            else if (ret == 70013)
            {
                m_deviceStatus = DeviceStatus.Register_Error;
                logError("Failed to register sip server, Invalid operation!");
                throw new SIPInvalidOperationException();
            }
            else if (ret == 502)
            {
                m_deviceStatus = DeviceStatus.Register_Error;
                logError("Failed to register sip server, Bad Gateway!");
                throw new SIPBadGatewayException();
            }
            else if (ret == 403)
            {
                m_deviceStatus = DeviceStatus.Register_Error;
                logError("Failed to register sip server, Forbidden!");
                throw new SIPBadPasswordException();
            }
            else
            {
                // Any code not listed above ends here with a generic ApplicationException carrying
                // the logged text.
                m_deviceStatus = DeviceStatus.Register_Error;
                string error = logError("Failed to register sip server, account error!");
                throw new ApplicationException(error);
            }
        }

        protected override void _closeDevice()
        {
            // Unregisters first, then sets None directly without calling _onDeviceStatusChanged,
            // so listeners are not told of this change.
            m_sipManager.Unregister();
            //change the device status to none after unregister
            m_deviceStatus = DeviceStatus.None;

            //remove listener event
            m_sipManager.OnCallBegin -= new PELDEBEX.Library.SIP.SIPManager.CallBeginDlg(m_sipManager_OnCallBegin);
            m_sipManager.OnCallBusy -= new PELDEBEX.Library.SIP.SIPManager.CallBusyDlg(m_sipManager_OnCallBusy);
            m_sipManager.OnCallConferenced -= new PELDEBEX.Library.SIP.SIPManager.CallConferencedDLg(m_sipManager_OnCallConferenced);
            m_sipManager.OnCallConnected -= new PELDEBEX.Library.SIP.SIPManager.CallConnectedDlg(m_sipManager_OnCallConnected);
            m_sipManager.OnCallDialtone -= new PELDEBEX.Library.SIP.SIPManager.CallDialtoneDlg(m_sipManager_OnCallDialtone);
            m_sipManager.OnCallDisconnected -= new PELDEBEX.Library.SIP.SIPManager.CallDisconnectedDlg(m_sipManager_OnCallDisconnected);
            m_sipManager.OnCallEnd -= new PELDEBEX.Library.SIP.SIPManager.CallEndDlg(m_sipManager_OnCallEnd);
            m_sipManager.OnCallerId -= new PELDEBEX.Library.SIP.SIPManager.CallerIdDlg(m_sipManager_OnCallerId);
            m_sipManager.OnCallHold -= new PELDEBEX.Library.SIP.SIPManager.CallHoldDlg(m_sipManager_OnCallHold);
            m_sipManager.OnCallOffering -= new PELDEBEX.Library.SIP.SIPManager.CallOfferingDlg(m_sipManager_OnCallOffering);
            m_sipManager.OnCallRingBack -= new PELDEBEX.Library.SIP.SIPManager.CallRingBackDlg(m_sipManager_OnCallRingBack);
            // Only the register-state removal is guarded; an exception from it is logged and not
            // rethrown, so _closeDevice still returns normally.
            try
            {
                m_sipManager.OnRegisterState -= new SIPManager.RegisterStateDlg(m_sipManager_OnRegisterState);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        protected override void _reconnectDevice()
        {
            // On a nonzero result the method throws and leaves m_deviceStatus unchanged.
            int ret = m_sipManager.Reconnect();
            if (ret != 0)
            {
                string error = logError("Failed to connect to sip server!");
                throw new ApplicationException(error);
            }

            m_deviceStatus = DeviceStatus.Registered;
            // Unlike the register-state handler, this raises the status change even when the
            // status was already Registered.
            this._onDeviceStatusChanged(DeviceStatus.Registered);
        }

        protected override Line[] _getLines()
        {
            // There is one line with id 0, named after the user account; null comes back before
            // init or when the account name is null.
            if (m_sipConfig != null && m_sipConfig.UserAccount != null)
            {
                Line[] lines = new Line[1];
                lines[0] = new Line(0, m_sipConfig.UserAccount);

                return lines;
            }

            return null;
        }

        protected override Line _getNextAvailableLine()
        {
            if (m_sipConfig != null && m_sipConfig.UserAccount != null)
            {
                return new Line(0, m_sipConfig.UserAccount);
            }

            return null;
        }

        protected override int[] _getCalls()
        {
            return m_sipManager.GetCalls();
        }

        protected override int _dial(int lineId, string number)
        {
            // lineId is ignored, and the manager's result is returned as is, with no error check.
            return m_sipManager.CallDial(number);
        }

        protected override int _dial(int lineId, int callId, string number)
        {
            // Dials on the existing call given by callId; lineId is again ignored.
            return m_sipManager.CallDial(callId, number);
        }

        protected override void _answer(int callId)
        {
            // A nonzero result is logged with the call id and thrown; hold, unhold, hang-up and
            // the transfer and conference operations below follow the same pattern.
            int ret = m_sipManager.CallAnswer(callId);
            if (ret != 0)
            {
                string error = logError("Failed to answer '{0}'!", callId);
                throw new ApplicationException(error);
            }
        }

        protected override void _hold(int callId)
        {
            int ret = m_sipManager.CallHold(callId);
            if (ret != 0)
            {
                string error = logError("Failed to hold '{0}'!", callId);
                throw new ApplicationException(error);
            }
        }

        protected override void _unhold(int callId)
        {
            int ret = m_sipManager.CallUnhold(callId);
            if (ret != 0)
            {
                string error = logError("Failed to unhold '{0}'!", callId);
                throw new ApplicationException(error);
            }
        }

        protected override void _hangUp(int callId)
        {
            int ret = m_sipManager.CallHangup(callId);
            if (ret != 0)
            {
                string error = logError("Failed to hang up '{0}'!", callId);
                throw new ApplicationException(error);
            }
        }

        protected override void _blindTransfer(int callId, string number)
        {
            int ret = m_sipManager.CallBlindTransfer(callId, number);
            if (ret != 0)
            {
                // The message names the target number, not the call being transferred.
                string error = logError("Failed to dial '{0}' !", number);
                throw new ApplicationException(error);
            }
        }

        protected override void _completeTransfer(int callId1, int callId2)
        {
            // callId1 and callId2 are passed to the manager in the order they arrive.
            int ret = m_sipManager.CallCompleteTransfer(callId1, callId2);
            if (ret != 0)
            {
                string error = logError("Failed to complete transfer '{0}' to '{1} !", callId1, callId2);
                throw new ApplicationException(error);
            }
        }

        protected override void _joinConference(int[] callIds)
        {
            // The whole array goes to the manager in one call; the method succeeds or throws for
            // the set as a whole.
            int ret = m_sipManager.CallJoinConference(callIds);
            if (ret != 0)
            {
                string error = logError("Failed to make conference!");
                throw new ApplicationException(error);
            }
        }

        protected override void _leaveConference(int[] callIds)
        {
            int ret = m_sipManager.CallLeaveConference(callIds);
            if (ret != 0)
            {
                string error = logError("Failed to leave conference!");
                throw new ApplicationException(error);
            }
        }

        protected override void _clearConference()
        {
            // Takes no call ids; the manager decides which conference is cleared.
            int ret = m_sipManager.CallClearConference();
            if (ret != 0)
            {
                string error = logError("Failed to clear conference!");
                throw new ApplicationException(error);
            }
        }

        protected override void _muteReceive(bool ifMute)
        {
            // The manager's result, if any, is not checked, so mute and unmute never throw here.
            m_sipManager.MuteSpeaker(ifMute);
        }

        protected override void _muteSend(bool ifMute)
        {
            m_sipManager.MuteMic(ifMute);
        }

        /// <summary>
        /// Receive is the speaker's level and send the mic's. Note the order of the out parameters:
        /// mic first, then speaker.
        /// </summary>
        protected override int _getReceiveLevel()
        {
            int speakerSignalLevel;
            int micSignalLevel;
            m_sipManager.GetSignalLevel(out micSignalLevel, out speakerSignalLevel);
            return speakerSignalLevel;
        }

        protected override int _getSendLevel()
        {
            int speakerSignalLevel;
            int micSignalLevel;
            // Reads both levels in the same call but returns only the mic's.
            m_sipManager.GetSignalLevel(out micSignalLevel, out speakerSignalLevel);
            return micSignalLevel;
        }

        protected override void _setMicGainLevel(float level)
        {
            // The level is passed through without any range check.
            m_sipManager.SetMicGainLevel(level);
        }

        protected override void _setSpeakerGainLevel(float level)
        {
            m_sipManager.SetSpeakerGainLevel(level);
        }

        #endregion

        #endregion

        #region SIP server event handlers

        /// <summary>
        /// sip event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void m_sipManager_OnCallBegin(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallBeginEvent e)
        {
            // The manager's AddressId is passed as the line and its CallHandle as the call id.
            _onCalling(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnCallBusy(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallBusyEvent e)
        {
        }

        void m_sipManager_OnCallConferenced(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallConferencedEvent e)
        {
            // The single handle from the event is wrapped in a one-element array for the base
            // callback.
            _onConferencing(new int[] { e.CallHandle });
        }

        void m_sipManager_OnCallConnected(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallConnectedEvent e)
        {
            _onConnected(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnCallDialtone(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallDialtoneEvent e)
        {
        }

        void m_sipManager_OnCallDisconnected(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallDisconnectedEvent e)
        {
            // A disconnect is what reports the end of a call to the base class.
            _onEnd(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnCallEnd(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallEndEvent e)
        {
        }

        void m_sipManager_OnCallerId(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallerIdEvent e)
        {
            // Passes CallInfo.CallId as the call identifier, while the other handlers pass
            // CallHandle.
            _onCallerId(e.CallInfo.AddressId, e.CallInfo.CallId, e.CallInfo.CallerIdName,
                        e.CallInfo.CallerId, e.CallInfo.CallerIdBlocked, e.CallInfo.CallerIdOutOfArea);
        }

        void m_sipManager_OnCallHold(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallHoldEvent e)
        {
            _onHold(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnCallInfoChanged(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallInfoChangedEvent e)
        {
        }

        void m_sipManager_OnCallOffering(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallOfferingEvent e)
        {
            // An offered call is reported with the same AddressId and CallHandle pair as the other
            // call events.
            _onOffering(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnCallRingBack(object sender, PELDEBEX.Library.SIP.CallEventArgs.CallRingBackEvent e)
        {
            // Ring-back is reported through the same _onCalling callback as call begin, so the
            // base class cannot tell them apart.
            _onCalling(e.CallInfo.AddressId, e.CallHandle);
        }

        void m_sipManager_OnRegisterState(object sender, int statusCode)
        {
            // This status code set differs from Register's return: success is 200 here rather than
            // 0. 200 gives Registered, 408 Registing_Failed, 171100 Register_Error, and any other
            // code Unknown.
            DeviceStatus status = DeviceStatus.Unknown;
            if (statusCode == 200)
                status = DeviceStatus.Registered;
            else if (statusCode == 408)
                status = DeviceStatus.Registing_Failed;
            else if (statusCode == 171100)
                status = DeviceStatus.Register_Error;

            // Listeners hear only real changes; a repeated 200 while already Registered does
            // nothing.
            if (m_deviceStatus != status)
            {
                m_deviceStatus = status;
                this._onDeviceStatusChanged(status);
            }
        }

        #endregion


    }
}
