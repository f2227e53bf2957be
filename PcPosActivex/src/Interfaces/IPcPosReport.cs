/*
 * One transaction entry in a report. It adds type, number, time and order id to the amount, card,
 * date, RRN and response fields of IPcPosResultBase.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("DE5239B5-F6B2-4E8A-8CC7-CDA246008369")]
    public interface IPcPosReport : IPcPosResultBase
    {
        [DispId(0x10000050)]
        string TransactionType { get; set; }

        [DispId(0x10000051)]
        string TransactionNo { get; set; }

        [DispId(0x10000052)]
        string TransactionTime { get; set; }

        [DispId(0x10000070)]
        string OrderId { get; set; }
    }
}
