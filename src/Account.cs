namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// The account that a device registers with.
    /// </summary>
    public class Account
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public string SIPProxy { get; set; }

        public string STUNDomain { get; set; }

        public float SpeakGainLevel { get; set; }

        public float MicGainLevel { get; set; }
    }
}
