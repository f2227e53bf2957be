using System.Collections.Generic;
using System.Runtime.Serialization;
using Belrotor.PcPos.Core;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// Transactions a report or a search found on the terminal.
    /// </summary>
    [DataContract]
    public class TransactionReportResponse : PcPosResponse
    {
        public TransactionReportResponse(List<PosReport> items)
        {
            Items = items;
        }

        [DataMember] public List<PosReport> Items { get; set; }
        [DataMember] public int PcPosStatusCode { get; set; }
        [DataMember] public string OrderId { get; set; }
    }
}
