/*
 * Dual COM interface for payment-terminal operations. Connection and request values are set
 * through properties and Set methods, and then a transaction, report, search or info call runs
 * against them. Most operations come in pairs: the Sync method returns its result object, while
 * the Async method returns void. Every member has a fixed DispId, so late-bound clients keep
 * working only while those numbers stay unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("B4C9BF96-A2B5-4B26-8D5F-F988BAD8B827")]
    public interface IPcPosActivex
    {
        [DispId(0x10000002)]
        string Ip { get; set; }

        [DispId(0x10000003)]
        int Port { get; set; }

        /// <summary>
        /// Timeouts and the amount are exchanged as strings, so this contract enforces no numeric
        /// format or range on them.
        /// </summary>
        [DispId(0x10000006)]
        string RetryTimeOut { get; set; }

        [DispId(0x10000007)]
        string Amount { get; set; }

        [DispId(0x10000014)]
        string PcPosDllVersion { get; }

        /// <summary>
        /// Takes only the bill identifiers and runs nothing. SyncBillPaymentTransaction and
        /// AsyncBillPaymentTransaction take no parameters, so they can only use values staged
        /// beforehand.
        /// </summary>
        [DispId(0x10000017)]
        void SetBillInfo(string billId, string payId);

        [DispId(0x1000001C)]
        string ResponseTimeout { get; set; }

        [DispId(0x1000001f)]
        string SerialNo { get; set; }

        [DispId(0x10000020)]
        string ComPortName { get; set; }

        /// <summary>
        /// ConnectionType and DeviceType are plain ints, and no enum constrains them at the COM
        /// boundary.
        /// </summary>
        [DispId(0x10000021)]
        int ConnectionType { get; set; }

        [DispId(0x10000022)]
        int DeviceType { get; set; }

        [DispId(0x10000200)]
        bool SetSaleId(string saleId);

        [DispId(0x10000201)]
        void AsyncBillPaymentTransaction();

        [DispId(0x10000202)]
        bool SetMultiAccountData(string multiAccountValue, int multiAccountMode);

        [DispId(0x10000203)]
        void AbortOperation();

        [DispId(0x10000204)]
        void AsyncSaleTransaction();

        [DispId(0x10000205)]
        void PcPosSearchPos(int port, int timeout);

        [DispId(0x10000206)]
        void NewPcPos();

        [DispId(0x10000207)]
        string GetSerialPort();

        [DispId(0x10000208)]
        void AsyncInquiriedIdentifiedTransaction();

        [DispId(0x10000209)]
        void AsyncGovernmentInquiriedIdentifiedTransaction();

        [DispId(0x1000020A)]
        void AsyncTransactionReport(int count, int type);

        [DispId(0x1000020B)]
        bool SetCardInfo(string cardInfo);

        [DispId(0x1000020C)]
        void AsyncCardInfo();

        [DispId(0x1000020D)]
        void StartGettingCardInfo();

        [DispId(0x1000020E)]
        void StopGettingCardInfo();

        [DispId(0x1000020F)]
        bool SetMultiAccountDataWithIban(string terminalId, string merchantId, string multiAccountValue, int multiAccountMode);

        [DispId(0x10000210)]
        PcPosCardInfo SyncCardInfo();

        [DispId(0x10000211)]
        PcPosTransactionResult SyncSaleTransaction();

        [DispId(0x10000212)]
        PcPosTransactionResult SyncInquiriedIdentifiedTransaction();

        [DispId(0x10000213)]
        PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction();

        [DispId(0x10000214)]
        PcPosReportResult SyncTransactionReport(int count, int type);

        [DispId(0x10000215)]
        bool SetOrderId(string orderId);

        [DispId(0x10000216)]
        PcPosReportResult SyncSearch();

        [DispId(0x10000217)]
        void AsyncSearch();

        /// <summary>
        /// Has the same signature as SyncTransactionReport, so only the name and DispId tell the
        /// two report variants apart.
        /// </summary>
        [DispId(0x10000218)]
        PcPosReportResult SyncTransactionReportV2(int count, int type);

        [DispId(0x10000219)]
        void AsyncTransactionReportV2(int count, int type);

        [DispId(0x1000021A)]
        bool SetSearchParam(string listSearchCodeValue);

        [DispId(0x1000021B)]
        PcPosTransactionResult SyncBillPaymentTransaction();

        [DispId(0x1000021C)]
        PcPosAccountsInfo SyncGetAccounts();

        [DispId(0x1000021D)]
        void AsyncGetAccounts();

        [DispId(0x1000021E)]
        PcPosDeviceInfo SyncGetPosDeviceInfo();

        [DispId(0x1000021F)]
        void AsyncGetPosDeviceInfo();

        [DispId(0x10000220)]
        PcPosTransactionResult SyncFixedDutyTransaction();

        [DispId(0x10000221)]
        void AsyncFixedDutyTransaction();

        /// <summary>
        /// Overloads the parameterless SyncFixedDutyTransaction. IDispatch binds by name and
        /// DispId, not by parameter list, so late-bound callers reach each overload only through
        /// its own DispId.
        /// </summary>
        [DispId(0x10000222)]
        PcPosTransactionResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count,
            string orderId);

        /// <summary>
        /// The same rule as the overload above applies here: it is reached through a DispId
        /// separate from the parameterless AsyncFixedDutyTransaction.
        /// </summary>
        [DispId(0x10000223)]
        void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId);

        [DispId(0x10000224)]
        PcPosTransactionResult SyncCommodityBasket();

        [DispId(0x10000225)]
        void AsyncCommodityBasket();

        [DispId(0x10000226)]
        PcPosTransactionResult SyncFoodSafety();

        [DispId(0x10000227)]
        void AsyncFoodSafety();

        /// <summary>
        /// This overload takes the sale ids and order id directly, and its DispId keeps it apart
        /// from the parameterless version.
        /// </summary>
        [DispId(0x10000228)]
        PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId);

        [DispId(0x10000229)]
        void AsyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId);
        #region pcpos6

        [DispId(0x1000022A)]
        void AsyncSaleTransactionMagic();

        /// <summary>
        /// Unlike the other methods in this region, it takes the terminal, merchant and rrn values
        /// as arguments and returns void.
        /// </summary>
        [DispId(0x1000022B)]
        void InquiryTransactionMagic(string terminalId, string merchantId, string rrn);

        [DispId(0x1000022C)]
        void SetMagicData(string terminalId, string merchantId, string payId, string orderId);

        [DispId(0x1000022D)]
        bool SetAdvertisementData(string advertisementData);
        #endregion
    }
}
