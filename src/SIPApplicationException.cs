/*
 * Base for the SIP client's exceptions; passes its message string unchanged to
 * PELDEBEXApplicationException.
 */
using PELDEBEX.ServerCluster.CustomException;

namespace PELDEBEX.Client.Phone.SIP
{
    public class SIPApplicationException : PELDEBEXApplicationException
    {
        public SIPApplicationException(string message) :
            base(message)
        {
        }
    }
}
