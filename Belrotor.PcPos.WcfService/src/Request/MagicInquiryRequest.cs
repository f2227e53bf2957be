/*
 * Request body that adds an RRN, as a string, to the common fields.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class MagicInquiryRequest : BaseTransactionRequest
    {
        [DataMember]
        public string RRN { get; set; }
    }
}
