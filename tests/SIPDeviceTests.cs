/*
 * Checks SIPDevice end to end against an in-memory server and manager: each test builds a device,
 * drives it through DeviceBase, and compares the events it raised, recorded in order as short
 * strings, with the sequence expected. The constructor gives each test instance its own server at
 * a unique address, holding the account alice/secret. registered() returns a device already
 * registered with that account, with its setup events cleared. Failure tests steer the manager
 * into each refusal and check both the exception type and the resulting DeviceStatus.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.Library.SIP;
using Xunit;

namespace PELDEBEX.Client.Phone.SIP.Tests
{
    /// <summary>
    /// Each test plays the phone client: a SIPServer, a SIPManager and a SIPDevice joined as the
    /// example joins them, worked through DeviceBase's public members.
    /// </summary>
    public class SIPDeviceTests
    {
        /// <summary>
        /// Servers are kept in a static registry by address, and the newest server made at an
        /// address replaces the older one, so a shared address would let tests take each other's
        /// server.
        /// </summary>
        readonly string m_proxy = "sip-" + Guid.NewGuid();
        readonly SIPServer m_server;
        readonly List<string> m_events = new List<string>();

        public SIPDeviceTests()
        {
            m_server = new SIPServer(m_proxy);
            m_server.AddAccount("alice", "secret");
        }

        DeviceBase newDevice(SIPManager manager = null)
        {
            // Port 0 lets the system pick a free port, so devices in different tests don't compete
            // for a fixed one.
            DeviceBase device = new SIPDevice("SIP Phone", manager ?? new SIPManager(0));
            device.OnDeviceStatusChanged += (sender, status) => m_events.Add("status " + status);
            device.OnCalling += (sender, lineId, callId) => m_events.Add("calling " + callId);
            device.OnConnected += (sender, lineId, callId) => m_events.Add("connected " + callId);
            device.OnEnd += (sender, lineId, callId) => m_events.Add("end " + callId);
            device.OnHold += (sender, lineId, callId) => m_events.Add("hold " + callId);
            device.OnOffering += (sender, lineId, callId) => m_events.Add("offering " + callId);
            device.OnConferencing += (sender, callIds) => m_events.Add("conferencing " + string.Join(" ", callIds));
            // Records call id, number, name and blocked flag: "caller 1 777 Carol False" is call 1
            // from 777, named Carol, not blocked.
            device.OnCallerId += (sender, lineId, callId, callerIdName, callerId, blocked, outOfArea) =>
                m_events.Add(string.Format("caller {0} {1} {2} {3}", callId, callerId, callerIdName, blocked));
            return device;
        }

        Account account(string name = "alice", string password = "secret")
        {
            return new Account { Name = name, Password = password, SIPProxy = m_proxy, SpeakGainLevel = 1, MicGainLevel = 1 };
        }

        DeviceBase registered()
        {
            DeviceBase device = newDevice();
            device.InitDevice(account());
            // Drops the "status Registered" event from setup, so each test compares only its own
            // events.
            m_events.Clear();
            return device;
        }

        [Fact]
        public void DeviceIsPickedOnlyByANameWithEveryToken()
        {
            // Expects the lowercase, space-padded name to match, and the partial name "Phone", a
            // blank name and null not to.
            Assert.True(SIPDevice.ifMatchDevice(" my sip phone "));
            Assert.False(SIPDevice.ifMatchDevice("Phone"));
            Assert.False(SIPDevice.ifMatchDevice("  "));
            Assert.False(SIPDevice.ifMatchDevice(null));
        }

        [Fact]
        public void InitDeviceRegistersTheAccount()
        {
            DeviceBase device = newDevice();
            device.InitDevice(account());
            Assert.Equal(DeviceStatus.Registered, device.DeviceStatus);
            Assert.Equal(new[] { "status Registered" }, m_events);
        }

        [Fact]
        public void InitDeviceFailuresGiveTheirStatusAndException()
        {
            // Holding a loopback port makes the manager's bind on it fail, so its transport stays
            // null and init must end in Init_Failed; the using frees the port afterwards.
            using (UdpClient taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                DeviceBase unbound = newDevice(new SIPManager(((IPEndPoint)taken.Client.LocalEndPoint).Port));
                Assert.Throws<ApplicationException>(() => unbound.InitDevice(account()));
                Assert.Equal(DeviceStatus.Init_Failed, unbound.DeviceStatus);
            }

            DeviceBase device = newDevice();
            Account nobodyAnswers = account();
            // No server exists at a fresh GUID address, so the manager answers 408, which the
            // device is expected to report as Registing_Failed.
            nobodyAnswers.SIPProxy = "sip-" + Guid.NewGuid();
            Assert.Throws<ApplicationException>(() => device.InitDevice(nobodyAnswers));
            Assert.Equal(DeviceStatus.Registing_Failed, device.DeviceStatus);

            // bob has no account and is refused with 404, and a wrong password with 403; both are
            // expected to end in Register_Error, each with its own exception type.
            Assert.Throws<SIPInvalidArgumentException>(() => device.InitDevice(account("bob")));
            Assert.Equal(DeviceStatus.Register_Error, device.DeviceStatus);
            Assert.Throws<SIPBadPasswordException>(() => device.InitDevice(account("alice", "wrong")));
            Assert.Equal(DeviceStatus.Register_Error, device.DeviceStatus);

            device.InitDevice(account());
            m_events.Clear();
            // A ring that reaches the device shows the registration is live, so the manager
            // refuses the second init as an invalid operation.
            m_server.Ring("alice", "777", "Carol");
            Assert.Equal(new[] { "offering 1", "caller 1 777 Carol False" }, m_events);
            Assert.Throws<SIPInvalidOperationException>(() => device.InitDevice(account()));
            Assert.Equal(DeviceStatus.Register_Error, device.DeviceStatus);
        }

        [Fact]
        public void CloseDeviceUnregisters()
        {
            DeviceBase device = registered();
            device.CloseDevice();
            Assert.Equal(DeviceStatus.None, device.DeviceStatus);
            // CloseDevice removes the registration, so the server finds nobody to ring.
            Assert.False(m_server.Ring("alice", "777", "Carol"));
        }

        [Fact]
        public void ReconnectDeviceRegistersAgain()
        {
            DeviceBase device = registered();
            device.CloseDevice();
            // The manager keeps its last accepted configuration after unregistering, so reconnect
            // can register again without a new account.
            device.ReconnectDevice();
            Assert.Equal(DeviceStatus.Registered, device.DeviceStatus);
            Assert.Equal(new[] { "status Registered" }, m_events);
        }

        [Fact]
        public void ReconnectDeviceWithoutRegistrationThrowsAndKeepsTheStatus()
        {
            DeviceBase device = newDevice();
            // No configuration has been accepted yet, so the manager refuses the reconnect and the
            // status stays None.
            Assert.Throws<ApplicationException>(() => device.ReconnectDevice());
            Assert.Equal(DeviceStatus.None, device.DeviceStatus);
        }

        [Fact]
        public void DeviceReportsItsNameStatusAccountLinesAndCalls()
        {
            DeviceBase device = newDevice();
            Assert.Null(device.Account);
            // Before init both are expected to be null, not empty.
            Assert.Null(device.GetLines());
            device.InitDevice(account());
            int callId = device.Dial(0, "200");

            Assert.Equal("SIP Phone", device.DeviceName);
            Assert.Equal(DeviceStatus.Registered, device.DeviceStatus);
            Assert.Equal("alice", device.Account.Name);
            Assert.Equal(m_proxy, device.Account.SIPProxy);
            Line line = Assert.Single(device.GetLines());
            Assert.Equal((0, "alice"), (line.Id, line.Name));
            Assert.Equal((0, "alice"), (device.GetNextAvailableLine().Id, device.GetNextAvailableLine().Name));
            Assert.Equal(new[] { callId }, device.GetCalls());
        }

        [Fact]
        public void TwoDevicesKeepTheirOwnNames()
        {
            DeviceBase first = new SIPDevice("SIP A", new SIPManager(0));
            DeviceBase second = new SIPDevice("SIP B", new SIPManager(0));
            Assert.Equal("SIP A", first.DeviceName);
            Assert.Equal("SIP B", second.DeviceName);
        }

        [Fact]
        public void DialPlacesACallThatTheFarPhoneAnswers()
        {
            DeviceBase device = registered();
            int callId = device.Dial(0, "200");
            // Call ids start at 1 for each manager. The far phone answers at once; begin and
            // ring-back are each expected to appear as calling, followed by connected.
            Assert.Equal(new[] { "calling 1", "calling 1", "connected 1" }, m_events);
            Assert.Equal(1, callId);
        }

        [Fact]
        public void RingingCallIsOfferedWithItsCallerAndAnswered()
        {
            DeviceBase device = registered();
            Assert.True(m_server.Ring("alice", "777", "Carol"));
            device.Answer(1);
            Assert.Equal(new[] { "offering 1", "caller 1 777 Carol False", "connected 1" }, m_events);
        }

        [Fact]
        public void CallIsHeldAndTakenBack()
        {
            DeviceBase device = registered();
            int callId = device.Dial(0, "200");
            m_events.Clear();
            device.Hold(callId);
            device.Unhold(callId);
            Assert.Equal(new[] { "hold 1", "connected 1" }, m_events);
        }

        [Fact]
        public void CallOperationThatTheManagerRefusesThrows()
        {
            DeviceBase device = registered();
            int callId = device.Dial(0, "200");
            // Unhold on a connected call is refused as an invalid operation, and hanging up an
            // unknown id as an invalid argument; both are expected to throw.
            Assert.Throws<ApplicationException>(() => device.Unhold(callId));
            Assert.Throws<ApplicationException>(() => device.HangUp(callId + 1));
        }

        [Fact]
        public void HangUpEndsTheCall()
        {
            DeviceBase device = registered();
            int callId = device.Dial(0, "200");
            m_events.Clear();
            device.HangUp(callId);
            // The manager fires both disconnect and end, yet only one end event is expected.
            Assert.Equal(new[] { "end 1" }, m_events);
            Assert.Empty(device.GetCalls());
        }

        [Fact]
        public void CallIsTransferredBlindAndThroughAConsultationCall()
        {
            DeviceBase device = registered();
            device.BlindTransfer(device.Dial(0, "200"), "300");
            Assert.Empty(device.GetCalls());

            int first = device.Dial(0, "200");
            m_events.Clear();
            int consultation = device.Dial(0, first, "300");
            // The blind transfer ended call 1, so the first call is now 2: it goes on hold, then
            // call 3 is placed and connected.
            Assert.Equal(new[] { "hold 2", "calling 3", "calling 3", "connected 3" }, m_events);
            device.CompleteTransfer(first, consultation);
            Assert.Empty(device.GetCalls());
        }

        [Fact]
        public void ConferenceIsJoinedLeftAndCleared()
        {
            DeviceBase device = registered();
            int first = device.Dial(0, "200");
            int second = device.Dial(0, "300");
            int third = device.Dial(0, "400");
            m_events.Clear();
            device.JoinConference(new[] { first, second, third });
            device.LeaveConference(new[] { first });
            device.ClearConference();
            // Joining raises conferencing once for each call, and leaving returns call 1 to
            // connected. Clearing ends only the calls still in the conference, so call 1 survives.
            Assert.Equal(new[] { "conferencing 1", "conferencing 2", "conferencing 3", "connected 1", "end 2", "end 3" },
                         m_events);
            Assert.Equal(new[] { first }, device.GetCalls());
        }

        [Fact]
        public void EachSideLevelFollowsItsOwnGainAndMute()
        {
            DeviceBase device = registered();
            // A connected call is needed here; with none, both levels read 0.
            device.Dial(0, "200");
            device.SetSpeakerGainLevel(0.8f);
            device.SetMicGainLevel(0.5f);
            // Receive follows the speaker gain and send the mic gain: 0.8 × 100 = 80 and 0.5 × 100
            // = 50.
            Assert.Equal((80, 50), (device.GetReceiveLevel(), device.GetSendLevel()));

            // Muting one side zeroes only that side's level; the other side keeps its gain.
            device.MuteReceive(true);
            Assert.Equal((0, 50), (device.GetReceiveLevel(), device.GetSendLevel()));
            device.MuteReceive(false);
            device.MuteSend(true);
            Assert.Equal((80, 0), (device.GetReceiveLevel(), device.GetSendLevel()));
        }
    }
}
