// Example host of the PcPos ActiveX control: creates it, points it at a terminal, runs one sale
// synchronously and one asynchronously, and prints what comes back.
//
//   mono PcPosActivexExample.exe <terminal ip> <port> <amount> <order id>
using System;
using System.Threading;
using PcPosActivex;

internal static class Program
{
    private static void Main(string[] args)
    {
        var control = new PcPosActivexControl();
        control.NewPcPos();
        control.ConnectionType = 1;
        control.Ip = args[0];
        control.Port = int.Parse(args[1]);
        control.Amount = args[2];
        control.SetOrderId(args[3]);
        control.ResponseTimeout = "60000,5000,5000";

        var done = new ManualResetEvent(false);
        control.OnSaleResultEvent += result =>
        {
            Print("Async sale", result);
            done.Set();
        };

        Print("Sync sale", control.SyncSaleTransaction());
        control.AsyncSaleTransaction();
        done.WaitOne(70000);
    }

    private static void Print(string title, PcPosTransactionResult result)
    {
        Console.WriteLine("{0}: status {1} ({2}), response code {3}, amount {4}, order id {5}, card {6}, RRN {7}",
            title, result.PcPosStatusCode, result.PcPosStatus, result.ResponseCode, result.Amount, result.LogOrderId,
            result.CardNo, result.Rrn);
    }
}
