/*
 * WCF data contract adding a single inquiry id string to the base transaction request.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class InquiriedIdentifiedTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string InquiryId { get; set; }
    }
}
