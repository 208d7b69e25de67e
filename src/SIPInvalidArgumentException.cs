/*
 * Thrown by SIPDevice registration on result 404 or 70004, with the fixed message
 * "SIP.Error.InvalidArgument".
 */
using PELDEBEX.ServerCluster.CustomException;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPInvalidArgumentException : SIPApplicationException
    {
        public SIPInvalidArgumentException() :
            base("SIP.Error.InvalidArgument")
        {
        }
    }
}
