/*
 * Callers set the connection settings and inputs, then call a Sync method, or its Async twin,
 * which delivers the result through an event. Inputs live in fields and stay set across calls
 * until a Clear method or a new Set replaces them, so one call's sale id, card info or account
 * split can carry into the next. Each Sync call builds a new modem and activity and records the
 * activity in _activity, which AbortPcPosOperation cancels. Card info goes through PcPosCommand
 * with its own cancel source, and a sale on a Magic device goes through MagicBusiness.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using Newtonsoft.Json;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Models.Configurations;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// The one class both front ends drive. It keeps the connection settings and the inputs of
    /// the next operation, builds a modem for each call (NetworkModem for the LAN, SerialModem for
    /// a serial port) and runs the activity of that operation over it. Each Async method runs its
    /// Sync method as a job and raises the matching event with the result.
    /// </summary>
    public class PcPosBusiness : IDisposable
    {
        #region Fields

        /// <summary>
        /// Read once from the assembly version and passed to the constructor of every activity.
        /// </summary>
        private static readonly string DllVersion = typeof(PcPosBusiness).Assembly.GetName().Version.ToString();

        private string _orderId;
        private string _saleId;
        private SaleIdProvider _multiSaleId;
        private string _cardInfo;
        private string _billId;
        private string _payId;
        private string _advertisement;
        private int _appCode;
        /// <summary>
        /// The default report: count 0, all transaction types. ClearReportInfo puts this back.
        /// </summary>
        private ReportParam _reportParam = new ReportParam(0, ReportTransactionType.All);
        /// <summary>
        /// Each search value is stored as a TLV with tag "D2"; see SetSearchParam.
        /// </summary>
        private Dictionary<SearchParam, TLV> _searchParam = new Dictionary<SearchParam, TLV>();
        /// <summary>
        /// Holds the split that SetMultiAccountData built. CreateTransaction reuses this same
        /// object, so the split applies to every later transaction until ClearMultiAccountData.
        /// </summary>
        private Transaction _multiAccount;
        /// <summary>
        /// Zero means CreateModem leaves the serial modem's own baud rate in place.
        /// </summary>
        private int _baudRate;
        private BelrotorStopBits _stopBits = BelrotorStopBits.One;
        /// <summary>
        /// The activity Run started last; AbortPcPosOperation cancels it.
        /// </summary>
        private PcPosActivity _activity;
        /// <summary>
        /// Replaced on each SyncCardInfo, so StopGettingCardInfo and AbortPcPosOperation cancel the
        /// exchange that is running.
        /// </summary>
        private JobCancellationTokenSource _cardInfoCancel;
        /// <summary>
        /// Loop flag of StartGettingCardInfo. It is read from the job and written by
        /// StopGettingCardInfo.
        /// </summary>
        private bool _gettingCardInfo;

        #endregion

        #region Events

        /// <summary>
        /// Raised from inside the job that RunAsync starts. Fixed duty, commodity basket and food
        /// safety results also arrive on OnSaleResult.
        /// </summary>
        public event EventHandler<PosResult> OnSaleResult;
        public event EventHandler<PosResult> OnBillPaymentResult;
        public event EventHandler<PosResult> OnInquiriedIdentifiedSaleResult;
        public event EventHandler<PosResult> OnGovernmentInquiriedIdentifiedSaleResult;
        public event EventHandler<PosCardInfoResult> OnCardInfoResult;
        public event EventHandler<PosReportResult> OnReportResult;
        public event EventHandler<PosDevice> OnPosDeviceInfoResult;
        public event EventHandler<PosAccount> OnAccountInfoResult;

        #endregion

        #region Connection

        /// <summary>
        /// The bank's web service, the URLs entry named WebService in BelrotorConfig.xml.
        /// </summary>
        public static string URL
        {
            // Reads the configuration on every get.
            get { return Config.GetValue<URL>(TransactionScenario.URLs, ConfigValueName.WebService).Address; }
        }

        public string ComPortName { get; set; }
        public PcPosConnectionType ConnectionType { get; set; }
        public DeviceType DeviceType { get; set; }
        public string IP { get; set; }
        public int Port { get; set; } = 8888;

        /// <summary>
        /// A serial number makes every request frame encrypted.
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// Connect timeouts of the card-info exchange, one per attempt.
        /// </summary>
        public int[] RetryTimeOut { get; set; } = { 5000, 5000, 5000 };

        /// <summary>
        /// The first value is how long an operation waits for the terminal's answer.
        /// </summary>
        public int[] ResponseTimeOut { get; set; } = { 180000, 5000, 5000 };

        /// <summary>
        /// Used only when ConnectionType is Serial; see CreateModem.
        /// </summary>
        public void SetSerialPortConfig(int baudRate, BelrotorStopBits stopBits)
        {
            _baudRate = baudRate;
            _stopBits = stopBits;
        }

        /// <summary>
        /// Returns the property as it was set; the terminal is not asked.
        /// </summary>
        public DeviceType CheckDeviceType()
        {
            return DeviceType;
        }

        /// <summary>
        /// Every operation gets a new modem. Serial gives a SerialModem; any other connection type
        /// gives a NetworkModem. Both wait ResponseTimeOut[0] for an answer, so that array must
        /// hold at least one value.
        /// </summary>
        private IModem CreateModem()
        {
            if (ConnectionType == PcPosConnectionType.Serial)
            {
                var modem = new SerialModem(DeviceType, ComPortName, ResponseTimeOut[0]);
                // A rate of 0 or below keeps the modem's default.
                if (_baudRate > 0)
                {
                    modem.BaudRate = _baudRate;
                }
                // Any value other than Two maps to one stop bit.
                modem.StopBits = _stopBits == BelrotorStopBits.Two ? StopBits.Two : StopBits.One;
                return modem;
            }
            return new NetworkModem(DeviceType, IP, Port, ResponseTimeOut[0]);
        }

        #endregion

        #region Input

        public string Amount { get; set; }

        /// <summary>
        /// MagicSale and MagicInquiry read its members without a null check, so it must be set
        /// before either is called.
        /// </summary>
        public MagicData MagicData { get; set; }

        /// <summary>
        /// The Set methods store the value as given and always return true.
        /// </summary>
        public bool SetOrderId(string orderId)
        {
            _orderId = orderId;
            return true;
        }

        public bool SetSaleId(string saleId)
        {
            _saleId = saleId;
            return true;
        }

        public void SetMultiSaleId(SaleIdProvider saleIdProvider)
        {
            _multiSaleId = saleIdProvider;
        }

        public bool SetCardInfo(string cardInfo)
        {
            _cardInfo = cardInfo;
            return true;
        }

        public void SetBillInfo(string billId, string payId)
        {
            _billId = billId;
            _payId = payId;
        }

        /// <summary>
        /// Splits the amount between accounts given by row index. False when the mode is not one
        /// of the four split modes.
        /// </summary>
        public bool SetMultiAccountData(List<MultiAccountPosDivider> accounts, MultiAccountMode mode, out int gatewayErrorCode)
        {
            // Stays 0 on this path; false here means SetMultiAccount threw, and the exception was
            // logged.
            gatewayErrorCode = 0;
            try
            {
                // Built with a null modem. CreateTransaction attaches a new modem before each use.
                _multiAccount = new Transaction(null, DllVersion).SetMultiAccount(accounts, mode);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogPcPos();
                return false;
            }
        }

        /// <summary>
        /// Splits the amount between accounts given by IBAN; the web service turns each IBAN of the
        /// terminal into its row index. False, with the service's error code, when it can't.
        /// </summary>
        public bool SetMultiAccountData(string terminalId, string merchantId, List<MultiAccountPosDividerEx> accounts,
            MultiAccountMode mode, out int gatewayErrorCode)
        {
            gatewayErrorCode = 0;
            try
            {
                _multiAccount = new Transaction(null, DllVersion).SetMultiAccount(terminalId, merchantId, accounts, mode, out gatewayErrorCode);
                // Success needs both no exception and a service error code of 0.
                return gatewayErrorCode == 0;
            }
            catch (Exception ex)
            {
                ex.LogPcPos();
                return false;
            }
        }

        public void SetSearchParam(Dictionary<SearchParam, string> searchParam)
        {
            // Replaces the whole set. Each value is wrapped as a TLV tagged "D2".
            _searchParam = new Dictionary<SearchParam, TLV>();
            foreach (var item in searchParam)
            {
                _searchParam.Add(item.Key, new TLV(item.Value, "D2"));
            }
        }

        public void SetReportInfo(int count, ReportTransactionType reportTransactionType)
        {
            _reportParam = new ReportParam(count, reportTransactionType);
        }

        public bool SetAdvertisement(string advertisement)
        {
            _advertisement = advertisement;
            return true;
        }

        public void SetThirdPartyAppCode(int appCode)
        {
            _appCode = appCode;
        }

        public void ClearAmount() { Amount = null; }
        public void ClearOrderId() { _orderId = null; }
        public void ClearSaleId() { _saleId = null; }
        public void ClearMultiSaleId() { _multiSaleId = null; }
        public void ClearCardInfo() { _cardInfo = null; }
        public void ClearBillInfo() { _billId = null; _payId = null; }
        public void ClearMultiAccountData() { _multiAccount = null; }
        public void ClearAdvertisement() { _advertisement = null; }
        /// <summary>
        /// Both clears rebuild the default rather than setting null, so later calls never see a
        /// null report or search parameter.
        /// </summary>
        public void ClearReportInfo() { _reportParam = new ReportParam(0, ReportTransactionType.All); }
        public void ClearSearchParam() { _searchParam = new Dictionary<SearchParam, TLV>(); }

        private decimal AmountValue()
        {
            decimal amount;
            // "12000" gives 12000; null, empty or unparsable text gives 0, and the transaction is
            // sent with a zero amount.
            return decimal.TryParse(Amount, out amount) ? amount : 0;
        }

        #endregion

        #region Transactions

        /// <summary>
        /// A transaction holding the current inputs, on a new modem. A multi-account split is
        /// kept by the transaction it was set on, so that one is used when there is one.
        /// </summary>
        private Transaction CreateTransaction(ProcessingCode processingCode)
        {
            // Reusing the split transaction also reuses any state an earlier call left on it,
            // which is why the modem and cancel flag are reset next.
            var transaction = _multiAccount ?? new Transaction(null, DllVersion);
            transaction.Modem = CreateModem();
            // Clears a cancel left over from an earlier abort on a reused transaction.
            transaction.IsCanceled = false;
            // SetFixedDuty(0, 0, 0) clears any fixed duty; the fixed-duty overload sets its own
            // values after this. Both the multi sale id and the single sale id are passed, the
            // multi one first.
            return transaction.SetAmount(AmountValue())
                .SetOrderId(_orderId)
                .SetCardInfo(_cardInfo)
                .SetAdvertisement(_advertisement)
                .SetThirdPartyAppCode(_appCode)
                .SetFixedDuty(0, 0, 0)
                .SetSaleId(_multiSaleId, processingCode)
                .SetSaleId(_saleId, processingCode);
        }

        private T Run<T>(PcPosActivity<T> activity)
        {
            // Recorded before Perform blocks, so an abort from another thread can reach it. A null
            // order id is sent as an empty string.
            _activity = activity;
            return activity.Perform(SerialNo, _orderId ?? string.Empty);
        }

        public PosResult SyncSaleTransaction()
        {
            // A Magic device skips the modem and activity and talks over its serial port through
            // MagicBusiness.
            if (DeviceType == DeviceType.Magic)
            {
                return MagicSale();
            }
            return Run(CreateTransaction(ProcessingCode.Normal));
        }

        public PosResult SyncBillPaymentTransaction()
        {
            // The bill and pay ids are applied on top of the common inputs.
            return Run(CreateTransaction(ProcessingCode.Bill).SetBillInfo(_billId, _payId));
        }

        public PosResult SyncInquiriedIdentifiedTransaction()
        {
            return Run(CreateTransaction(ProcessingCode.Inquired));
        }

        public PosResult SyncGovernmentInquiriedIdentifiedTransaction()
        {
            // With a multi sale id provider set, the multi-sale-id government code is used; with
            // none, the plain government code.
            return Run(CreateTransaction(_multiSaleId == null ? ProcessingCode.Government : ProcessingCode.MultiSaleIdGovernment));
        }

        /// <summary>
        /// A government inquiry with all its inputs: one sale id, or several in saleIdProvider.
        /// </summary>
        public PosResult SyncGovernmentInquiriedIdentifiedTransaction(string amount, string saleId,
            SaleIdProvider saleIdProvider, string orderId, string cardInfo)
        {
            // These values overwrite the stored inputs and remain set afterwards. A null
            // saleIdProvider clears any multi sale id.
            Amount = amount;
            SetSaleId(saleId);
            SetMultiSaleId(saleIdProvider);
            SetOrderId(orderId);
            SetCardInfo(cardInfo);
            return SyncGovernmentInquiriedIdentifiedTransaction();
        }

        /// <summary>
        /// A fixed duty identified by the sale id that was set.
        /// </summary>
        public PosResult SyncFixedDutyTransaction()
        {
            // Uses the sale id stored earlier; the duty fields stay at the zeros CreateTransaction
            // set.
            return Run(CreateTransaction(ProcessingCode.FixedDuty));
        }

        public PosResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            // The order id stays stored for later calls. The three duty values replace the zeros
            // CreateTransaction set.
            SetOrderId(orderId);
            return Run(CreateTransaction(ProcessingCode.FixedDuty).SetFixedDuty(providerId, serviceCode, count));
        }

        public PosResult SyncCommodityBasket()
        {
            // A separate activity that takes only the amount and order id; sale ids, card info and
            // any split are not sent.
            return Run(new CommodityBasketSafety(CreateModem(), DllVersion)
                .SetTransactionFunctionCode(FunctionCodeV1.CommodityBasketReq)
                .SetAmount(AmountValue())
                .SetOrderId(_orderId));
        }

        public PosResult SyncFoodSafety()
        {
            return Run(new FoodBasketSafety(CreateModem(), DllVersion)
                .SetTransactionFunctionCode(FunctionCodeV1.FoodSafetyReq)
                .SetAmount(AmountValue())
                .SetOrderId(_orderId));
        }

        #endregion

        #region Reports and device

        public PosReportResult SyncTransactionReport()
        {
            // With no SetReportInfo call, the count is 0 and all types are asked for.
            return Run(new Report(CreateModem(), DllVersion).SetReportParam(_reportParam).SetOrderId(_orderId));
        }

        public PosReportResult SyncTransactionReportV2()
        {
            return Run(new ReportV2(CreateModem(), DllVersion).SetReportParam(_reportParam).SetOrderId(_orderId));
        }

        public PosReportResult SyncSearch()
        {
            return Run(new Search(CreateModem(), DllVersion).SetSearchData(_searchParam).SetOrderId(_orderId));
        }

        public PosDevice SyncGetPosDeviceInfo()
        {
            return Run(new DeviceInfo(CreateModem(), DllVersion));
        }

        /// <summary>
        /// The accounts of this terminal, from the web service, asked for by the terminal and
        /// merchant ids the terminal reports.
        /// </summary>
        public PosAccount SyncGetAccounts()
        {
            try
            {
                // Device info runs as a full operation on its own modem and becomes _activity.
                // Null means the terminal gave no answer.
                var device = SyncGetPosDeviceInfo();
                if (device == null)
                {
                    return new PosAccount { OrderId = _orderId, PcPosStatusCode = (int)BelrotorStatusCodes.NotConnected };
                }
                var request = JsonConvert.SerializeObject(new IbanRowNumberRequest
                {
                    inp_TerminalId = device.TerminalId,
                    inp_Acq = device.MerchantId,
                    ibans = new string[0]
                });
                var response = Utility.RequestPcPosWebService<BelrotorWebResponse>(URL, request);
                // A service error code of 0 maps to Succeeded, anything else to ExceptionThrow. A
                // null Output makes the List constructor throw, which the catch turns into
                // ExceptionThrow.
                return new PosAccount(new List<Account>(response.Output))
                {
                    OrderId = _orderId,
                    PcPosStatusCode = (int)(response.ErrorCode == 0 ? BelrotorStatusCodes.Succeeded : BelrotorStatusCodes.ExceptionThrow)
                };
            }
            catch (Exception ex)
            {
                ex.LogPcPos();
                return new PosAccount { OrderId = _orderId, PcPosStatusCode = (int)BelrotorStatusCodes.ExceptionThrow };
            }
        }

        #endregion

        #region Card info

        /// <summary>
        /// Reads the card on the terminal through PcPosCommand, the exchange that carries the card
        /// info request.
        /// </summary>
        public PosCardInfoResult SyncCardInfo()
        {
            // Runs in two blocking steps on PcPosCommand: connect, then request the card.
            // RetryTimeOut gives one connect timeout per attempt.
            var orderId = _orderId ?? string.Empty;
            using (var command = new PcPosCommand
            {
                ComPortName = ComPortName,
                ConnectionType = ConnectionType,
                Ip = IP,
                Port = Port,
                PosSerialNo = SerialNo ?? string.Empty
            })
            {
                _cardInfoCancel = new JobCancellationTokenSource();
                // On the LAN, IP must parse as an address or IPAddress.Parse throws out of this
                // method. Serial passes no end point.
                var endPoint = ConnectionType == PcPosConnectionType.Lan ? new IPEndPoint(IPAddress.Parse(IP), Port) : null;
                var connect = command.ConnectToPos(orderId, ComPortName, endPoint, RetryTimeOut, _cardInfoCancel,
                    ConnectionType, PcPosCommand.PosEvents.LastTransaction);
                connect.Wait();
                // When the connect step does not succeed, its FrameExchangeResponse value becomes
                // the status, e.g. 1 for MaxRetry or 2 for CanceledByClient.
                if (connect.IsFaulted || connect.Result.Item1 != FrameExchangeResponse.Success)
                {
                    return new PosCardInfoResult { OrderId = orderId, PcPosStatusCode = connect.IsFaulted ? 0 : (int)connect.Result.Item1 };
                }
                // Passes on the second item the connect step returned. The whole ResponseTimeOut
                // array goes here, not only its first value.
                var request = command.RequestCardInfo(orderId, connect.Result.Item2, ResponseTimeOut, _cardInfoCancel,
                    ConnectionType, null);
                request.Wait();
                if (request.IsFaulted)
                {
                    return new PosCardInfoResult { OrderId = orderId, PcPosStatusCode = (int)BelrotorStatusCodes.ExceptionThrow };
                }
                // With no card result, the status is the exchange's FrameExchangeResponse value.
                return request.Result.Item2 ?? new PosCardInfoResult { OrderId = orderId, PcPosStatusCode = (int)request.Result.Item1 };
            }
        }

        /// <summary>
        /// Reads cards one after another, raising OnCardInfoResult for each, until stopped.
        /// </summary>
        public void StartGettingCardInfo()
        {
            _gettingCardInfo = true;
            Job.Run(() =>
            {
                // The flag is checked again after each read, so a read that StopGettingCardInfo
                // cancelled is not raised.
                while (_gettingCardInfo)
                {
                    var result = SyncCardInfo();
                    if (_gettingCardInfo)
                    {
                        OnCardInfoResult?.Invoke(this, result);
                    }
                }
            }, "StartGettingCardInfo");
        }

        public void StopGettingCardInfo()
        {
            // The flag is cleared before the cancel, so the loop sees it cleared when the
            // cancelled read returns and exits without raising an event.
            _gettingCardInfo = false;
            _cardInfoCancel?.Cancel();
        }

        #endregion

        #region Magic

        /// <summary>
        /// A sale on the Magic device over its serial port, with the MagicData that was set.
        /// </summary>
        private PosResult MagicSale()
        {
            var answer = new PCPOSEventArg();
            var now = DateTime.Now;
            // Date and time come from the PC clock at the call. The amount comes from
            // MagicData.Amount, else the Amount property, else an empty string. MagicBusiness
            // fills answer through the ref argument.
            var retCode = new MagicBusiness().SendTransSynch(MagicData.RequestId, ComPortName, MagicData.TerminalId,
                MagicData.MerchantId, MagicData.BillNo ?? string.Empty, MagicData.Amount ?? Amount ?? string.Empty,
                now.ToString("yyyyMMdd"), now.ToString("HHmmss"), ResponseTimeOut[0], ref answer);
            return ToPosResult(answer, retCode);
        }

        /// <summary>
        /// Asks the Magic device for the transaction with this reference number.
        /// </summary>
        public PosResult MagicInquiry(string rrn)
        {
            var answer = new PCPOSEventArg();
            // Unlike MagicSale, a null port name is sent as an empty string.
            var retCode = new MagicBusiness().InquiryByRefNoSynch(ComPortName ?? string.Empty, MagicData.TerminalId,
                MagicData.MerchantId, rrn, ResponseTimeOut[0], ref answer);
            return ToPosResult(answer, retCode);
        }

        /// <summary>
        /// The device's answer as a PosResult. With no answer, the response code is the code
        /// MagicBusiness returned, e.g. -84 for a port it could not open.
        /// </summary>
        private PosResult ToPosResult(PCPOSEventArg answer, int retCode)
        {
            // Whether the device answered depends only on PosRes being non-empty. The order id
            // falls back to the stored one when the device returned none.
            var answered = !string.IsNullOrEmpty(answer.PosRes);
            return new PosResult
            {
                OrderId = answer.RequestId ?? _orderId,
                Amount = answer.Amount,
                TerminalId = answer.TerminalNo,
                MerchantId = answer.MerchantNo,
                SaleId = answer.BillNo,
                CardNo = answer.CardNo,
                Rrn = answer.RefNo,
                TransactionNo = answer.TraceNo,
                TransactionDate = answer.SwitchDate,
                TransactionTime = answer.SwitchTime,
                ResponseCode = answered ? answer.PosRes : retCode.ToString(),
                PcPosStatusCode = (int)(answered ? BelrotorStatusCodes.Succeeded : BelrotorStatusCodes.NotConnected)
            };
        }

        #endregion

        #region Async

        private void RunAsync<T>(Func<T> operation, EventHandler<T> handler, string name)
        {
            // Returns at once. The handler is read when RunAsync is called, so a subscriber added
            // after that does not get this result.
            Job.Run(() =>
            {
                var result = operation();
                handler?.Invoke(this, result);
            }, name);
        }

        public void AsyncSaleTransaction() { RunAsync(SyncSaleTransaction, OnSaleResult, "AsyncSaleTransaction"); }
        public void AsyncBillPaymentTransaction() { RunAsync(SyncBillPaymentTransaction, OnBillPaymentResult, "AsyncBillPaymentTransaction"); }
        public void AsyncInquiriedIdentifiedTransaction() { RunAsync(SyncInquiriedIdentifiedTransaction, OnInquiriedIdentifiedSaleResult, "AsyncInquiriedIdentifiedTransaction"); }
        public void AsyncGovernmentInquiriedIdentifiedTransaction() { RunAsync(SyncGovernmentInquiriedIdentifiedTransaction, OnGovernmentInquiriedIdentifiedSaleResult, "AsyncGovernmentInquiriedIdentifiedTransaction"); }

        public void AsyncGovernmentInquiriedIdentifiedTransaction(string amount, string saleId, SaleIdProvider saleIdProvider, string orderId, string cardInfo)
        {
            // The lambda captures the arguments; this overload also stores them as inputs.
            RunAsync(() => SyncGovernmentInquiriedIdentifiedTransaction(amount, saleId, saleIdProvider, orderId, cardInfo),
                OnGovernmentInquiriedIdentifiedSaleResult, "AsyncGovernmentInquiriedIdentifiedTransaction");
        }

        /// <summary>
        /// Fixed duty, commodity basket and food safety report on OnSaleResult; there is no event
        /// of their own.
        /// </summary>
        public void AsyncFixedDutyTransaction() { RunAsync(SyncFixedDutyTransaction, OnSaleResult, "AsyncFixedDutyTransaction"); }

        public void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            RunAsync(() => SyncFixedDutyTransaction(providerId, serviceCode, count, orderId), OnSaleResult, "AsyncFixedDutyTransaction");
        }

        public void AsyncCommodityBasket() { RunAsync(SyncCommodityBasket, OnSaleResult, "AsyncCommodityBasket"); }
        public void AsyncFoodSafety() { RunAsync(SyncFoodSafety, OnSaleResult, "AsyncFoodSafety"); }
        public void AsyncCardInfo() { RunAsync(SyncCardInfo, OnCardInfoResult, "AsyncCardInfo"); }
        public void AsyncTransactionReport() { RunAsync(SyncTransactionReport, OnReportResult, "AsyncTransactionReport"); }
        public void AsyncTransactionReportV2() { RunAsync(SyncTransactionReportV2, OnReportResult, "AsyncTransactionReportV2"); }
        public void AsyncSearch() { RunAsync(SyncSearch, OnReportResult, "AsyncSearch"); }
        public void AsyncGetPosDeviceInfo() { RunAsync(SyncGetPosDeviceInfo, OnPosDeviceInfoResult, "AsyncGetPosDeviceInfo"); }
        public void AsyncGetAccounts() { RunAsync(SyncGetAccounts, OnAccountInfoResult, "AsyncGetAccounts"); }

        #endregion

        #region Abort

        /// <summary>
        /// Cancels the running operation: the activity sends EOT to the terminal, and a card-info
        /// exchange is cancelled.
        /// </summary>
        public void AbortPcPosOperation()
        {
            // Cancels both the last activity and the current card-info exchange, whichever of them
            // is running.
            _activity?.Cancel();
            _cardInfoCancel?.Cancel();
        }

        public void Dispose()
        {
            // Only the card-info loop needs stopping; modems are created per operation.
            StopGettingCardInfo();
        }

        #endregion
    }
}
