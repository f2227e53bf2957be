/*
 * WCF data contract for a transaction request that adds a top-level inquiry id and a string amount
 * to the base transaction request, plus a list of nested entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class GovernmentInquiriedIdentifiedTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string InquiryId { get; set; }

        [DataMember]
        public string Amount { get; set; }

        /// <summary>
        /// Each entry pairs an IBAN with its own inquiry id and decimal amount.
        /// </summary>
        [DataMember]
        public List<InquiryIdData> InquiryIds { get; set; }

        [DataContract]
        public class InquiryIdData
        {
            [DataMember]
            public int Index { get; set; }
            [DataMember]
            public string IBAN { get; set; }
            [DataMember]
            public string InquiryId { get; set; }
            [DataMember]
            public decimal Amount { get; set; }
        }
    }
}
