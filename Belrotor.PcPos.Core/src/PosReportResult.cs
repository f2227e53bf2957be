/*
 * Report result with a list of PosReport items that is empty by default or is the given list as
 * is, plus an order id.
 */
using System.Collections.Generic;

namespace Belrotor.PcPos.Core
{
    public class PosReportResult : PosResultBase
    {

        public List<PosReport> Items { get; set; }
        public PosReportResult()
        {
            Items = new List<PosReport>();
        }
        public PosReportResult(List<PosReport> obj)
        {
            Items = obj;
        }
        public string OrderId { get; set; }
    }
}
