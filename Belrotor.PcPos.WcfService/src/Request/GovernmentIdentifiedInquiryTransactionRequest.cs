/*
 * Declares a WCF data contract for an inquiry transaction request that adds, to the base request
 * fields, a top-level inquiry id and amount plus a list of per-entry inquiry records that the
 * serializer carries as nested members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class GovernmentIdentifiedInquiryTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string InquiryId { get; set; }

        [DataMember]
        public string Amount { get; set; }

        [DataMember]
        public List<InquiryIdData> InquiryIds { get; set; }

        /// <summary>
        /// Each entry pairs an IBAN with its own inquiry id, a decimal amount and an integer index.
        /// </summary>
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
