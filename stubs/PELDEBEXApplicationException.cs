// Stand-in for the maker's exception base (PELDEBEX.ServerCluster.CustomException), which can't
// be had here: an ApplicationException carrying its message.
using System;

namespace PELDEBEX.ServerCluster.CustomException
{
    public class PELDEBEXApplicationException : ApplicationException
    {
        public PELDEBEXApplicationException(string message) :
            base(message)
        {
        }
    }
}
