using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// The answer of an operation: "0" when it went through, the PcPosBadInputException's code
    /// when the input was refused, "-1" for other failures.
    /// </summary>
    [DataContract]
    public class PcPosResponse
    {
        [DataMember]
        public string ResponseCode { get; set; }
    }
}
