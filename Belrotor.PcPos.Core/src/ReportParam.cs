/*
 * Internal pair of a count and a report transaction type, both set by the constructor and still
 * assignable afterwards.
 */
namespace Belrotor.PcPos.Core
{
    internal class ReportParam
    {
        public ReportParam(int count, ReportTransactionType reportTransactionType)
        {
            Count = count;
            ReportTransactionType = reportTransactionType;
        }
        internal int Count { get; set; }

        public ReportTransactionType ReportTransactionType { get; set; }
    }
}
