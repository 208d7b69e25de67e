/*
 * Thrown by SIPDevice registration on result 502, with the fixed message "SIP.Error.BadGateway".
 */
using PELDEBEX.ServerCluster.CustomException;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPBadGatewayException : SIPApplicationException
    {
        public SIPBadGatewayException() :
            base("SIP.Error.BadGateway")
        {
        }
    }
}
