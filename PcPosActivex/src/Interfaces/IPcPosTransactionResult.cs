/*
 * Full result of a payment transaction. It combines the record fields of IPcPosResultBase and the
 * status fields of IPcPosStatusResultBase, and adds processing, approval, terminal, merchant and
 * optional fields. PcPosTransactionResult fills it by copying each value from a PosResult.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("96E6E0FB-268A-4D8D-BC79-F833F2CDCE6A")]
    public interface IPcPosTransactionResult : IPcPosResultBase, IPcPosStatusResultBase
    {
        [DispId(0x10000059)]
        string ProcessingCode { get; set; }

        [DispId(0x1000005A)]
        string TransactionNo { get; set; }

        [DispId(0x1000005B)]
        string TransactionTime { get; set; }

        [DispId(0x1000005C)]
        string ApprovalCode { get; set; }

        [DispId(0x1000005D)]
        string TerminalId { get; set; }

        [DispId(0x1000005E)]
        string MerchantId { get; set; }

        [DispId(0x1000005F)]
        string OptionalField { get; set; }
    }
}
