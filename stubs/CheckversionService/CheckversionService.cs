// Stand-in for the workstation's web reference eValidatorWorkstation.cc.zalvavia.www (the vendor's
// update service client), which cannot be had here. There is no such server here: the call
// answers as an unreachable service does, with a WebException the caller reports.
using System.Net;

namespace eValidatorWorkstation.cc.zalvavia.www
{
    public class CheckversionService
    {
        /// <summary>
        /// The current version the service offers.
        /// </summary>
        public string eValidator()
        {
            throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
        }
    }
}
