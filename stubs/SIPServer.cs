// Stand-in for the SIP server that SIPManager registers with, and for its far phones: accounts
// and registrations live in memory, and no SIP is spoken.
using System.Collections.Generic;

namespace PELDEBEX.Library.SIP
{
    public class SIPServer
    {
        /// <summary>
        /// The server that answers at each address: the newest one made there.
        /// </summary>
        static readonly Dictionary<string, SIPServer> s_servers = new Dictionary<string, SIPServer>();

        readonly Dictionary<string, string> m_passwords = new Dictionary<string, string>();

        readonly Dictionary<string, SIPManager> m_registrations = new Dictionary<string, SIPManager>();

        public SIPServer(string address) =>
            s_servers[address] = this;

        internal static SIPServer At(string address) =>
            s_servers.TryGetValue(address, out SIPServer server) ? server : null;

        public void AddAccount(string user, string password) =>
            m_passwords[user] = password;

        /// <summary>
        /// 0, or the SIP status that refuses the registration: 404 unknown user, 403 wrong password.
        /// </summary>
        internal int Register(string user, string password, SIPManager manager)
        {
            if (!m_passwords.TryGetValue(user, out string known))
                return 404;
            if (known != password)
                return 403;
            m_registrations[user] = manager;
            return 0;
        }

        internal void Unregister(string user) =>
            m_registrations.Remove(user);

        /// <summary>
        /// A far phone calls whoever is registered as user; false when nobody is.
        /// </summary>
        public bool Ring(string user, string callerId, string callerIdName)
        {
            if (!m_registrations.TryGetValue(user, out SIPManager manager))
                return false;
            manager.Offer(callerId, callerIdName);
            return true;
        }
    }
}
