/*
 * Request body for a report: how many rows to fetch, and which kind of transaction, both given as
 * integers.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public class TransactionReportRequest : BaseTransactionRequest
    {
        [DataMember]
        public int Count { get; set; }

        /// <summary>
        /// A ReportTransactionType number.
        /// </summary>
        [DataMember]
        public int TransactionType { get; set; }
    }
}
