using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class SaleTransactionRequest : BaseTransactionRequest
    {
        [DataMember]
        public string Amount { get; set; }

        [DataMember]
        public string SaleId { get; set; }

        /// <summary>
        /// "index:value" or "IBAN:value" pairs, comma-separated.
        /// </summary>
        [DataMember]
        public string MultiAccount { get; set; }

        /// <summary>
        /// "1" to "4": the split mode of MultiAccount.
        /// </summary>
        [DataMember]
        public string DivideType { get; set; }
    }
}
