// Plays the phone client: picks the device by name, makes the SIPServer stand-in at "localhost"
// with the accounts given as user:password, prints each event of the device, and hands each
// command read from standard input to the DeviceBase member that it names (see the README).
using System;
using System.Globalization;
using System.Linq;
using log4net;
using log4net.Config;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.Library.SIP;

// With no arguments name is null; any name that ifMatchDevice rejects ends the program with exit
// code 1 before anything is set up.
string name = args.FirstOrDefault();
if (!SIPDevice.ifMatchDevice(name))
{
    Console.WriteLine("'{0}' is not a SIP device name.", name);
    return 1;
}

// Registration finds a server by the proxy address given to init, so "init alice secret localhost"
// reaches this one and no other proxy does.
SIPServer server = new SIPServer("localhost");
// Each later argument splits at its first colon only: "bob:pa:ss" gives user bob with password
// "pa:ss", and "bob" alone gives the empty password.
foreach (string[] account in args.Skip(1).Select(a => a.Split(':', 2)))
{
    server.AddAccount(account[0], account.Length > 1 ? account[1] : "");
}

// Sends log4net output for DeviceBase's assembly, which holds the shared device logger, to the
// console.
BasicConfigurator.Configure(LogManager.GetRepository(typeof(DeviceBase).Assembly));
// The manager binds loopback UDP port 5060; if that port is taken the bind fails silently, and a
// later init fails instead.
DeviceBase device = new SIPDevice(name, new SIPManager(5060));
device.OnDeviceStatusChanged += (sender, status) => Console.WriteLine("OnDeviceStatusChanged {0}", status);
device.OnCalling += (sender, lineId, callId) => Console.WriteLine("OnCalling line {0} call {1}", lineId, callId);
device.OnConnected += (sender, lineId, callId) => Console.WriteLine("OnConnected line {0} call {1}", lineId, callId);
device.OnEnd += (sender, lineId, callId) => Console.WriteLine("OnEnd line {0} call {1}", lineId, callId);
device.OnHold += (sender, lineId, callId) => Console.WriteLine("OnHold line {0} call {1}", lineId, callId);
device.OnOffering += (sender, lineId, callId) => Console.WriteLine("OnOffering line {0} call {1}", lineId, callId);
device.OnConferencing += (sender, callIds) => Console.WriteLine("OnConferencing calls {0}", string.Join(" ", callIds));
// Prints the number before the name, the reverse of the handler's order, so "ring 777 Carol"
// prints from '777' 'Carol'.
device.OnCallerId += (sender, lineId, callId, callerIdName, callerId, blocked, outOfArea) =>
    Console.WriteLine("OnCallerId line {0} call {1} from '{2}' '{3}' blocked {4} out of area {5}",
                      lineId, callId, callerId, callerIdName, blocked, outOfArea);

string input;
while ((input = Console.ReadLine()) != null)
{
    // Runs of spaces count as one separator, and a blank line is skipped rather than reported as
    // unknown.
    string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    // A missing word, a bad number or a refusal by the device is printed as the exception's type
    // and message, and the loop goes on.
    try
    {
        Console.WriteLine(run(words));
    }
    catch (Exception ex)
    {
        Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
    }
}
return 0;

string run(string[] w)
{
    // Ids are parsed only for join and leave: "join 1 2" gives [1, 2], and a word that is not a
    // number throws before the device is touched.
    int[] ids = w[0] == "join" || w[0] == "leave" ? w.Skip(1).Select(int.Parse).ToArray() : null;
    switch (w[0])
    {
        case "init":
            // Takes account name, password and proxy, in that order.
            return registration(() => device.InitDevice(new Account
            {
                Name = w[1], Password = w[2], SIPProxy = w[3], SpeakGainLevel = 1.0f, MicGainLevel = 1.0f
            }));
        case "close": return registration(device.CloseDevice);
        case "reconnect": return registration(device.ReconnectDevice);
        // GetLines is null before any init, which prints as none.
        case "status":
            Account account = device.Account;
            return string.Format("name '{0}' status {1} account {2} at {3} lines {4} next free line {5} calls {6}",
                                 device.DeviceName, device.DeviceStatus, account?.Name, account?.SIPProxy,
                                 device.GetLines() == null ? "none" : string.Join(" ", device.GetLines().Select(show)),
                                 show(device.GetNextAvailableLine()), string.Join(" ", device.GetCalls()));
        case "dial": return "call " + device.Dial(0, w[1]);
        // Takes the call to put on hold first, then the number to dial.
        case "consult": return "call " + device.Dial(0, int.Parse(w[1]), w[2]);
        case "answer": return done(() => device.Answer(int.Parse(w[1])));
        case "hold": return done(() => device.Hold(int.Parse(w[1])));
        case "unhold": return done(() => device.Unhold(int.Parse(w[1])));
        case "hangup": return done(() => device.HangUp(int.Parse(w[1])));
        case "transfer": return done(() => device.BlindTransfer(int.Parse(w[1]), w[2]));
        case "complete": return done(() => device.CompleteTransfer(int.Parse(w[1]), int.Parse(w[2])));
        case "join": return done(() => device.JoinConference(ids));
        case "leave": return done(() => device.LeaveConference(ids));
        case "clear": return done(device.ClearConference);
        // Any word other than on unmutes.
        case "mute-receive": return done(() => device.MuteReceive(w[1] == "on"));
        case "mute-send": return done(() => device.MuteSend(w[1] == "on"));
        case "levels": return string.Format("receive {0} send {1}", device.GetReceiveLevel(), device.GetSendLevel());
        // The invariant culture makes "0.5" parse the same under every locale.
        case "mic-gain": return done(() => device.SetMicGainLevel(float.Parse(w[1], CultureInfo.InvariantCulture)));
        case "speaker-gain": return done(() => device.SetSpeakerGainLevel(float.Parse(w[1], CultureInfo.InvariantCulture)));
        case "ring":
            string user = device.Account?.Name;
            // Plays a far phone calling the registered account: "ring 777 Carol Smith" offers a
            // call from 777 named Carol Smith.
            return server.Ring(user, w[1], string.Join(" ", w.Skip(2))) ? "ringing " + user : "nobody is registered as " + user;
        default: return "unknown command '" + w[0] + "'";
    }
}

// Returns ok only when the action returns; an exception goes to the loop's catch.
string done(Action action)
{
    action();
    return "ok";
}

string registration(Action action)
{
    action();
    return "status " + device.DeviceStatus;
}

string show(Line line)
{
    return line == null ? "none" : line.Id + ":" + line.Name;
}
