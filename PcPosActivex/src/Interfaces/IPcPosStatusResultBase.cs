/*
 * Status code and its text, shared by result objects.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("C5B54F1A-318B-429E-8E4E-BF69D2061723")]
    public interface IPcPosStatusResultBase
    {
        [DispId(0x10000110)]
        int PcPosStatusCode { get; set; }


        /// <summary>
        /// Read-only here. PcPosTransactionResult computes it from PcPosStatusCode through
        /// Utility.ErrorMessage, so it follows the code.
        /// </summary>
        [DispId(0x10000111)]
        string PcPosStatus { get; }


        [DispId(0x10000112)]
        string LogOrderId { get; }
    }
}
