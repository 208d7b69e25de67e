// Stand-in for the account settings of the maker's SIP engine (see SIPManager.cs).
namespace PELDEBEX.Library.SIP
{
    public class Configuration
    {
        public string UserAccount { get; set; }
        public string Password { get; set; }
        public string SIPProxy { get; set; }
        public string STUNDomain { get; set; }
        public float SpeakerGainLevel { get; set; }
        public float MicGainLevel { get; set; }
    }
}
