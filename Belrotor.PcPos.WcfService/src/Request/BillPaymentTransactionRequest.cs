/*
 * Request body for a bill payment: the common fields plus BillId and PayId.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class BillPaymentTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string BillId { get; set; }

        [DataMember]
        public string PayId { get; set; }
    }
}
