/*
 * One transaction row of a terminal report or search, made COM-visible. The PosReport constructor
 * copies its fields as strings, so amounts, dates and times reach the client in whatever text form
 * the terminal sent. PcPosReportResult builds an array of these from a report's items.
 */
#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;

#endregion

namespace PcPosActivex
{
    [ComVisible(true)]
    [Guid("49AD2B5D-F00D-4533-917F-2C531D08417F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosReport")]
    public class PcPosReport : IPcPosReport
    {
        public string Amount { get; set; }

        public string CardNo { get; set; }

        public string TransactionDate { get; set; }

        public string Rrn { get; set; }

        public string ResponseCode { get; set; }

        public string ResponseCodeMessage { get; set; }

        public string TransactionType { get; set; }

        public string TransactionNo { get; set; }

        public string TransactionTime { get; set; }

        public string OrderId { get; set; }

        /// <summary>
        /// The public parameterless constructor lets COM create an empty row. Rows built this way
        /// can be passed to PcPosReportResult(PcPosReport[]).
        /// </summary>
        public PcPosReport()
        {
        }

        /// <summary>
        /// A null report throws NullReferenceException on the first copy.
        /// </summary>
        public PcPosReport(PosReport report)
        {
            Amount = report.Amount;
            CardNo = report.CardNo;
            TransactionDate = report.TransactionDate;
            Rrn = report.Rrn;
            ResponseCode = report.ResponseCode;
            ResponseCodeMessage = report.ResponseCodeMessage;
            TransactionType = report.TransactionType;
            TransactionNo = report.TransactionNo;
            TransactionTime = report.TransactionTime;
            OrderId = report.OrderId;
        }
    }
}
