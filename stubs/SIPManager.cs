// Stand-in for the maker's SIP engine (SIP signalling, media, sound device, conference bridge),
// which can't be had here. No SIP, RTP or sound is used: registration, calls, mute and gain live
// in memory, and events are raised at once on the calling thread. A method's int is 0 on
// success, 70004 for an unknown call or an empty argument, 70013 for an operation that the
// call's state or the registration does not allow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PELDEBEX.Library.SIP.CallEventArgs;

namespace PELDEBEX.Library.SIP
{
    public class SIPManager
    {
        #region members

        const int InvalidArgument = 70004;
        const int InvalidOperation = 70013;

        enum CallState { Offering, Connected, Held }

        class Call
        {
            public CallInfo Info;
            public CallState State;
            public bool InConference;
        }

        /// <summary>
        /// The UDP socket that stands for the SIP transport; null when its bind failed.
        /// </summary>
        UdpClient m_transport;

        /// <summary>
        /// The last configuration that a registration accepted, kept for Reconnect.
        /// </summary>
        Configuration m_config;

        /// <summary>
        /// The server registered with; null while not registered.
        /// </summary>
        SIPServer m_server;

        /// <summary>
        /// The live calls, oldest first.
        /// </summary>
        readonly List<Call> m_calls = new List<Call>();

        int m_lastHandle;
        bool m_speakerMuted;
        bool m_micMuted;
        float m_speakerGain;
        float m_micGain;

        #endregion

        #region delegates and events

        public delegate void RegisterStateDlg(object sender, int statusCode);
        public delegate void CallBeginDlg(object sender, CallBeginEvent e);
        public delegate void CallBusyDlg(object sender, CallBusyEvent e);
        public delegate void CallConferencedDLg(object sender, CallConferencedEvent e);
        public delegate void CallConnectedDlg(object sender, CallConnectedEvent e);
        public delegate void CallDialtoneDlg(object sender, CallDialtoneEvent e);
        public delegate void CallDisconnectedDlg(object sender, CallDisconnectedEvent e);
        public delegate void CallEndDlg(object sender, CallEndEvent e);
        public delegate void CallerIdDlg(object sender, CallerIdEvent e);
        public delegate void CallHoldDlg(object sender, CallHoldEvent e);
        public delegate void CallOfferingDlg(object sender, CallOfferingEvent e);
        public delegate void CallRingBackDlg(object sender, CallRingBackEvent e);

        public event RegisterStateDlg OnRegisterState;
        public event CallBeginDlg OnCallBegin;
        public event CallBusyDlg OnCallBusy;
        public event CallConferencedDLg OnCallConferenced;
        public event CallConnectedDlg OnCallConnected;
        public event CallDialtoneDlg OnCallDialtone;
        public event CallDisconnectedDlg OnCallDisconnected;
        public event CallEndDlg OnCallEnd;
        public event CallerIdDlg OnCallerId;
        public event CallHoldDlg OnCallHold;
        public event CallOfferingDlg OnCallOffering;
        public event CallRingBackDlg OnCallRingBack;

        #endregion

        #region constructor

        /// <summary>
        /// Binds the transport on the loopback address at localPort (0: any free port).
        /// </summary>
        public SIPManager(int localPort)
        {
            try
            {
                m_transport = new UdpClient(new IPEndPoint(IPAddress.Loopback, localPort));
            }
            catch (SocketException)
            {
            }
        }

        #endregion

        #region registration

        public bool IfInitSuccessful => m_transport != null;

        public int Register(Configuration config) => register(config, false);

        /// <summary>
        /// Registers again with the last accepted configuration, renewing a live registration.
        /// </summary>
        public int Reconnect() => m_config == null ? InvalidOperation : register(m_config, true);

        public int Unregister()
        {
            if (m_server == null)
                return InvalidOperation;
            m_server.Unregister(m_config.UserAccount);
            m_server = null;
            return 0;
        }

        int register(Configuration config, bool renew)
        {
            if (string.IsNullOrEmpty(config.UserAccount) || string.IsNullOrEmpty(config.SIPProxy))
                return InvalidArgument;
            if (m_server != null && !renew)
                return InvalidOperation;
            SIPServer server = SIPServer.At(config.SIPProxy);
            if (server == null)
                return 408;
            int ret = server.Register(config.UserAccount, config.Password, this);
            if (ret != 0)
                return ret;

            m_server = server;
            m_config = config;
            m_speakerGain = config.SpeakerGainLevel;
            m_micGain = config.MicGainLevel;
            OnRegisterState?.Invoke(this, 200);
            return 0;
        }

        #endregion

        #region calls

        public int[] GetCalls() => m_calls.Select(c => c.Info.CallId).ToArray();

        /// <summary>
        /// Dials a far phone, which answers at once; -1 when not registered or number is empty.
        /// </summary>
        public int CallDial(string number)
        {
            if (m_server == null || string.IsNullOrEmpty(number))
                return -1;
            Call call = addCall(number, null);
            OnCallBegin?.Invoke(this, args<CallBeginEvent>(call));
            OnCallRingBack?.Invoke(this, args<CallRingBackEvent>(call));
            call.State = CallState.Connected;
            OnCallConnected?.Invoke(this, args<CallConnectedEvent>(call));
            return call.Info.CallId;
        }

        /// <summary>
        /// A consultation call: callId, if connected, goes on hold before number is dialled.
        /// </summary>
        public int CallDial(int callId, string number)
        {
            Call call = find(callId);
            if (call == null || m_server == null || string.IsNullOrEmpty(number))
                return -1;
            if (call.State == CallState.Connected)
                CallHold(callId);
            return CallDial(number);
        }

        public int CallAnswer(int callId) => change(callId, CallState.Offering, CallState.Connected);

        public int CallHold(int callId) => change(callId, CallState.Connected, CallState.Held);

        public int CallUnhold(int callId) => change(callId, CallState.Held, CallState.Connected);

        public int CallHangup(int callId)
        {
            Call call = find(callId);
            if (call == null)
                return InvalidArgument;
            end(call);
            return 0;
        }

        /// <summary>
        /// The call is handed to number and ends here.
        /// </summary>
        public int CallBlindTransfer(int callId, string number) =>
            string.IsNullOrEmpty(number) ? InvalidArgument : CallHangup(callId);

        /// <summary>
        /// The far phones of two live calls are joined, and both calls end here.
        /// </summary>
        public int CallCompleteTransfer(int callId1, int callId2)
        {
            Call call1 = find(callId1);
            Call call2 = find(callId2);
            if (call1 == null || call2 == null || call1 == call2)
                return InvalidArgument;
            end(call1);
            end(call2);
            return 0;
        }

        public int CallJoinConference(int[] callIds)
        {
            List<Call> calls = callIds?.Distinct().Select(find).ToList();
            if (calls == null || calls.Count < 2 || calls.Contains(null))
                return InvalidArgument;
            if (calls.Exists(c => c.State == CallState.Offering))
                return InvalidOperation;
            foreach (Call call in calls)
            {
                call.State = CallState.Connected;
                call.InConference = true;
                OnCallConferenced?.Invoke(this, args<CallConferencedEvent>(call));
            }
            return 0;
        }

        /// <summary>
        /// Each call leaves the conference and stays connected.
        /// </summary>
        public int CallLeaveConference(int[] callIds)
        {
            List<Call> calls = callIds?.Distinct().Select(find).ToList();
            if (calls == null || calls.Count == 0 || calls.Contains(null))
                return InvalidArgument;
            if (calls.Exists(c => !c.InConference))
                return InvalidOperation;
            foreach (Call call in calls)
            {
                call.InConference = false;
                call.State = CallState.Connected;
                OnCallConnected?.Invoke(this, args<CallConnectedEvent>(call));
            }
            return 0;
        }

        /// <summary>
        /// Every call in the conference ends.
        /// </summary>
        public int CallClearConference()
        {
            List<Call> calls = m_calls.FindAll(c => c.InConference);
            if (calls.Count == 0)
                return InvalidOperation;
            calls.ForEach(end);
            return 0;
        }

        /// <summary>
        /// A far phone's call comes in (from SIPServer.Ring).
        /// </summary>
        internal void Offer(string callerId, string callerIdName)
        {
            Call call = addCall(callerId, callerIdName);
            OnCallOffering?.Invoke(this, args<CallOfferingEvent>(call));
            OnCallerId?.Invoke(this, args<CallerIdEvent>(call));
        }

        Call addCall(string number, string name)
        {
            Call call = new Call();
            call.Info = new CallInfo
            {
                CallId = ++m_lastHandle,
                CallerId = number,
                CallerIdName = name,
                CallerIdBlocked = string.IsNullOrEmpty(number)
            };
            m_calls.Add(call);
            return call;
        }

        Call find(int callId) => m_calls.Find(c => c.Info.CallId == callId);

        int change(int callId, CallState from, CallState to)
        {
            Call call = find(callId);
            if (call == null)
                return InvalidArgument;
            if (call.State != from)
                return InvalidOperation;
            call.State = to;
            if (to == CallState.Held)
                OnCallHold?.Invoke(this, args<CallHoldEvent>(call));
            else
                OnCallConnected?.Invoke(this, args<CallConnectedEvent>(call));
            return 0;
        }

        void end(Call call)
        {
            m_calls.Remove(call);
            OnCallDisconnected?.Invoke(this, args<CallDisconnectedEvent>(call));
            OnCallEnd?.Invoke(this, args<CallEndEvent>(call));
        }

        static T args<T>(Call call) where T : CallEvent, new() =>
            new T { CallHandle = call.Info.CallId, CallInfo = call.Info };

        #endregion

        #region audio

        public void MuteSpeaker(bool ifMute) => m_speakerMuted = ifMute;

        public void MuteMic(bool ifMute) => m_micMuted = ifMute;

        public void SetSpeakerGainLevel(float level) => m_speakerGain = level;

        public void SetMicGainLevel(float level) => m_micGain = level;

        /// <summary>
        /// Each side's level is its gain × 100 while a call is connected and that side is not
        /// muted; else 0.
        /// </summary>
        public void GetSignalLevel(out int micSignalLevel, out int speakerSignalLevel)
        {
            bool live = m_calls.Exists(c => c.State == CallState.Connected);
            micSignalLevel = live && !m_micMuted ? (int)Math.Round(m_micGain * 100) : 0;
            speakerSignalLevel = live && !m_speakerMuted ? (int)Math.Round(m_speakerGain * 100) : 0;
        }

        #endregion
    }
}
