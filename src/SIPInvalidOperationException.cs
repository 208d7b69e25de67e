/*
 * Thrown by SIPDevice registration on result 70013, with the fixed message
 * "SIP.Error.InvalidOperation".
 */
using PELDEBEX.ServerCluster.CustomException;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPInvalidOperationException : SIPApplicationException
    {
        public SIPInvalidOperationException()
            : base("SIP.Error.InvalidOperation")
        {
        }
    }
}
