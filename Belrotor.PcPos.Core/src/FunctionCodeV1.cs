/*
 * Four-digit string function codes in request/response pairs: each request has an odd code and its
 * response the next even code, from 0001/0002 up to 0017/0018. The class holds only these
 * constants and an empty constructor.
 */
namespace Belrotor.PcPos.Core
{
    internal class FunctionCodeV1
    {
        public const string TransactionReportReq = "0001";
        public const string TransactionReportRes = "0002";
        public const string CardInfoReq = "0003";
        public const string CardInfoRes = "0004";
        public const string PosDeviceInfoReq = "0005";
        public const string PosDeviceInfoRes = "0006";
        public const string CommodityBasketReq = "0007";
        public const string CommodityBasketRes = "0008";
        public const string FoodSafetyReq = "0009";
        public const string FoodSafetyRes = "0010";
        public const string IbansReq = "0011";
        public const string IbansRes = "0012";
        public const string TransactionReportReqV2 = "0013";
        public const string TransactionReportResV2 = "0014";
        public const string SearchByOrderIdReqV2 = "0015";
        public const string SearchByOrderIdResV2 = "0016";
        public const string TransactionSearchFullReq = "0017";
        public const string TransactionSearchFullRes = "0018";
        /// <summary>
        /// 0020 is a response with no matching request code in this class, and 0019 is not assigned
        /// here.
        /// </summary>
        public const string WebSocketRes = "0020";
        public FunctionCodeV1()
        {
        }
    }
}
