/*
 * Report result made of an array of report entries plus the status fields from
 * IPcPosStatusResultBase.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("DE1F2DDA-3FD3-421B-ACD5-2F39B010D7E5")]
    public interface IPcPosReportResult : IPcPosStatusResultBase
    {
        [DispId(0x10000053)]
        [ComVisible(true)]
        PcPosReport[] TransactionReports { get; set; }
    }
}
