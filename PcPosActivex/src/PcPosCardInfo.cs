/*
 * Exposes to COM clients the card details a terminal returned for a card read: card info strings,
 * terminal and merchant ids, card number, and the request's status code and order id. PcPosStatus
 * is not stored; each read passes the current PcPosStatusCode to Utility.ErrorMessage, so setting
 * the code changes the text.
 */
#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;

#endregion

namespace PcPosActivex
{
    [ComVisible(true)]
    [Guid("76F78D14-7897-47F1-9FD5-49FC793CC491")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosCardInfo")]
    public class PcPosCardInfo : IPcPosCardInfo
    {
        public string CardInfo { get; set; }

        public string CardInfoN16 { get; set; }

        public string TerminalId { get; set; }

        public string MerchantId { get; set; }

        public string CardNo { get; set; }

        public int PcPosStatusCode { get; set; }

        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);

        public string LogOrderId { get; set; }

        public PcPosCardInfo()
        {
        }

        /// <summary>
        /// A null cardInfo throws NullReferenceException on the first read.
        /// </summary>
        public PcPosCardInfo(PosCardInfoResult cardInfo)
        {
            CardInfo = cardInfo.CardInfo;
            CardInfoN16 = cardInfo.CardInfoN16;
            TerminalId = cardInfo.TerminalId;
            MerchantId = cardInfo.MerchantId;
            CardNo = cardInfo.CardNo;
            PcPosStatusCode = cardInfo.PcPosStatusCode;
            LogOrderId = cardInfo.OrderId;
        }
    }
}
