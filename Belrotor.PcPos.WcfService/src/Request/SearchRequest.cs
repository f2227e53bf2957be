/*
 * Request body that adds ParamOrderId, a field separate from the inherited OrderId.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class SearchRequest : BaseTransactionRequest
    {
        [DataMember]
        public string ParamOrderId { get; set; }
    }
}
