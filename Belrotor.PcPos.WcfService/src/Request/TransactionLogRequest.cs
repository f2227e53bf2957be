/*
 * Data contract for a transaction-log request, adding a string count and a transaction type to the
 * base request.
 */
using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
   [DataContract]
   public class TransactionLogRequest : BaseTransactionRequest
    {
        [DataMember]
        public string Count { get; set; }

        [DataMember]
        public TransactionType TransactionType { get; set; }
    }
}
