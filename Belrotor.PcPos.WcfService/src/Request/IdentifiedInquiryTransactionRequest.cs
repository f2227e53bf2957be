/*
 * Declares a WCF data contract request that adds one inquiry identifier to the base transaction
 * request.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class IdentifiedInquiryTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string InquiryId { get; set; }
    }
}
