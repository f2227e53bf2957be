/*
 * Device details returned by SyncGetPosDeviceInfo and passed to OnPosDeviceInfoResultEvent. Unlike
 * the other result interfaces it inherits no status base, so it carries no status code. Every
 * field is a string, Port included, although IPcPosActivex.Port is an int.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("6A1C2FFE-9067-4355-93C1-463DFA4E7110")]
    public interface IPcPosDeviceInfo
    {
        [DispId(0x10000120)]
        [ComVisible(true)]
        string Header { get; set; }


        [DispId(0x10000121)]
        [ComVisible(true)]
        string MerchantName { get; set; }


        [DispId(0x10000122)]
        [ComVisible(true)]
        string IpAddress { get; set; }


        [DispId(0x10000123)]
        [ComVisible(true)]
        string Port { get; set; }


        [DispId(0x10000124)]
        [ComVisible(true)]
        string TerminalId { get; set; }


        [DispId(0x10000125)]
        [ComVisible(true)]
        string MerchantId { get; set; }

        [DispId(0x10000126)]
        [ComVisible(true)]
        string BrandModel { get; set; }
    }
}
