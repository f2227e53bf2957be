/*
 * Wraps a terminal report for COM clients as a PcPosReport array, together with the request's
 * status code and order id. The PosReportResult constructor converts each item through
 * PcPosReport's constructor.
 */
#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;

#endregion

namespace PcPosActivex
{
    [ComVisible(true)]
    [Guid("AC6F565B-ED29-4E0E-8D1F-DB0E5F18DA46")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosReportResult")]
    public class PcPosReportResult : IPcPosReportResult
    {
        public PcPosReport[] TransactionReports { get; set; }

        public int PcPosStatusCode { get; set; }

        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);

        public string OrderId { get; set; }

        /// <summary>
        /// LogOrderId reads OrderId, so setting OrderId changes both.
        /// </summary>
        public string LogOrderId => OrderId;

        public PcPosReportResult()
        {
        }

        /// <summary>
        /// Sets only the rows; the status code stays 0 and the order id null.
        /// </summary>
        public PcPosReportResult(PcPosReport[] reports)
        {
            TransactionReports = reports;
        }

        public PcPosReportResult(PosReportResult reportResult)
        {
            TransactionReports = reportResult.Items.ConvertAll(r => new PcPosReport(r)).ToArray();
            PcPosStatusCode = reportResult.PcPosStatusCode;
            OrderId = reportResult.OrderId;
        }
    }
}
