/*
 * Thrown by SIPDevice registration on result 403, with the fixed message "SIP.Error.BadPassword".
 */
using PELDEBEX.ServerCluster.CustomException;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPBadPasswordException : SIPApplicationException
    {
        public SIPBadPasswordException() :
            base("SIP.Error.BadPassword")
        {
        }
    }
}
