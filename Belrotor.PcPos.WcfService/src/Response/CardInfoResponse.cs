/*
 * Carries card data from a PosCardInfoResult into a JSON reply. The copying constructor takes
 * every field across, ResponseCode included. The empty constructor lets serialization build an
 * instance and leaves all fields unset.
 */
using System.Runtime.Serialization;
using Belrotor.PcPos.Core;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// The card read on the terminal.
    /// </summary>
    [DataContract]
    public class CardInfoResponse : PcPosResponse
    {
        public CardInfoResponse()
        {
        }

        /// <summary>
        /// cardInfo must not be null, because its members are read without a check.
        /// </summary>
        public CardInfoResponse(PosCardInfoResult cardInfo)
        {
            CardInfo = cardInfo.CardInfo;
            CardInfoN16 = cardInfo.CardInfoN16;
            CardNo = cardInfo.CardNo;
            TerminalId = cardInfo.TerminalId;
            MerchantId = cardInfo.MerchantId;
            PcPosStatusCode = cardInfo.PcPosStatusCode;
            OrderId = cardInfo.OrderId;
            ResponseCode = cardInfo.ResponseCode;
        }

        [DataMember] public string CardInfo { get; set; }
        [DataMember] public string CardInfoN16 { get; set; }
        [DataMember] public string CardNo { get; set; }
        [DataMember] public string TerminalId { get; set; }
        [DataMember] public string MerchantId { get; set; }
        [DataMember] public int PcPosStatusCode { get; set; }
        [DataMember] public string OrderId { get; set; }
    }
}
