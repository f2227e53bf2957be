/*
 * Card-read result exposed to COM. It holds the card data in two string forms, the terminal and
 * merchant ids and the card number, plus the status fields from IPcPosStatusResultBase.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("21B4D8AD-CDDB-43AB-921D-342FA90EE8B8")]
    public interface IPcPosCardInfo : IPcPosStatusResultBase
    {
        [DispId(0x10000054)]
        [ComVisible(true)]
        string CardInfo { get; set; }
        [DispId(0x10000055)]
        [ComVisible(true)]
        string CardInfoN16 { get; set; }

        [ComVisible(true)]
        [DispId(0x10000056)]
        string TerminalId { get; set; }

        [ComVisible(true)]
        [DispId(0x10000057)]
        string MerchantId { get; set; }

        [ComVisible(true)]
        [DispId(0x10000058)]
        string CardNo { get; set; }
    }
}
