/*
 * Turns a transaction result from the terminal (PosResult) into a WCF data contract. The
 * constructor copies its values one by one, and the properties marked DataMember are what the
 * service serializes back to callers. Nothing is derived or checked on the way.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Belrotor.PcPos.Core;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// A transaction's result as the terminal reported it.
    /// </summary>
    [DataContract]
    public class TransactionResponse : PcPosResponse
    {
        /// <summary>
        /// Every value is read from posResult, so a null posResult throws NullReferenceException on
        /// the first assignment. ResponseCode is not declared here, so the compiler resolves it to
        /// a member inherited from PcPosResponse.
        /// </summary>
        public TransactionResponse(PosResult posResult)
        {
            ResponseCode = posResult.ResponseCode;
            ResponseCodeMessage = posResult.ResponseCodeMessage;
            Amount = posResult.Amount;
            CardNo = posResult.CardNo;
            ProcessingCode = posResult.ProcessingCode;
            TransactionNo = posResult.TransactionNo;
            TransactionDate = posResult.TransactionDate;
            TransactionTime = posResult.TransactionTime;
            Rrn = posResult.Rrn;
            ApprovalCode = posResult.ApprovalCode;
            TerminalId = posResult.TerminalId;
            MerchantId = posResult.MerchantId;
            OptionalField = posResult.OptionalField;
            OrderId = posResult.OrderId;
            SaleId = posResult.SaleId;
            ExtraData = posResult.ExtraData;
            // The status text is taken as the result carried it, not looked up from
            // PcPosStatusCode. The ActiveX result classes instead derive theirs from the code
            // through Utility.ErrorMessage.
            PcPosStatusCode = posResult.PcPosStatusCode;
            PcPosStatus = posResult.PcPosStatus;
        }

        [DataMember] public string ResponseCodeMessage { get; set; }
        [DataMember] public string Amount { get; set; }
        [DataMember] public string CardNo { get; set; }
        [DataMember] public string ProcessingCode { get; set; }
        [DataMember] public string TransactionNo { get; set; }
        [DataMember] public string TransactionDate { get; set; }
        [DataMember] public string TransactionTime { get; set; }
        [DataMember] public string Rrn { get; set; }
        [DataMember] public string ApprovalCode { get; set; }
        [DataMember] public string TerminalId { get; set; }
        [DataMember] public string MerchantId { get; set; }
        [DataMember] public string OptionalField { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public string SaleId { get; set; }
        [DataMember] public List<ExtraDataResult> ExtraData { get; set; }
        [DataMember] public int PcPosStatusCode { get; set; }
        [DataMember] public string PcPosStatus { get; set; }
    }
}
