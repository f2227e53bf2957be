/*
 * Runs one card-payment transaction against a POS device over an IModem link and turns the
 * device's reply into a PosResult. The Set* methods form a fluent builder that stores amount, sale
 * ids, bill, fixed-duty, card, order, advertisement and multi-account data in private fields.
 * Perform first calls CheckConfigPolicy, which validates those fields against per-scenario
 * configuration and sets SerializeExtraData. It then opens the modem, exchanges an INM frame,
 * sends a REQ frame built from the fields, receives the reply and closes the exchange with ACK,
 * EOT or NAK. DeSerialize reads the fixed-width UTF-16 reply record, and DeSerializeExtraData
 * reads the ASCII extra-data block that SerializeExtraData filters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Core.Models.Configurations;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Holds one transaction's input between the fluent setters and Perform, so a fresh instance is
    /// needed per payment; every setter returns this so calls can be chained before Perform.
    /// </summary>
    internal class Transaction : PcPosActivity<PosResult>
    {
        #region Fields

        /// <summary>
        /// Payment amount; CheckConfigPolicy bounds it and, in amount-based multi-account modes,
        /// requires the per-account values to add up to it.
        /// </summary>
        private decimal _amount;
        /// <summary>
        /// Single sale id; when non-empty it takes priority over _multiSaleId in both the request
        /// frame and the SaleId reported back.
        /// </summary>
        private string _saleId;
        /// <summary>
        /// Multiple sale ids; CheckConfigPolicy fills each entry's IBAN and Index from the
        /// configured contracts before the request is sent.
        /// </summary>
        private SaleIdProvider _multiSaleId;

        private string _orderId;
        /// <summary>
        /// Encoded multi-account string built by SetMultiAccount and passed unchanged to the
        /// request frame; it stays null if SetMultiAccount is never called.
        /// </summary>
        private string
            _multiAccountInfo;

        private string _cardInfo;
        /// <summary>
        /// Holds "billId,payId"; CheckConfigPolicy splits on the comma, so a bill id that contains
        /// a comma shifts the pay id.
        /// </summary>
        private string _billInfo;

        /// <summary>
        /// ProviderId, _serviceCode and _count are sent as fixed-duty data only when all three fall
        /// inside the ranges checked in Perform.
        /// </summary>
        private int ProviderId;
        private int _serviceCode;
        private int _count;


        /// <summary>
        /// Chooses the validation scenario in CheckConfigPolicy and is sent to the device as a
        /// six-digit, zero-padded number.
        /// </summary>
        private ProcessingCode _processingCode;
        private MultiAccountMode _multiAccountMode;
        /// <summary>
        /// Only one of these two lists is meant to be filled by SetMultiAccount; CheckConfigPolicy
        /// checks the plain list first and reads the extended list only when the plain one is null.
        /// </summary>
        private List<MultiAccountPosDivider> _multiAccountValue;
        private List<MultiAccountPosDividerEx> _multiAccountValueEx;

        /// <summary>
        /// Stays null until SetAdvertisement is called; after that call it is never null.
        /// </summary>
        private String AdvertisementText;
        /// <summary>
        /// Formatted into the DLL-version field as a five-digit suffix; SetThirdPartyAppCode stores
        /// zero for any value that is not positive.
        /// </summary>
        private Int32 AppCode;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        internal Transaction(IModem modem, String dllVersion)
            : base(modem, dllVersion, false)
        {
            // Perform's inner finally reads this flag and sends no closing frame once it is true.
            IsCanceled = false;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Sets Amount to Pos Transaction
        /// </summary>
        internal Transaction SetAmount(decimal amount)
        {
            // Stored as given; the range is checked later in CheckConfigPolicy, and only when the
            // scenario requires an amount.
            _amount = amount;

            return this;
        }


        /// <summary>
        /// Sets SaleId to Pos Transaction
        /// </summary>
        internal Transaction SetSaleId(string saleId, ProcessingCode processingCode)
        {
            // Also sets the processing code, which decides the validation scenario, so this call
            // replaces any code set earlier by another setter.
            _saleId = saleId;
            _processingCode = processingCode;

            return this;
        }

        internal Transaction SetSaleId(SaleIdProvider multiSaleId,
            ProcessingCode processingCode = ProcessingCode.MultiSaleIdGovernment)
        {
            // The default processing code maps to the Government scenario, whose MaxSaleId caps
            // how many ids are accepted.
            _multiSaleId = multiSaleId;
            _processingCode = processingCode;

            return this;
        }

        internal Transaction SetFixedDuty(
            int providerId,
            int serviceCode,
            int count,
            ProcessingCode processingCode = ProcessingCode.FixedDuty)
        {
            // Values are stored without checks; Perform leaves out the fixed-duty data when
            // providerId is outside 1..999, serviceCode outside 1..9999 or count outside 1..999.
            ProviderId = providerId;
            _serviceCode = serviceCode;
            _count = count;
            _processingCode = processingCode;

            return this;
        }

        /// <summary>
        /// Sets MultiAccount to Pos Transaction
        /// </summary>
        internal Transaction SetMultiAccount<T>(List<T> multiAccountValue, MultiAccountMode multiAccountMode)
            where T: IMultiAccountProvider
        {
            // Builds the encoded string in this form: the mode's numeric value, a two-digit entry
            // count, and then one fixed-layout segment per entry. A null Value throws a
            // NullReferenceException from PadLeft, which is logged and rethrown.
            var tempMultiAccountInfo = string.Empty;
            _multiAccountMode = multiAccountMode;


            // Stores the typed list for CheckConfigPolicy's count, index and sum checks; any list
            // that is not a plain-divider list is converted entry by entry with "as" into the
            // extended list.
            if (multiAccountValue is List<MultiAccountPosDivider>)
            {
                _multiAccountValue = multiAccountValue
                    .ConvertAll(x => x as MultiAccountPosDivider);
            }
            else
            {
                _multiAccountValueEx = multiAccountValue
                    .ConvertAll(x => x as MultiAccountPosDividerEx);
            }

            if (multiAccountValue is List<MultiAccountPosDivider>)
            {
                var multiAccountPosDividers = multiAccountValue as List<MultiAccountPosDivider>;
                try
                {
                    switch (multiAccountMode)
                    {
                        case MultiAccountMode.AmountOld:


                            // Convert.ToByte on the enum gives its numeric value, and ToString
                            // writes it as decimal digits at the head of the string.
                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.AmountOld).ToString();
                            // "{0,2:00}" pads to two digits, so 3 entries become "03"; a count
                            // above 99 produces three characters.
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // Each segment is a two-digit row index plus the amount padded to 12
                            // digits; for example, index 3 with value "1500" gives
                            // "03000000001500".
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append/*Index*/(string.Format("{0,2:00}", mpd.Index));
                                temp.Append(mpd.Value.PadLeft(12, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.PercentOld:

                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.PercentOld).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // Percent segments keep the two-digit index but pad the value to only
                            // 2 characters; a value such as "100" stays 3 characters long.
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();


                                temp.Append/*Index*/(string.Format("{0,2:00}", mpd.Index));
                                temp.Append(mpd.Value.PadLeft(2, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.PercentNew:


                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.PercentNew).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // The new percent layout starts each segment with a literal 1, then a
                            // four-digit index and a three-digit percent; for example, index 3
                            // with "50" gives "10003050".
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(1);
                                temp.Append/*Index*/(string.Format("{0,4:0000}", mpd.Index));
                                temp.Append(mpd.Value.PadLeft(3, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.AmountNew:


                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.AmountNew).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // The new amount layout is a literal 1, a four-digit index and a
                            // 12-digit amount; for example, index 12 with "2500" gives
                            // "10012000000002500".
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(1);
                                temp.Append/*Index*/(string.Format("{0,4:0000}", mpd.Index));
                                temp.Append(mpd.Value.PadLeft(12, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        default:
                            // Any mode outside the four handled values throws; the catch below
                            // logs it and rethrows, so the caller still sees the exception.
                            throw new ArgumentOutOfRangeException("multiAccountMode",
                                multiAccountMode,
                                string.Format("Parameter {0} is null or invalid,", "multiAccountMode"));
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    throw;
                }
            }
            else if (multiAccountValue is List<MultiAccountPosDividerEx>)
            {
                var multiAccountPosDividers = multiAccountValue as List<MultiAccountPosDividerEx>;
                try
                {
                    switch (multiAccountMode)
                    {
                        case MultiAccountMode.AmountOld:


                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.AmountOld).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // The extended layouts write the IBAN string exactly as given instead
                            // of a row index, so each segment's width depends on the IBAN's
                            // length.
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(mpd.Iban);
                                temp.Append(mpd.Value.PadLeft(12, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.PercentOld:

                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.PercentOld).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(mpd.Iban);
                                temp.Append(mpd.Value.PadLeft(2, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.PercentNew:


                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.PercentNew).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            // The new modes prefix each IBAN segment with a literal 3, where the
                            // row-index layouts use 1.
                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(3);
                                temp.Append(mpd.Iban);
                                temp.Append(mpd.Value.PadLeft(3, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        case MultiAccountMode.AmountNew:


                            tempMultiAccountInfo +=
                                Convert.ToByte(MultiAccountMode.AmountNew).ToString();
                            tempMultiAccountInfo +=
                                string.Format("{0,2:00}", multiAccountValue.Count);


                            foreach (var mpd in multiAccountPosDividers)
                            {
                                var temp = new StringBuilder();
                                temp.Append(3);
                                temp.Append(mpd.Iban);
                                temp.Append(mpd.Value.PadLeft(12, '0'));

                                tempMultiAccountInfo += temp.ToString();
                            }

                            _multiAccountInfo = tempMultiAccountInfo;

                            break;
                        default:
                            throw new ArgumentOutOfRangeException("multiAccountMode",
                                multiAccountMode,
                                string.Format("Parameter {0} is null or invalid,", "multiAccountMode"));
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    throw;
                }
            }

            return this;
        }

        /// <summary>
        /// Converts IBAN-based entries into row-indexed entries by asking the web service for each
        /// IBAN's row number, then passes the result to the generic overload. The resulting list is
        /// therefore stored as a plain-divider list.
        /// </summary>
        internal Transaction SetMultiAccount(string terminalId, string merchantId,
            List<MultiAccountPosDividerEx> multiAccountValueEx, MultiAccountMode multiAccountMode, out int gatewayErrorCode)
        {
            try
            {
                // Terminal and merchant ids are checked before any request is made; both go into
                // the row-number request.
                if (string.IsNullOrEmpty(terminalId))
                {
                    throw new PcPosBadInputException("terminalId", BelrotorErrorCodes.InvalidTerminalId);
                }

                if (string.IsNullOrEmpty(merchantId))
                {
                    throw new PcPosBadInputException("merchantId", BelrotorErrorCodes.InvalidAccountId);
                }

                var multiAccountPosDividers = new List<MultiAccountPosDivider>();
                var ibans = new List<string>();
                // Keeps the IBANs in input order, because the response rows are matched back to
                // the input by position.
                multiAccountValueEx.ForEach(mv => { ibans.Add(mv.Iban); });


                var getRowNoRequest = JsonConvert.SerializeObject(
                    new IbanRowNumberRequest
                    {
                        inp_Acq = merchantId,
                        inp_TerminalId = terminalId,
                        ibans = ibans.ToArray()
                    });
                // Posts the JSON request to PcPosBusiness.URL; the gateway's error code is copied
                // to the out parameter even when rows are returned.
                var getRowNoResponse = Utility.RequestPcPosWebService<BelrotorWebResponse>(PcPosBusiness.URL,
                    getRowNoRequest);
                gatewayErrorCode = getRowNoResponse.ErrorCode;

                // Pairs Output[i].RowNo with multiAccountValueEx[i].Value by position, so the
                // response must list rows in request order; an Output longer than the input throws
                // an index error, which is logged and rethrown.
                for (var i = 0; i < getRowNoResponse.Output.Length; i++)
                {
                    multiAccountPosDividers.Add(new MultiAccountPosDivider
                    {
                        Index = getRowNoResponse.Output[i].RowNo,
                        Value = multiAccountValueEx[i].Value
                    });
                }

                return SetMultiAccount(multiAccountPosDividers, multiAccountMode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets BillInfo to Pos Transaction
        /// </summary>
        internal Transaction SetBillInfo(string billId, string payId)
        {
            // Joined with a comma so CheckConfigPolicy can split it back into its two parts; this
            // call also switches the processing code to Bill.
            _billInfo = billId + "," + payId;
            _processingCode = ProcessingCode.Bill;

            return this;
        }

        /// <summary>
        /// Sets CardInfo to Pos Transaction
        /// </summary>
        internal Transaction SetCardInfo(string cardInfo)
        {
            _cardInfo = cardInfo;

            return this;
        }

        /// <summary>
        /// Sets Order Id to Pos Transaction
        /// </summary>
        internal Transaction SetOrderId(string orderId)
        {
            _orderId = orderId;

            return this;
        }

        /// <summary>
        /// Sets Advertisement to Pos Transaction
        /// </summary>
        internal Transaction SetAdvertisement(string AdvertisementData)
        {
            // A null argument is turned into an empty string, so the request frame never receives
            // null from this field once the method has been called.
            if (AdvertisementData == null || AdvertisementData.Length == 0)
            {
                AdvertisementText = "";
            }
            else
            {
                AdvertisementText = AdvertisementData;
            }

            return this;
        }

        /// <summary>
        /// Sets thirdparty ALPC code to Pos Transaction
        /// </summary>
        internal Transaction SetThirdPartyAppCode(int appCode)
        {
            // Zero and negative codes both become 0, so the DLL-version suffix reads "00000" for
            // them.
            if (appCode > 0)
            {
                AppCode = appCode;
            }
            else
            {
                AppCode = 0;
            }

            return this;
        }

        #endregion


        #region Overrides

        /// <summary>
        /// Reads the reply as UTF-16, two bytes per char, and cuts fixed-width fields by char
        /// offset, trimming trailing NUL padding from each. The record runs to 137 chars (274
        /// bytes); a shorter buffer throws from GetRange, which is logged and rethrown.
        /// </summary>
        internal override PosResult DeSerialize(byte[] buffer, string orderId)
        {
            try
            {
                var belrotorResults = new PosResult();

                var bufferValue = new List<char>();
                bufferValue.AddRange(Encoding.Unicode.GetChars(buffer));

                var index = 0;

                // Field offsets in chars: response code 0–3, amount 4–16, card number 17–33,
                // processing code 34–40, transaction number 41–47.
                belrotorResults.ResponseCode =
                    new string(bufferValue.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;

                belrotorResults.Amount =
                    new string(bufferValue.GetRange(index, 13).ToArray()).TrimEnd('\0');
                index += 13;

                belrotorResults.CardNo =
                    new string(bufferValue.GetRange(index, 17).ToArray()).TrimEnd('\0');
                index += 17;

                belrotorResults.ProcessingCode =
                    new string(bufferValue.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;

                belrotorResults.TransactionNo =
                    new string(bufferValue.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;

                var posDateTimeBuffer = new byte[16];
                // Skips 6 unused chars, so the date/time block starts at char 54.
                index += 6;
                // A date/time block that is all NUL means the device sent no timestamp, and the
                // PC's current date and time are used instead.
                if (
                    new string(bufferValue.GetRange(index, 8).ToArray())
                        .Trim('\0')
                        .Length == 0)
                {
                    belrotorResults.TransactionDate =
                        Utility.GetPersianPcDate();
                    belrotorResults.TransactionTime =
                        Utility.GetPersianPcTime();
                }
                else
                {
                    // Array.Copy works in bytes, so the char index is doubled: char 54 becomes
                    // byte 108. The 16 bytes are read as eight Int16 values for GetPersianPosDate.
                    Array.Copy(buffer, index * 2, posDateTimeBuffer, 0, 16);
                    var posDateTime = Utility.GetPersianPosDate(
                        Utility.ByteArrayToInt16Array(posDateTimeBuffer));
                    belrotorResults.TransactionDate = posDateTime.Date;
                    belrotorResults.TransactionTime = posDateTime.Time;
                }

                // Moves past the 8-char timestamp to char 62, where RRN (13), approval code (7),
                // terminal id (9), merchant id (16) and optional field (30) follow in that order.
                index += 8;

                belrotorResults.Rrn =
                    new string(bufferValue.GetRange(index, 13).ToArray()).TrimEnd('\0');
                index += 13;

                belrotorResults.ApprovalCode =
                    new string(bufferValue.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;

                belrotorResults.TerminalId =
                    new string(bufferValue.GetRange(index, 9).ToArray()).TrimEnd('\0');
                index += 9;

                belrotorResults.MerchantId =
                    new string(bufferValue.GetRange(index, 16).ToArray()).TrimEnd('\0');
                index += 16;

                belrotorResults.OptionalField =
                    new string(bufferValue.GetRange(index, 30).ToArray()).TrimEnd('\0');
                index += 30;

                if (
                    !string.IsNullOrEmpty(belrotorResults.OptionalField) &&
                    belrotorResults.OptionalField == "##Trailer Pattern##")
                {
                    new TLV("", "D2");
                }

                // Set to Succeeded whenever parsing finishes; approval or decline is carried only
                // in ResponseCode.
                belrotorResults.PcPosStatusCode = (int) BelrotorStatusCodes.Succeeded;

                belrotorResults.OrderId = orderId;


                return belrotorResults;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the full exchange. Validation comes first, then connect, then INM, REQ and the
        /// reply, then a closing frame. Every failure path returns a PosResult carrying the order
        /// id instead of throwing, and the outer finally disconnects unless the last state is ENQ.
        /// </summary>
        internal override PosResult Perform(string serialNo, string orderId)
        {
            TransactionMessage closingFrame;
            var message = new TransactionMessage();
            PosResult enquiryPosResults;

            int stateCode;
            try
            {
                // Runs before the modem connects, so invalid input never opens a connection; its
                // exceptions reach the catch blocks below and become ExceptionThrow results.
                CheckConfigPolicy();

                try
                {
                    // A connect failure is handled here rather than by the outer catches, and
                    // returns NotConnected with the ConnectionFailed response code.
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    return new PosResult()
                    {
                        OrderId = orderId,
                        PcPosStatusCode = (int) BelrotorStatusCodes.NotConnected,
                        ResponseCode = ((int) ErrorCodes.ConnectionFailed).ToString()
                    };
                }

                // Messages logs the frames of this exchange only, so it is cleared before the
                // first frame.
                Messages.Clear();
                var inmRequest = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor);

                // Transmit updates the inherited State, and the branches below depend on that
                // value.
                var responseBuffer = inmRequest.Transmit<PosResult>(this, orderId, out stateCode);

                Messages.Add(inmRequest);


                if (State == PacketType.ACK)
                {
                    Messages.Add(PcPosBaseMessage.BuildACK(Modem, FrameVersion.Belrotor));

                    message = new TransactionMessage();

                    message.SetPacketType(PacketType.REQ);

                    message.SetVersion(FrameVersion.Belrotor);
                    message.SetMessageType("0200");
                    // The enum's integer value is left-padded to six digits; for example, a code
                    // of 1 is sent as "000001".
                    message.SetProcessingCode(((int) _processingCode).ToString().PadLeft(6, '0'));
                    message.SetSerialNo(serialNo);

                    // Joins the DLL version and the app code; for example, version "2.1" with app
                    // code 42 gives "2.1-00042".
                    message.SetDllVersion(string.Format("{0}-{1:D5}", DllVersion, AppCode));
                    message.SetAmount(_amount);

                    // A non-empty single sale id wins; otherwise the multi-id provider is passed,
                    // and it may be null when neither setter was called.
                    if (!string.IsNullOrEmpty(_saleId))
                    {
                        message.SetSaleId(_saleId);
                    }
                    else
                    {
                        message.SetSaleId(_multiSaleId);
                    }

                    // Fixed-duty data is added only when all three values fit their field widths
                    // (3, 4 and 3 digits); otherwise it is silently left out.
                    if (ProviderId > 0 && _serviceCode > 0 && _count > 0 &&
                        ProviderId <= 999 && _serviceCode <= 9999 && _count <= 999)
                    {
                        message.SetFixedDuty(ProviderId, _serviceCode, _count);
                    }

                    message.SetOrderId(orderId);
                    message.SetMultiAccount(_multiAccountInfo);
                    message.SetCardInfo(_cardInfo);
                    message.SetBillInfo(_billInfo);

                    message.SetAdvertisement(AdvertisementText);

                    // A serialization failure while logging the request is only logged, so it
                    // never stops the transaction.
                    try
                    {
                        Logger.Info(JsonConvert.SerializeObject(message));
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }

                    responseBuffer = Transmit(message, orderId, out stateCode);
                    Messages.Add(message);


                    if (State == PacketType.ACK)
                    {
                        try
                        {
                            Messages.Add(PcPosBaseMessage.BuildACK(Modem, FrameVersion.Belrotor));

                            // Reads the device's reply only after it acknowledged the request;
                            // Analyze sets State and stateCode for the branches below.
                            responseBuffer = Modem.Receive();
                            var results = Analyze(responseBuffer, orderId, out stateCode);
                            if (State == PacketType.RES)
                            {
                                // Reports the single sale id if set; otherwise the multi ids
                                // joined by commas (for example "11,22"), or "" when there is
                                // none.
                                results.SaleId = string.IsNullOrEmpty(_saleId)
                                    ? string.Join(",",
                                        _multiSaleId == null
                                            ? new[] {""}
                                            : _multiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray())
                                    : _saleId;
                                results.PcPosStatusCode = stateCode;
                                return results;
                            }
                            else if (State == PacketType.ENQ)
                            {
                                results.SaleId = string.IsNullOrEmpty(_saleId)
                                    ? string.Join(",",
                                        _multiSaleId == null
                                            ? new[] {""}
                                            : _multiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray())
                                    : _saleId;
                                results.PcPosStatusCode = stateCode;
                                return results;
                            }
                            else
                            {
                                // Any other reply state gets a result built locally from the
                                // request amount and the PC clock, with empty card, approval and
                                // merchant fields.
                                enquiryPosResults = new PosResult();
                                enquiryPosResults.Amount = _amount.ToString();
                                enquiryPosResults.TransactionDate = Utility.GetPersianPcDate();
                                enquiryPosResults.TransactionTime = Utility.GetPersianPcTime();
                                enquiryPosResults.ApprovalCode = "";
                                enquiryPosResults.CardNo = "";
                                enquiryPosResults.MerchantId = "";
                                enquiryPosResults.SaleId = string.IsNullOrEmpty(_saleId)
                                    ? string.Join(",",
                                        _multiSaleId == null
                                            ? new[] {""}
                                            : _multiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray())
                                    : _saleId;
                                enquiryPosResults.OrderId = orderId;
                                enquiryPosResults.PcPosStatusCode = stateCode;

                                return enquiryPosResults;
                            }
                        }
                        finally
                        {
                            // This finally runs after the return value is built. On RES or ENQ it
                            // sends an ACK; on anything else it sends EOT after a modem timeout
                            // and NAK otherwise, unless the transaction was canceled.
                            if (IsCanceled == false)
                            {
                                if (State == PacketType.RES || State == PacketType.ENQ)
                                {
                                    closingFrame = PcPosBaseMessage.BuildACK(Modem, FrameVersion.Belrotor);
                                    closingFrame.Send();
                                    Messages.Add(closingFrame);
                                }
                                else
                                {
                                    if (Modem.HasTimeoutError)
                                    {
                                        closingFrame = PcPosBaseMessage.BuildEOT(Modem, FrameVersion.Belrotor);
                                        closingFrame.Send();
                                        Messages.Add(closingFrame);
                                    }
                                    else
                                    {
                                        var nak = PcPosBaseMessage.BuildNAK(Modem, FrameVersion.Belrotor);
                                        nak.Send();
                                        Messages.Add(nak);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The device did not acknowledge the request frame; a NAK is recorded in
                        // Messages and a locally built result carries the state code.
                        Messages.Add(PcPosBaseMessage.BuildNAK(Modem, FrameVersion.Belrotor));
                        enquiryPosResults = new PosResult();
                        enquiryPosResults.Amount = _amount.ToString();
                        enquiryPosResults.TransactionDate = Utility.GetPersianPcDate();
                        enquiryPosResults.TransactionTime = Utility.GetPersianPcTime();
                        enquiryPosResults.ApprovalCode = "";
                        enquiryPosResults.CardNo = "";
                        enquiryPosResults.MerchantId = "";
                        enquiryPosResults.SaleId = string.IsNullOrEmpty(_saleId)
                            ? string.Join(",",
                                _multiSaleId == null
                                    ? new[] {""}
                                    : _multiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray())
                            : _saleId;
                        enquiryPosResults.OrderId = orderId;
                        enquiryPosResults.PcPosStatusCode = stateCode;

                        return enquiryPosResults;
                    }
                }
                else
                {
                    // The INM exchange was not acknowledged, so no request frame is sent at all.
                    Messages.Add(PcPosBaseMessage.BuildNAK(Modem, FrameVersion.Belrotor));
                    enquiryPosResults = new PosResult();
                    enquiryPosResults.Amount = _amount.ToString();
                    enquiryPosResults.TransactionDate = Utility.GetPersianPcDate();
                    enquiryPosResults.TransactionTime = Utility.GetPersianPcTime();
                    enquiryPosResults.ApprovalCode = "";
                    enquiryPosResults.CardNo = "";
                    enquiryPosResults.MerchantId = "";
                    enquiryPosResults.SaleId = string.IsNullOrEmpty(_saleId)
                        ? string.Join(",",
                            _multiSaleId == null
                                ? new[] {""}
                                : _multiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray())
                        : _saleId;
                    enquiryPosResults.OrderId = orderId;
                    enquiryPosResults.PcPosStatusCode = stateCode;

                    return enquiryPosResults;
                }
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                // Socket and I/O errors are both reported as NotConnected with ConnectionFailed,
                // the same as a failed Connect.
                Utility.LogPcPos(sockEx);
                return new PosResult()
                {
                    OrderId = orderId,
                    PcPosStatusCode = (int) BelrotorStatusCodes.NotConnected,
                    ResponseCode = ((int) ErrorCodes.ConnectionFailed).ToString()
                };
            }
            catch (IOException iex)
            {
                Utility.LogPcPos(iex);
                return new PosResult()
                {
                    OrderId = orderId,
                    PcPosStatusCode = (int) BelrotorStatusCodes.NotConnected,
                    ResponseCode = ((int) ErrorCodes.ConnectionFailed).ToString()
                };
            }
            catch (BaseExceptions ex)
            {
                // Exceptions derived from BaseExceptions report their own response code; any other
                // exception falls to the next catch and returns ExceptionThrow with no response
                // code.
                Utility.LogPcPos(ex);
                return new PosResult()
                {
                    OrderId = orderId,
                    PcPosStatusCode = (int) BelrotorStatusCodes.ExceptionThrow,
                    ResponseCode = ((int) ex.ResponseCode).ToString()
                };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosResult {OrderId = orderId, PcPosStatusCode = (int) BelrotorStatusCodes.ExceptionThrow};
            }
            finally
            {
                // The connection stays open only when the exchange ended in ENQ; disconnect errors
                // are logged and swallowed so they cannot replace the result.
                if (State != PacketType.ENQ)
                {
                    try
                    {
                        Modem.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        Utility.LogPcPos(ex);
                    }
                }
            }
        }


        /// <summary>
        ///     Method to check whether PcPos Configuration register data and transaction amount is valid
        /// </summary>
        internal override void CheckConfigPolicy()
        {
            // FixedDuty and any code not listed keep the Sale scenario, so they are checked
            // against Sale configuration.
            TransactionScenario scenario = TransactionScenario.Sale;

            switch (_processingCode)
            {
                case ProcessingCode.Normal:
                    scenario = TransactionScenario.Sale;
                    break;
                case ProcessingCode.Bill:
                    scenario = TransactionScenario.Bill;
                    break;
                case ProcessingCode.Inquired:
                    scenario = TransactionScenario.Inquiry;
                    break;
                case ProcessingCode.Government:
                case ProcessingCode.MultiSaleIdGovernment:
                    scenario = TransactionScenario.Government;
                    break;
                case ProcessingCode.FixedDuty:
                    break;
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsAmountRequired))
            {
                // The configured minimum is raised to at least 1000; for example, a configured 500
                // becomes 1000 and an amount of 999 throws MinimumValueException.
                var minAmount = Math.Max(Config.GetValue<int>(scenario, ConfigValueName.MinAmount), 1000);

                if (_amount < minAmount)
                {
                    throw new MinimumValueException(ResourceSet.GetString("SmallAmountException"),
                        BelrotorErrorCodes.InvalidAmount);
                }
                else
                {
                    // The upper bound is the largest 12-digit value, matching the 12-character
                    // amount fields used in the multi-account encoding.
                    if (_amount > 999999999999)
                    {
                        throw new MaximumValueException(ResourceSet.GetString("BigAmountException"),
                            BelrotorErrorCodes.InvalidAmount);
                    }
                }
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsOrderIdRequired) &&
                string.IsNullOrEmpty(_orderId))
            {
                throw new PcPosBadInputException(BelrotorErrorCodes.InvalidOrderId);
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsBillIdRequired))
            {
                var billId = string.Empty;

                try
                {
                    // A null _billInfo makes Split throw; the catch logs it and billId stays
                    // empty, so the check below reports InvalidBillId.
                    billId = _billInfo.Split(',')[0];
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                if (string.IsNullOrEmpty(billId))
                {
                    throw new PcPosBadInputException(BelrotorErrorCodes.InvalidBillId);
                }

                // The bill id must be digits only; an empty string already failed above.
                if (!Regex.IsMatch(billId, "^\\d+$"))
                {
                    throw new PcPosBadInputException(ResourceSet.GetString("InvalidBillIdException"),
                        BelrotorErrorCodes.InvalidBillId);
                }
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsPayIdRequired))
            {
                var payId = string.Empty;

                try
                {
                    // With no comma in _billInfo, index 1 is out of range; the exception is logged
                    // and payId stays empty, which leads to InvalidPayId.
                    payId = _billInfo.Split(',')[1];
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                if (string.IsNullOrEmpty(payId))
                {
                    throw new PcPosBadInputException(BelrotorErrorCodes.InvalidPayId);
                }

                if (!Regex.IsMatch(payId, "^\\d+$"))
                {
                    throw new PcPosBadInputException(ResourceSet.GetString("InvalidPayIdException"),
                        BelrotorErrorCodes.InvalidPayId);
                }
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsSaleIdRequired))
            {
                if (Config.GetValue<bool>(scenario,
                    ConfigValueName.IsMultiSaleId))
                {
                    // The cap is always read from the Government scenario, whatever scenario the
                    // processing code selected.
                    var maxMultiSaleId =
                        Config.GetValue<int>(TransactionScenario.Government,
                            ConfigValueName.MaxSaleId);

                    if (_multiSaleId == null || _multiSaleId.Count <= 0 || _multiSaleId.Count > maxMultiSaleId)
                    {
                        throw new PcPosBadInputException(BelrotorErrorCodes.InvalidSaleOrInquiryId);
                    }


                    var saleIdContracts =
                        Config.GetValue<List<SaleIdContractItem>>(
                            TransactionScenario.SaleIdContracts,
                            ConfigValueName.Contracts);

                    // Sale ids matching a configured contract, compared case-insensitively, take
                    // that contract's IBAN and Index; ids with no match keep their own values for
                    // the row check below.
                    foreach (var contract in saleIdContracts)
                    {
                        foreach (var msId in _multiSaleId.SaleIds)
                        {
                            if (contract.SaleId.Equals(msId.SaleId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                msId.IBAN = contract.IBAN;
                                msId.Index = contract.Index;
                            }
                        }
                    }


                    // Length, digit and row checks run after the contract lookup, so
                    // contract-supplied IBAN and Index values are what get validated.
                    if (!_multiSaleId.SaleIds.TrueForAll(sid => sid.SaleId.Length <= 40))
                    {
                        throw new PcPosBadInputException(ResourceSet.GetString("BigSaleIdException"),
                            BelrotorErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                    }

                    if (!_multiSaleId.SaleIds.TrueForAll(
                        sid => Regex.IsMatch(sid.SaleId, "^\\d+$")))
                    {
                        throw new PcPosBadInputException(ResourceSet.GetString("InvalidSaleIdException"),
                            BelrotorErrorCodes.InvalidSaleOrInquiryId);
                    }

                    // A PlainIban row needs an IBAN of 24 or 26 characters; any other row needs an
                    // Index from 1 to 9999.
                    if (!_multiSaleId.SaleIds.TrueForAll(
                        sid =>
                            sid.RowType == RowType.PlainIban
                                ? sid.IBAN.Length == 24 || sid.IBAN.Length == 26
                                : sid.Index > 0 && sid.Index < 10000))
                    {
                        throw new PcPosBadInputException(ResourceSet.GetString("InvalidSaleIdException"),
                            BelrotorErrorCodes.InvalidSaleOrInquiryId);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(_saleId))
                    {
                        throw new PcPosBadInputException(BelrotorErrorCodes.InvalidSaleOrInquiryId);
                    }

                    // Fixed-duty transactions need a non-empty sale id but skip the 40-character
                    // and digits-only checks.
                    if (_processingCode != ProcessingCode.FixedDuty)
                    {
                        if (_saleId.Length > 40)
                        {
                            throw new PcPosBadInputException(ResourceSet.GetString("BigSaleIdException"),
                                BelrotorErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                        }

                        if (!Regex.IsMatch(_saleId, "^\\d+$"))
                        {
                            throw new PcPosBadInputException(ResourceSet.GetString("InvalidSaleIdException"),
                                BelrotorErrorCodes.InvalidSaleOrInquiryId);
                        }
                    }
                }
            }
            else
            {
                // A sale id that is optional is still checked for length and digits when one is
                // given, except for fixed duty.
                if (_processingCode != ProcessingCode.FixedDuty &&
                    !string.IsNullOrEmpty(_saleId))
                {
                    if (_saleId.Length > 40)
                    {
                        throw new PcPosBadInputException(ResourceSet.GetString("BigSaleIdException"),
                            BelrotorErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                    }

                    if (!Regex.IsMatch(_saleId, "^\\d+$"))
                    {
                        throw new PcPosBadInputException(ResourceSet.GetString("InvalidSaleIdException"),
                            BelrotorErrorCodes.InvalidSaleOrInquiryId);
                    }
                }
            }

            if (Config.GetValue<bool>(scenario, ConfigValueName.IsMultiAccount))
            {
                // The maximum account count always comes from the Sale scenario's MaxIban setting.
                var maxMultiAccountCount =
                    Config.GetValue<int>(TransactionScenario.Sale, ConfigValueName.MaxIban);
                if (_multiAccountValue != null)
                {
                    if (_multiAccountValue.Count <= 0 || _multiAccountValue.Count > maxMultiAccountCount)
                    {
                        throw
                            new PcPosBadInputException(
                                "Multi-Account must be set and the count must be between 1 to 10.",
                                BelrotorErrorCodes.MultiAccountCount);
                    }

                    // Every row index must be from 1 to 9999, the range the four-digit index field
                    // can hold.
                    if (_multiAccountValue.Exists(mmPd => mmPd.Index <= 0 || !(mmPd.Index < 10000)))
                    {
                        throw new PcPosBadInputException("Index must be between 1 to 9999",
                            BelrotorErrorCodes.UnallowableAccountRowIndex);
                    }

                    var sum = 0M;
                    // decimal.Parse throws on a value that is not numeric; that exception leaves
                    // this method unhandled and becomes an ExceptionThrow result in Perform.
                    _multiAccountValue.ForEach(mav => { sum += decimal.Parse(mav.Value); });


                    // Percent modes must total exactly 100; amount modes must total the
                    // transaction amount. For example, an amount of 50000 split as "20000" and
                    // "30000" passes.
                    if (_multiAccountMode == MultiAccountMode.PercentOld ||
                        _multiAccountMode == MultiAccountMode.PercentNew)
                    {
                        if (sum != 100)
                        {
                            throw new PcPosBadInputException("Multi-Account data is not valid.",
                                BelrotorErrorCodes.MultiAccountInvalidData);
                        }
                    }
                    else if (sum != _amount)
                    {
                        throw new PcPosBadInputException("Multi-Account data is not valid.",
                            BelrotorErrorCodes.MultiAccountInvalidData);
                    }
                }
                else if (_multiAccountValueEx != null)
                {
                    if (_multiAccountValueEx.Count <= 0 || _multiAccountValueEx.Count > maxMultiAccountCount)
                    {
                        throw
                            new PcPosBadInputException(
                                "Multi-Account must be set and the count must be between 1 to 10.",
                                BelrotorErrorCodes.MultiAccountCount);
                    }

                    // Every IBAN must start with "IR" (case-insensitive) and be exactly 26
                    // characters long.
                    if (_multiAccountValueEx.Exists(
                        mmPd => !mmPd.Iban.StartsWith("IR", StringComparison.InvariantCultureIgnoreCase) ||
                                !(mmPd.Iban.Length == 26)))
                    {
                        throw new PcPosBadInputException("IBANs must be start with IR and their length must be 26",
                            BelrotorErrorCodes.InvalidIban);
                    }


                    var sum = 0M;
                    _multiAccountValueEx.ForEach(mav => { sum += decimal.Parse(mav.Value); });


                    if (_multiAccountMode == MultiAccountMode.PercentOld ||
                        _multiAccountMode == MultiAccountMode.PercentNew)
                    {
                        if (sum != 100)
                        {
                            throw new PcPosBadInputException("Multi-Account data is not valid.",
                                BelrotorErrorCodes.MultiAccountInvalidData);
                        }
                    }
                    else if (sum != _amount)
                    {
                        throw new PcPosBadInputException("Multi-Account data is not valid.",
                            BelrotorErrorCodes.MultiAccountInvalidData);
                    }
                }
                else
                {
                    // The scenario needs multi-account data, but neither list was filled by
                    // SetMultiAccount.
                    throw new PcPosBadInputException("Multi-Account data is not declared.",
                        BelrotorErrorCodes.MultiAccountInvalidData);
                }
            }

            // Set only when all checks pass; DeSerializeExtraData reads this flag to decide
            // whether a single extra-data entry is kept.
            SerializeExtraData =
                Config.GetValue<bool>(scenario, ConfigValueName.IsExtraDataSerializationRequired);
        }

        /// <summary>
        ///     Method to de-serialize extra data for normal transaction
        /// </summary>
        internal override PosResult DeSerializeExtraData(byte[] buffer, string orderId, PosResult result)
        {
            // Reads an ASCII block: a two-digit count, then for each entry a 12-char amount and a
            // 13-char IBAN field, so a count of "02" needs 2 + 2×25 = 52 chars. A shorter buffer
            // throws, which is logged and rethrown.
            try
            {
                var bufferValue = new List<char>();
                bufferValue.AddRange(Encoding.ASCII.GetChars(buffer));

                var index = 0;

                var exDataCountBuffer =
                    new string(bufferValue.GetRange(index, 2).ToArray()).TrimEnd('\0');
                index += 2;

                int exDataCount;

                // A count that does not parse adds no entries and leaves ExtraData as it was,
                // possibly null.
                if (int.TryParse(exDataCountBuffer, out exDataCount))
                {
                    if (result.ExtraData == null)
                    {
                        result.ExtraData = new List<ExtraDataResult>();
                    }

                    for (var i = 0; i < exDataCount; i++)
                    {
                        var extraDataResult = new ExtraDataResult
                        {
                            Amount = new string(bufferValue.GetRange(index, 12).ToArray()).TrimEnd('\0')
                        };
                        index += 12;

                        extraDataResult.IBAN =
                            new string(bufferValue.GetRange(index, 13).ToArray()).TrimEnd('\0');
                        index += 13;

                        // Entries are appended, so any entries already in result.ExtraData are
                        // kept ahead of the new ones.
                        result.ExtraData.Add(extraDataResult);
                    }
                }

                // When the flag is off, zero or one entry is cleared away, leaving an empty list;
                // two or more entries are always kept.
                if (!SerializeExtraData && result.ExtraData != null &&
                    result.ExtraData.Count <= 1)
                {
                    result.ExtraData.Clear();
                }

                return result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        #endregion
    }
}
