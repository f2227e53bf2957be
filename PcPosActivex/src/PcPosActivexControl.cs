/*
 * Exposes a payment-terminal library to COM and scripting hosts as an ActiveX control. A host must
 * call NewPcPos first: it creates the PcPosBusiness instance that every property and operation
 * forwards to, and it wires that instance's result events to private handlers. The handlers wrap
 * each library result in a COM-facing type and raise it again through the public events. Sync
 * methods return the wrapped result and log and rethrow failures. Most Async methods log and
 * swallow failures and deliver results only through events. Host input arrives as comma- and
 * colon-separated strings that are parsed here before being passed on. Device discovery runs on a
 * separate PcPosDiscovery object.
 */
using PcPosActivex.Interfaces;
using Newtonsoft.Json;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Jobs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static System.Environment;

namespace PcPosActivex
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only IPcPosActivex as the default interface.
    /// Events reach them through the IComEvents source interface, whose methods are matched to this
    /// class's public events by name. Renaming an event without changing IComEvents breaks its
    /// delivery to COM sinks.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IComEvents))]
    [ComDefaultInterface(typeof(IPcPosActivex))]
    [Guid("24AF1275-4E31-4F79-AD99-80AD5945066A")]
    [ProgId("PcPosActivex.PcPosActivexControl")]
    [ComVisible(true)]
    public class PcPosActivexControl : IPcPosActivex, IObjectSafety
    {
        /// <summary>
        /// Each delegate type is hidden from COM. Script clients never see these types and receive
        /// the events through the source interface instead. Each delegate carries one converted
        /// result object, or a JSON string in the discovery case.
        /// </summary>
        [ComVisible(false)]
        public delegate void PcPosDiscoveryEvent(string serialize);

        [ComVisible(false)]
        public delegate void PcPosResultEvent(PcPosTransactionResult pResult);

        [ComVisible(false)]
        public delegate void PcPosCardInfoResultEvent(PcPosCardInfo pCardInfo);

        [ComVisible(false)]
        public delegate void PcPosReportResultEvent(PcPosReportResult pReports);

        [ComVisible(false)]
        public delegate void PcPosDeviceInfoResultEvent(PcPosDeviceInfo pDeviceInfo);

        [ComVisible(false)]
        public delegate void PcPosAccountsInfoResultEvent(PcPosAccountsInfo pAccountsInfo);



        /// <summary>
        /// Raised with the JSON array of devices found by PcPosSearchPos.
        /// </summary>
        public event PcPosDiscoveryEvent OnPosDiscoveryEvent;

        /// <summary>
        /// The next four events share one delegate type, because sale, bill payment and both
        /// inquiry flows all produce a PcPosTransactionResult.
        /// </summary>
        public event PcPosResultEvent OnSaleResultEvent;

        public event PcPosResultEvent OnBillPaymentResultEvent;
        public event PcPosResultEvent OnInquiriedIdentifiedResultEvent;
        public event PcPosResultEvent OnGovernmentInquiriedIdentifiedResultEvent;

        /// <summary>
        /// Raised by OnCardInfoResult after Async card reads and StartGettingCardInfo, provided the
        /// wrapped result converts without an exception.
        /// </summary>
        public event PcPosCardInfoResultEvent OnCardInfoResultEvent;
        public event PcPosReportResultEvent OnReportResultEvent;
        public event PcPosDeviceInfoResultEvent OnPosDeviceInfoResultEvent;
        public event PcPosAccountsInfoResultEvent OnAccountInfoResultEvent;

        /// <summary>
        /// Null until NewPcPos runs. Every property and operation below dereferences it, so calling
        /// them earlier throws a NullReferenceException. In the Sync and Async wrappers that
        /// exception is logged; the Sync ones rethrow it.
        /// </summary>
        private PcPosBusiness _pcPos;
        /// <summary>
        /// Replaced on each PcPosSearchPos call. Keeping the reference holds the discovery object,
        /// and its event subscription, for the life of the control.
        /// </summary>
        private PcPosDiscovery _pcPosSearch;

        /// <summary>
        /// Only prepares the log folder. No terminal object exists yet, so a host must still call
        /// NewPcPos before using any device member.
        /// </summary>
        public PcPosActivexControl()
        {
            // Builds a file path under the roaming application-data folder. Appending "\..\" makes
            // the directory calls below resolve to the folder that holds the file, so the Log
            // directory is created rather than a directory named after the file.
            LogPath = GetFolderPath(SpecialFolder.ApplicationData) + @"\Belrotor\PcPos\Log\PcPosActivexLog.Dat";
            if (Directory.Exists(LogPath + "\\..\\") == false)
            {
                Directory.CreateDirectory(LogPath + "\\..\\");
            }
        }

        /// <summary>
        /// Bit values of the IObjectSafety option flags. They are combined with bitwise OR in
        /// SetInterfaceSafetyOptions, which is why the enum carries the Flags attribute.
        /// </summary>
        [Serializable]
        [ComVisible(true)]
        [Flags]
        public enum ObjectSafetyOptions
        {
            InterfacesafeForUntrustedCaller = 0x00000001,
            InterfacesafeForUntrustedData = 0x00000002,
            InterfaceUsesDispex = 0x00000004,
            InterfaceUsesSecurityManager = 0x00000008,
        }
        /// <summary>
        /// Set by the constructor and set again by NewPcPos, which uses a different file name,
        /// PcPosActiveLog.Dat. The value seen after NewPcPos is therefore the second one. Nothing
        /// in this class reads it back.
        /// </summary>
        public string LogPath { get; set; }

        /// <summary>
        /// Reports the version of the assembly that contains this control, not the version of the
        /// library it wraps.
        /// </summary>
        public string PcPosDllVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #region Pos Device Communication Members

        /// <summary>
        /// Device settings are stored on the current PcPosBusiness instance, not on this control.
        /// Calling NewPcPos again discards them, so set them after NewPcPos and before starting an
        /// operation.
        /// </summary>
        public string ComPortName
        {
            get { return _pcPos.ComPortName; }
            set { _pcPos.ComPortName = value; }
        }

        /// <summary>
        /// Exposes the connection kind as 0 for Serial and 1 for LAN. The getter returns 1 for any
        /// value other than Serial.
        /// </summary>
        public int ConnectionType
        {
            get
            {
                return _pcPos.ConnectionType != PcPosConnectionType.Serial ? 1 : 0;
            }
            set
            {
                // Values other than 0 and 1 match no case, so the setter leaves the current
                // connection type unchanged without an error.
                switch (value)
                {
                    case 0:
                        _pcPos.ConnectionType = PcPosConnectionType.Serial;
                        break;
                    case 1:
                        _pcPos.ConnectionType = PcPosConnectionType.Lan;
                        break;
                }
            }
        }

        /// <summary>
        /// Casts the integer straight to the library enum. Any int is accepted, including numbers
        /// with no named member.
        /// </summary>
        public int DeviceType
        {
            get { return (int)_pcPos.DeviceType; }
            set { _pcPos.DeviceType = (Belrotor.PcPos.Core.DeviceType)value; }
        }

        public string Ip
        {
            get { return _pcPos.IP; }
            set { _pcPos.IP = value; }
        }

        public int Port
        {
            get { return _pcPos.Port; }
            set { _pcPos.Port = value; }
        }

        public string SerialNo
        {
            get { return _pcPos.SerialNo; }
            set { _pcPos.SerialNo = value; }
        }

        /// <summary>
        /// Timeouts pass through as a comma-separated list of integers, for example
        /// "5000,5000,5000" becomes the array {5000, 5000, 5000}.
        /// </summary>
        public string RetryTimeOut
        {
            get
            {
                try
                {
                    // If the stored array is null, or _pcPos is null, the conversion throws. The
                    // catch then returns the default list instead of failing the COM call.
                    return string.Join(",", Array.ConvertAll(_pcPos.RetryTimeOut, IntToString));
                }
                catch (Exception)
                {
                    // Unlike the other catch blocks in this class, this one does not log before
                    // returning the default.
                    return "5000,5000,5000";
                }
            }
            set
            {
                try
                {
                    // Pieces that are not numbers do not throw, because StringToInt turns them
                    // into 0. For example, "5000,abc" stores {5000, 0}. Only an exception, such as
                    // a null value, falls back to the three 5000 ms defaults.
                    var retryTimeOut = value.Split(',');
                    _pcPos.RetryTimeOut = Array.ConvertAll(retryTimeOut, StringToInt);
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    _pcPos.RetryTimeOut = new[] { 5000, 5000, 5000 };
                }
            }
        }

        /// <summary>
        /// Uses the same comma format as RetryTimeOut, with a default of "180000,5000,5000", so the
        /// first entry is longer than the other two.
        /// </summary>
        public string ResponseTimeout
        {
            get
            {
                try
                {
                    return string.Join(",", Array.ConvertAll(_pcPos.ResponseTimeOut, IntToString));
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    return "180000,5000,5000";
                }
            }
            set
            {
                try
                {
                    // As with RetryTimeOut, "180000, x" stores {180000, 0}, since pieces are
                    // trimmed and non-numbers become 0. A null value raises an exception and
                    // resets the array to the defaults.
                    var responseTimeout = value.Split(',');
                    _pcPos.ResponseTimeOut = Array.ConvertAll(responseTimeout, StringToInt);
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    _pcPos.ResponseTimeOut = new[] { 180000, 5000, 5000 };
                }
            }
        }

        /// <summary>
        /// Stored on the terminal object. SetMagicData copies it at call time, so set Amount first.
        /// </summary>
        public string Amount
        {
            get { return _pcPos.Amount; }
            set { _pcPos.Amount = value; }
        }

        private void ResetFields()
        {
        }

        [ComVisible(false)]
        private void OnPosDiscovery(object sender, DiscoveryResult pcPosDeviceList)
        {
            try
            {
                var serialize = JsonConvert.SerializeObject(pcPosDeviceList.Devices);
                OnPosDiscoveryEvent?.Invoke(serialize);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnSaleResult(object sender, PosResult e)
        {
            try
            {
                PcPosTransactionResult ret = new PcPosTransactionResult(e);
                OnSaleResultEvent?.Invoke(ret);

                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnBillPaymentResult(object sender, PosResult e)
        {
            try
            {
                PcPosTransactionResult ret = new PcPosTransactionResult(e);
                OnBillPaymentResultEvent?.Invoke(ret);

                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnInquiriedIdentifiedResult(object sender, PosResult e)
        {
            try
            {
                PcPosTransactionResult ret = new PcPosTransactionResult(e);
                OnInquiriedIdentifiedResultEvent?.Invoke(ret);

                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnGovernmentInquiriedIdentifiedResult(object sender, PosResult e)
        {
            try
            {
                PcPosTransactionResult ret = new PcPosTransactionResult(e);
                OnGovernmentInquiriedIdentifiedResultEvent?.Invoke(ret);

                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnCardInfoResult(object sender, PosCardInfoResult e)
        {
            try
            {
                var ret = new PcPosCardInfo(e);
                OnCardInfoResultEvent?.Invoke(ret);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnReportResult(object sender, PosReportResult e)
        {
            try
            {
                var ret = new PcPosReportResult(e);
                OnReportResultEvent?.Invoke(ret);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                // Even when the report cannot be converted, subscribers still get a response: one
                // empty report that carries the device status code and the order id from the raw
                // result.
                var ret = new PcPosReportResult(new[] { new PcPosReport() })
                {
                    PcPosStatusCode = e.PcPosStatusCode,
                    OrderId = e.OrderId
                };
                OnReportResultEvent?.Invoke(ret);
            }
        }

        [ComVisible(false)]
        private void OnPosDeviceInfoResult(object sender, PosDevice e)
        {
            try
            {
                var ret = new PcPosDeviceInfo(e);
                OnPosDeviceInfoResultEvent?.Invoke(ret);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnAccountInfoResult(object sender, PosAccount e)
        {
            try
            {
                var ret = new PcPosAccountsInfo(e);
                OnAccountInfoResultEvent?.Invoke(ret);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Pos Set Input Data

        /// <summary>
        /// The setters in this region return the library's own success flag, so a false return
        /// means the value was rejected by PcPosBusiness, not by this wrapper.
        /// </summary>
        public bool SetOrderId(string orderId)
        {
            return _pcPos.SetOrderId(orderId);
        }

        public bool SetSaleId(string saleId)
        {
            return _pcPos.SetSaleId(saleId);
        }

        public bool SetCardInfo(string cardInfo)
        {
            return _pcPos.SetCardInfo(cardInfo);
        }
        public void SetBillInfo(string billId, string payId)
        {
            _pcPos.SetBillInfo(billId, payId);
        }
        /// <summary>
        /// Expects entries as "index:value" separated by commas. For example, "1:500,2:300" builds
        /// two dividers: Index 1 with Value "500", and Index 2 with Value "300".
        /// </summary>
        public bool SetMultiAccountData(string multiAccountValue,int multiAccountMode)
        {

            try
            {
                // Empty entries are not removed here. An empty string, a trailing comma or an
                // entry without a colon makes the parse or the [1] index throw, which returns
                // false. In that case nothing is passed to the library.
                var multiAccountDatas = multiAccountValue.Split(',');
                List<MultiAccountPosDivider> lst = new List<MultiAccountPosDivider>();
                foreach (var item in multiAccountDatas)
                {
                    MultiAccountPosDivider multiAccount = new MultiAccountPosDivider
                    {
                        Index = Int32.Parse(item.Split(':')[0]),
                        Value = item.Split(':')[1]
                    };
                    lst.Add(multiAccount);
                }
                int gateWayErrorCode = 0;
                // The library's gateway error code is received into a local and not returned, so a
                // COM caller only sees the bool.
                return _pcPos.SetMultiAccountData(lst, (MultiAccountMode)multiAccountMode,out gateWayErrorCode);
            }
            catch (Exception   ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }
        /// <summary>
        /// Same "key:value" comma format as SetMultiAccountData, but the key is kept as a string
        /// account identifier, for example "A:500,B:300". It goes to the library overload that also
        /// takes terminal and merchant ids.
        /// </summary>
        public bool SetMultiAccountDataWithIban(string terminalId,string merchantId, string multiAccountValue, int multiAccountMode)
        {

            try
            {
                var multiAccountDatas = multiAccountValue.Split(',');
                List<MultiAccountPosDividerEx> lst = new List<MultiAccountPosDividerEx>();
                foreach (var item in multiAccountDatas)
                {
                    MultiAccountPosDividerEx multiAccount = new MultiAccountPosDividerEx
                    {
                        Iban = item.Split(':')[0],
                        Value = item.Split(':')[1]
                    };
                    lst.Add(multiAccount);
                }
                int gateWayErrorCode = 0;
                return _pcPos.SetMultiAccountData(terminalId,merchantId,lst,(MultiAccountMode)multiAccountMode,out gateWayErrorCode);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }
        /// <summary>
        /// Parses "code:text" pairs separated by commas into a dictionary keyed by the SearchParam
        /// enum. For example, "1:abc,3:xyz" adds two entries.
        /// </summary>
        public bool SetSearchParam(string listSearchCodeValue)
        {

            try
            {
                // RemoveEmptyEntries lets "1:a,,2:b" parse cleanly. An empty input gives an empty
                // dictionary, which is still passed on, and the method returns true.
                var listOfSearchCode = listSearchCodeValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                Dictionary<SearchParam, string> searchCodes = new Dictionary<SearchParam, string>();
                foreach (var searchCode in listOfSearchCode)
                {
                    var item = searchCode.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    // A repeated code throws ArgumentException from Dictionary.Add. A code with no
                    // text, such as "1:", loses its empty part, so item[1] throws. Both cases
                    // return false before SetSearchParam is reached, so the previous search
                    // settings stay in effect.
                    searchCodes.Add((SearchParam)Int32.Parse(item[0]), item[1]);
                }
                _pcPos.SetSearchParam(searchCodes);
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the MagicData block from the current Amount plus the given ids. payId is stored
        /// as BillNo and orderId as RequestId. AsyncSaleTransactionMagic sends it later.
        /// </summary>
        public void SetMagicData(string terminalId,string merchantId,string payId,string orderId)
        {
            try
            {
                MagicData magicData = new MagicData();
                magicData.Amount = _pcPos.Amount;
                magicData.TerminalId = terminalId;
                magicData.MerchantId = merchantId;
                magicData.BillNo = payId;
                magicData.RequestId = orderId;
                _pcPos.MagicData = magicData;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        public bool SetAdvertisementData(string advertisementData)
        {
            try
            {
                // Clears first so the new data replaces the previous advertisement instead of
                // adding to it. If SetAdvertisement then fails or throws, the old advertisement is
                // already gone.
                _pcPos.ClearAdvertisement();
                return _pcPos.SetAdvertisement(advertisementData);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }
        #endregion

        #region Pos Operation

        /// <summary>
        /// Not wrapped in a try, so any library exception, or the null reference before NewPcPos,
        /// goes straight to the COM caller.
        /// </summary>
        public void AbortOperation()
        {
            _pcPos.AbortPcPosOperation();
        }

        #region Card
        /// <summary>
        /// Each Sync method blocks until the terminal answers, wraps the library result in its COM
        /// type, and rethrows failures after logging. The COM caller therefore sees them as a
        /// failed call.
        /// </summary>
        public PcPosCardInfo SyncCardInfo()
        {
            try
            {
                return new PcPosCardInfo(_pcPos.SyncCardInfo());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Each Async method only starts the operation. Its result arrives later through the event
        /// wired in NewPcPos, and start-up exceptions are logged and swallowed, so the caller gets
        /// no error signal.
        /// </summary>
        public void AsyncCardInfo()
        {
            try
            {
                _pcPos.AsyncCardInfo();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        /// <summary>
        /// Starts card reading through the library. Each reported card arrives through
        /// OnCardInfoResultEvent until StopGettingCardInfo is called.
        /// </summary>
        public void StartGettingCardInfo ()
        {
            try
            {
                _pcPos.StartGettingCardInfo ();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos (ex);
            }
        }
        public void StopGettingCardInfo ()
        {
            try
            {
                _pcPos.StopGettingCardInfo ();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos (ex);
            }
        }
        #endregion

        #region Sale
        public PcPosTransactionResult SyncSaleTransaction()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncSaleTransaction());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncSaleTransaction()
        {
            try
            {
                _pcPos.AsyncSaleTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        /// <summary>
        /// Start Sale in Magic
        /// </summary>
        public void AsyncSaleTransactionMagic()
        {
            try
            {
                // Forces the device type to Magic for this and later calls, since the value stays
                // on the shared PcPosBusiness instance. Any DeviceType the host set before is
                // overwritten.
                _pcPos.DeviceType = Belrotor.PcPos.Core.DeviceType.Magic;
                _pcPos.ComPortName = _pcPos.ComPortName;
                // Sends the MagicData stored by an earlier SetMagicData call, so that call must
                // come first.
                _pcPos.AsyncSaleTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Inquiry Transaction in Magic
        /// </summary>
        /// <param name="terminalId"></param>    
        /// <param name="merchantId"></param>
        /// <param name="rrn"></param>
        public void InquiryTransactionMagic(string terminalId, string merchantId, string rrn)
        {
            try
            {
                // Replaces the stored MagicData with one holding only the terminal and merchant
                // ids. Amount, BillNo and RequestId from an earlier SetMagicData are dropped.
                MagicData magicData = new MagicData();
                magicData.TerminalId = terminalId;
                magicData.MerchantId = merchantId;

                _pcPos.MagicData = magicData;
                _pcPos.DeviceType = Belrotor.PcPos.Core.DeviceType.Magic;
                _pcPos.ComPortName = _pcPos.ComPortName;
                _pcPos.MagicInquiry(rrn);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        #endregion

        #region BillPayment
        public PcPosTransactionResult SyncBillPaymentTransaction()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncBillPaymentTransaction());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncBillPaymentTransaction()
        {
            try
            {
                _pcPos.AsyncBillPaymentTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        #endregion

        #region CommodityBasket

        public PcPosTransactionResult SyncCommodityBasket()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncCommodityBasket());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncCommodityBasket()
        {
            try
            {
                _pcPos.AsyncCommodityBasket();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region FoodSafety

        public PcPosTransactionResult SyncFoodSafety()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncFoodSafety());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncFoodSafety()
        {
            try
            {
                _pcPos.AsyncFoodSafety();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region FixedDuty

        public PcPosTransactionResult SyncFixedDutyTransaction()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncFixedDutyTransaction());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncFixedDutyTransaction()
        {
            try
            {
                _pcPos.AsyncFixedDutyTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Overload that passes provider, service, count and order id directly instead of relying
        /// on values set earlier.
        /// </summary>
        public PcPosTransactionResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncFixedDutyTransaction(providerId, serviceCode, count, orderId));
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            try
            {
                _pcPos.AsyncFixedDutyTransaction(providerId, serviceCode, count, orderId);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region InquiriedIdentified

        public PcPosTransactionResult SyncInquiriedIdentifiedTransaction()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncInquiriedIdentifiedTransaction());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncInquiriedIdentifiedTransaction()
        {
            try
            {
                _pcPos.AsyncInquiriedIdentifiedTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction()
        {
            try
            {
                return new PcPosTransactionResult(_pcPos.SyncGovernmentInquiriedIdentifiedTransaction());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncGovernmentInquiriedIdentifiedTransaction()
        {
            try
            {
                _pcPos.AsyncGovernmentInquiriedIdentifiedTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Expects comma-separated entries of the form "id:arrangement:amount". One entry is sent
        /// as a plain arrangement id and amount. Several entries are sent as a SaleIdProvider with
        /// a summed amount.
        /// </summary>
        public PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId)
        {
            try
            {
                var saleIds = saleIdsInfo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string amount = "";
                string arrangementId = "";
                SaleIdProvider saleIdOptions = null;
                // Single-entry case: for "5:ARR:1000", arrangementId is "ARR" and amount is
                // "1000". The first field is ignored, and saleIdOptions stays null.
                if (saleIds.Length == 1)
                {
                    var saleIdItem = saleIds[0].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    arrangementId = saleIdItem[1];
                    amount = saleIdItem[2];
                }
                else
                {
                    // Several entries leave arrangementId empty, so the library gets the per-item
                    // data only through saleIdOptions. An empty input also lands here, with no
                    // items.
                    var saleIdDataCollection = new List<SaleIdData>();
                    decimal sumAmount = 0;
                    foreach (var item in saleIds)
                    {
                        var saleIdItem = item.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        var arId = 0;
                        // A numeric first field becomes the numeric id with an empty description.
                        // Otherwise the id is 0 and the text becomes the description. For
                        // "12:A:1000,Tax:B:2500", the first entry is id 12 with no description,
                        // and the second is id 0 with description "Tax".
                        var description = Int32.TryParse(saleIdItem[0], out arId) ? string.Empty : saleIdItem[0];
                        // decimal.Parse and the later ToString use the current culture, so decimal
                        // separators in amounts follow the machine's regional settings.
                        var itemAmount = decimal.Parse(saleIdItem[2]);
                        saleIdDataCollection.Add(new SaleIdData(arId, description, saleIdItem[1], itemAmount, RowType.Debit));
                        sumAmount += itemAmount;
                    }

                    // The example above sums to 3500, sent as "3500". A total of zero or less
                    // leaves the amount as an empty string.
                    if (sumAmount > 0)
                    {
                        amount = sumAmount.ToString();
                    }

                    saleIdOptions = new SaleIdProvider(saleIdDataCollection);


                }

                return new PcPosTransactionResult(_pcPos.SyncGovernmentInquiriedIdentifiedTransaction(amount,
                    arrangementId, saleIdOptions, orderId,string.Empty));
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Parses saleIdsInfo exactly like the Sync overload above. Unlike the other Async methods,
        /// it logs and rethrows, so parse errors do reach the COM caller.
        /// </summary>
        public void AsyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId)
        {
            try
            {
                var saleIds = saleIdsInfo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string amount = "";
                string arrangementId = "";
                SaleIdProvider saleIdOptions = null;
                if (saleIds.Length == 1)
                {
                    var saleIdItem = saleIds[0].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    arrangementId = saleIdItem[1];
                    amount = saleIdItem[2];
                }
                else
                {
                    var saleIdDataCollection = new List<SaleIdData>();
                    decimal sumAmount = 0;
                    foreach (var item in saleIds)
                    {
                        var saleIdItem = item.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        var arId = 0;
                        var description = Int32.TryParse(saleIdItem[0], out arId) ? string.Empty : saleIdItem[0];
                        var itemAmount = decimal.Parse(saleIdItem[2]);
                        saleIdDataCollection.Add(new SaleIdData(arId, description, saleIdItem[1], itemAmount, RowType.Debit));
                        sumAmount += itemAmount;
                    }

                    if (sumAmount > 0)
                    {
                        amount = sumAmount.ToString();
                    }

                    saleIdOptions = new SaleIdProvider(saleIdDataCollection);
                }

                _pcPos.AsyncGovernmentInquiriedIdentifiedTransaction(amount, arrangementId, saleIdOptions, orderId,string.Empty);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        #endregion

        #region Report

        /// <summary>
        /// Maps the integer type to ReportTransactionType. Enum.GetName returns null for an
        /// undefined value, so 99 falls back to Success instead of failing.
        /// </summary>
        public PcPosReportResult SyncTransactionReport(int count, int type)
        {
            try
            {
                var enumName = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(enumName))
                {
                    enumName = ReportTransactionType.Success.ToString();
                }
                // Parsing the name back yields the same enum value, or Success after the fallback
                // above.
                var typeEnum = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), enumName, true);
                // SetReportInfo must run before the report call, because the report reads count
                // and type from the terminal object.
                _pcPos.SetReportInfo(count, typeEnum);
                return new PcPosReportResult(_pcPos.SyncTransactionReport());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncTransactionReport(int count, int type)
        {
            try
            {
                var enumName = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(enumName))
                {
                    enumName = ReportTransactionType.Success.ToString();
                }
                var typeEnum = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), enumName, true);
                _pcPos.SetReportInfo(count, typeEnum);
                _pcPos.AsyncTransactionReport();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        public PcPosReportResult SyncTransactionReportV2(int count, int type)
        {
            try
            {
                var enumName = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(enumName))
                {
                    enumName = ReportTransactionType.Success.ToString();
                }
                var typeEnum = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), enumName, true);
                _pcPos.SetReportInfo(count, typeEnum);
                return new PcPosReportResult(_pcPos.SyncTransactionReportV2());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncTransactionReportV2(int count, int type)
        {
            try
            {
                var enumName = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(enumName))
                {
                    enumName = ReportTransactionType.Success.ToString();
                }
                var typeEnum = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), enumName, true);
                _pcPos.SetReportInfo(count, typeEnum);
                _pcPos.AsyncTransactionReportV2();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Uses the criteria stored by SetSearchParam, so that call must come first.
        /// </summary>
        public PcPosReportResult SyncSearch()
        {
            try
            {
                return new PcPosReportResult(_pcPos.SyncSearch());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncSearch()
        {
            try
            {
                _pcPos.AsyncSearch();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Device Info
        /// <summary>
        /// Virtual, so a derived control can override device-info retrieval. The base version
        /// follows the usual Sync pattern of wrap and rethrow.
        /// </summary>
        public virtual PcPosDeviceInfo SyncGetPosDeviceInfo()
        {
            try
            {
                return new PcPosDeviceInfo(_pcPos.SyncGetPosDeviceInfo());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public virtual void AsyncGetPosDeviceInfo()
        {
            try
            {
                _pcPos.AsyncGetPosDeviceInfo();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        #endregion
        #region AccountInfo
        /// <summary>
        /// Sync Get Account
        /// </summary>
        /// <returns></returns>
        public PcPosAccountsInfo SyncGetAccounts()
        {
            try
            {
                return new PcPosAccountsInfo(_pcPos.SyncGetAccounts());
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Async Get Account
        /// </summary>
        public void AsyncGetAccounts()
        {
            try
            {
                _pcPos.AsyncGetAccounts();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        #endregion
        #endregion

        #region Pos Discovery
        /// <summary>
        /// A port or timeout of 0 falls back to 100 and 1000 respectively. Other values are passed
        /// through unchanged.
        /// </summary>
        public void PcPosSearchPos(int port, int timeout)
        {
            try
            {
                // Each call creates a new discovery object and subscribes to it. The run uses
                // Synchronous mode, and found devices are delivered as JSON through
                // OnPosDiscoveryEvent.
                _pcPosSearch = new PcPosDiscovery();
                _pcPosSearch.OnSearchPcPos += OnPosDiscovery;
                _pcPosSearch.SearchPcPos(port == 0 ? 100 : port, timeout == 0 ? 1000 : timeout, PcPosOperationMode.Synchronous, null);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Must be called before any device property or operation. Each call creates a fresh
        /// PcPosBusiness and subscribes all eight result handlers, so settings made on the previous
        /// instance are lost.
        /// </summary>
        public void NewPcPos()
        {
            try
            {
                LogPath = GetFolderPath(SpecialFolder.ApplicationData) + @"\Belrotor\PcPos\Log\PcPosActiveLog.Dat";
                if (Directory.Exists(LogPath + "\\..\\") == false)
                {
                    Directory.CreateDirectory(LogPath + "\\..\\");
                }

                // The handlers must be attached before any Async call starts, or its result event
                // is never forwarded to COM subscribers.
                _pcPos = new PcPosBusiness();
                _pcPos.OnSaleResult += OnSaleResult;
                _pcPos.OnBillPaymentResult += OnBillPaymentResult;
                _pcPos.OnInquiriedIdentifiedSaleResult += OnInquiriedIdentifiedResult;
                _pcPos.OnGovernmentInquiriedIdentifiedSaleResult += OnGovernmentInquiriedIdentifiedResult;
                _pcPos.OnCardInfoResult += OnCardInfoResult;
                _pcPos.OnReportResult += OnReportResult;
                _pcPos.OnPosDeviceInfoResult += OnPosDeviceInfoResult;
                _pcPos.OnAccountInfoResult += OnAccountInfoResult;
            }
            catch (Exception ex)
            {
                // Logging has its own empty catch, so a failure while logging still lets the
                // message box report the original exception.
                try { Utility.LogPcPos(ex); } catch { }
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the names of the machine's serial ports joined by commas. The result is an empty
        /// string when there are none.
        /// </summary>
        public string GetSerialPort()
        {
            return string.Join(",", System.IO.Ports.SerialPort.GetPortNames());
        }

        /// <summary>
        /// Used as the converter for timeout lists. Surrounding spaces are trimmed, and anything
        /// that is not an int, including an empty piece, becomes 0 instead of throwing.
        /// </summary>
        private static int StringToInt(string input)
        {
            if (!int.TryParse(input.Trim(), out var retValue)) return 0;
            return retValue;
        }

        /// <summary>
        /// Converter used by the timeout getters to build the comma-joined string.
        /// </summary>
        private string IntToString(int input)
        {
            return input.ToString();
        }

        /// <summary>
        /// Reports zero supported and zero enabled options with S_OK for every interface id
        /// requested.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // The control starts payments and reads cards, so it claims no safety for untrusted
            // callers or data: a page may script it only where the browser's zone settings allow
            // controls not marked safe, or the user agrees.
            pdwSupportedOptions = 0;
            pdwEnabledOptions = 0;
            return 0;
        }

        /// <summary>
        /// Worked case: mask 1 with enabled 1 gives 1 &amp; 1 &amp; 3 = 1, so E_FAIL is returned.
        /// Mask 1 with enabled 0 gives 0, so a request that turns the options off returns S_OK.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            // cast as int due to https://support.microsoft.com/en-us/kb/2498371
            var objSafetyFlags = (int)ObjectSafetyOptions.InterfacesafeForUntrustedCaller | (int)ObjectSafetyOptions.InterfacesafeForUntrustedData;
            // A request to be marked safe is refused with E_FAIL.
            return (dwOptionSetMask & dwEnabledOptions & objSafetyFlags) == 0 ? 0 : unchecked((int)0x80004005);
        }

        #endregion
    }
}
