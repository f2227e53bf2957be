#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;

#endregion

namespace PcPosActivex
{
    /// <summary>
    ///     Active x class Transaction result
    /// </summary>
    [ComVisible(true)]
    [Guid("014B8B43-83A6-43B5-8275-76AF7D6EF15A")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosTransactionResult")]
    public class PcPosTransactionResult : IPcPosTransactionResult
    {
        /// <summary>
        ///     Response Code
        /// </summary>
        public string ResponseCode { get; set; }

        /// <summary>
        ///     AMOUNT
        /// </summary>
        public string Amount { get; set; }

        /// <summary>
        ///     Card No
        /// </summary>
        public string CardNo { get; set; }

        /// <summary>
        ///     Transaction Date
        /// </summary>
        public string TransactionDate { get; set; }

        /// <summary>
        ///     RRN
        /// </summary>
        public string Rrn { get; set; }

        /// <summary>
        ///     PCPOS Status
        /// </summary>
        public int PcPosStatusCode { get; set; }

        /// <summary>
        ///     PCPOS Status message
        /// </summary>
        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);

        /// <summary>
        ///     Processing Code
        /// </summary>
        public string ProcessingCode { get; set; }

        /// <summary>
        ///     Transaction No
        /// </summary>
        public string TransactionNo { get; set; }

        /// <summary>
        ///     Transaction Time
        /// </summary>
        public string TransactionTime { get; set; }

        /// <summary>
        ///     Approval Code
        /// </summary>
        public string ApprovalCode { get; set; }

        /// <summary>
        ///     Terminal ID
        /// </summary>
        public string TerminalId { get; set; }

        /// <summary>
        ///     Merchant ID
        /// </summary>
        public string MerchantId { get; set; }

        /// <summary>
        ///     Optional Fields
        /// </summary>
        public string OptionalField { get; set; }

        /// <summary>
        ///     Log Order Id
        /// </summary>
        public string LogOrderId { get; set; }

        /// <summary>
        ///     Response Code Message
        /// </summary>
        public string ResponseCodeMessage { get; set; }

        /// <summary>
        /// COM hosts create this class by ProgId, which needs a public parameterless constructor.
        /// An instance made this way has null strings and PcPosStatusCode 0 until the host sets
        /// them.
        /// </summary>
        public PcPosTransactionResult()
        {
        }

        /// <summary>
        /// Copies every field of a terminal result into the COM-visible object. posResult must not
        /// be null; the first property read would throw.
        /// </summary>
        public PcPosTransactionResult(PosResult posResult)
        {
            ResponseCode = posResult.ResponseCode;
            Amount = posResult.Amount;
            ApprovalCode = posResult.ApprovalCode;
            CardNo = posResult.CardNo;
            TransactionDate = posResult.TransactionDate;
            Rrn = posResult.Rrn;
            // PcPosStatus stores nothing. It is recomputed from this code through
            // Utility.ErrorMessage on every read, so setting the code alone keeps the message in
            // step.
            PcPosStatusCode = posResult.PcPosStatusCode;
            ProcessingCode = posResult.ProcessingCode;
            TransactionNo = posResult.TransactionNo;
            TransactionTime = posResult.TransactionTime;
            TerminalId = posResult.TerminalId;
            MerchantId = posResult.MerchantId;
            OptionalField = posResult.OptionalField;
            // The order id of the terminal result is exposed as LogOrderId. The status interface
            // declares it read-only, but this class keeps a setter.
            LogOrderId = posResult.OrderId;
            ResponseCodeMessage = posResult.ResponseCodeMessage;
        }
    }
}
