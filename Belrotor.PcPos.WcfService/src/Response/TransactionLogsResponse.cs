/*
 * Wraps a list of PosLogResult entries with a status code and order id; PcPosStatus is derived
 * from PcPosStatusCode on every read and ignores assigned values.
 */
using Belrotor.PcPos.Core;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Response
{
    [DataContract]
    public class TransactionLogsResponse
    {
        [DataMember]
        public List<PosLogResult> Transactions { get; set; }

        [DataMember]
        public string PcPosStatus
        {
            get
            {
                return Core.Common.Utility.ErrorMessage(PcPosStatusCode);
            }
            set { }
        }
        [DataMember]
        public int PcPosStatusCode { get; set; }

        [DataMember]
        public string OrderId { get; set; }

        /// <summary>
        /// Stores the list as passed, so null stays null.
        /// </summary>
        public TransactionLogsResponse(List<PosLogResult> posLogResults)
        {
            Transactions = posLogResults;
        }
    }
}
