/*
 * Reply that reports the service's own version. The constructor sets the success code "0" and
 * reads the version of the assembly that holds this class.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// General information about the service: its version.
    /// </summary>
    [DataContract]
    public class PcPosInfoResponse : PcPosResponse
    {
        public PcPosInfoResponse()
        {
            ResponseCode = "0";
            Version = typeof(PcPosInfoResponse).Assembly.GetName().Version.ToString();
        }

        [DataMember]
        public string Version { get; set; }
    }
}
