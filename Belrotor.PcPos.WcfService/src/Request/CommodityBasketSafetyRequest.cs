/*
 * Request body that adds an amount, kept as a string, to the common fields.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class CommodityBasketSafetyRequest : BaseTransactionRequest
    {
        [DataMember]
        public string Amount { get; set; }
    }
}
