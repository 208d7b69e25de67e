// Stand-in for the call event types of the maker's SIP engine (see SIPManager.cs).
namespace PELDEBEX.Library.SIP.CallEventArgs
{
    /// <summary>
    /// The call that an event tells of; CallerId and CallerIdName are the far phone's.
    /// </summary>
    public class CallInfo
    {
        public int AddressId { get; set; }
        public int CallId { get; set; }
        public string CallerId { get; set; }
        public string CallerIdName { get; set; }
        public bool CallerIdBlocked { get; set; }
        public bool CallerIdOutOfArea { get; set; }
    }

    public class CallEvent
    {
        public int CallHandle { get; set; }
        public CallInfo CallInfo { get; set; }
    }

    public class CallBeginEvent : CallEvent { }
    public class CallBusyEvent : CallEvent { }
    public class CallConferencedEvent : CallEvent { }
    public class CallConnectedEvent : CallEvent { }
    public class CallDialtoneEvent : CallEvent { }
    public class CallDisconnectedEvent : CallEvent { }
    public class CallEndEvent : CallEvent { }
    public class CallerIdEvent : CallEvent { }
    public class CallHoldEvent : CallEvent { }
    public class CallInfoChangedEvent : CallEvent { }
    public class CallOfferingEvent : CallEvent { }
    public class CallRingBackEvent : CallEvent { }
}
