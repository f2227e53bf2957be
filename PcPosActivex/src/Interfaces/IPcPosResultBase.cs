/*
 * Fields shared by a single transaction record: amount, card number, date, RRN, and response code
 * with its message, all as strings. Both IPcPosReport and IPcPosTransactionResult extend it.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("6B07B715-48ED-4983-AED7-9EDCE72C902E")]
    public interface IPcPosResultBase
    {
        [DispId(0x10000100)]
        string Amount { get; set; }

        [DispId(0x10000101)]
        string CardNo { get; set; }

        [DispId(0x10000102)]
        string TransactionDate { get; set; }

        [DispId(0x10000103)]
        string Rrn { get; set; }

        [DispId(0x10000104)]
        string ResponseCode { get; set; }

        [DispId(0x10000105)]
        string ResponseCodeMessage { get; set; }
    }



}
