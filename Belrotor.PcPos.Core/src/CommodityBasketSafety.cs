/*
 * Runs one payment-terminal request for a given amount and function code and turns the terminal's
 * fixed-width reply into a PosResult. Callers set the amount, function code and order id through
 * the chaining setters and then call Perform. Perform validates them against the Sale
 * configuration, connects the modem, and exchanges an INM handshake and a REQ frame through the
 * inherited Transmit. It then reads the reply and passes it to Analyze, which calls DeSerialize on
 * the frame's data. The State field shared with the base class decides each next step, and
 * Disconnect is attempted on every exit from Perform.
 */
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Core.Models;
using Belrotor.PcPos.Core.Models.Configurations;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Types of operation included in transaction 
    /// </summary>    
    internal class CommodityBasketSafety : PcPosActivity<PosResult>
    {
        /// <summary>
        /// Starts not canceled; Perform reads IsCanceled to decide whether to send a closing ACK,
        /// EOT or NAK, and Analyze reads it to pick the status for an empty reply.
        /// </summary>
        internal CommodityBasketSafety(IModem modem, string dllVersion) : base(modem, dllVersion)
        {
            this.IsCanceled = false;
        }

        /// <summary>
        /// Checked by CheckConfigPolicy against the Sale limits and copied into the REQ frame by
        /// Perform.
        /// </summary>
        private decimal Amount { get; set; }

        private string TransactionFunctionCode { get; set; }
        /// <summary>
        /// Only CheckConfigPolicy reads this; Perform sends its own orderId argument, so SetOrderId
        /// must be called for the order-id check to see a value.
        /// </summary>
        private string OrderId { get; set; }

        /// <summary>
        /// Each setter stores one input and returns the same instance so the calls can be chained
        /// before Perform.
        /// </summary>
        internal CommodityBasketSafety SetOrderId(string orderId)
        {
            OrderId = orderId;
            return this;

        }

        internal CommodityBasketSafety SetAmount(decimal amount)
        {
            Amount = amount;
            return this;

        }

        internal CommodityBasketSafety SetTransactionFunctionCode(string transactionFunctionCode)
        {
            TransactionFunctionCode = transactionFunctionCode;
            return this;
        }

        /// <summary>
        /// Reads the data part of a RES or ENQ frame as ASCII fixed-width fields, trimming trailing
        /// NUL characters from each. Offsets run: command 0 to 3, a 3-character code 4 to 6,
        /// response code 7 to 8, amount 9 to 20, card number 21 to 36, processing code 37 to 42,
        /// transaction number 43 to 48, RRN 49 to 60, approval code 61 to 66, terminal id 67 to 74,
        /// merchant id 75 to 89, date 90 to 97 and time 98 to 103, so a full reply is 104
        /// characters.
        /// </summary>
        internal override PosResult DeSerialize(byte[] buffer, string orderId)
        {
            var posResult = new PosResult();
            try
            {
                var pcPosResultBuffer = new List<char>();
                pcPosResultBuffer.AddRange(Encoding.ASCII.GetChars(buffer));
                int index = 0;

                // The first two fields are read only to advance the index; neither is copied into
                // the result.
                var responseCmd = new string(pcPosResultBuffer.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index = index + 4;
                var responseCode = new string(pcPosResultBuffer.GetRange(index, 3).ToArray()).TrimEnd((char)0);
                index = index + 3;
                posResult.ResponseCode = new string(pcPosResultBuffer.GetRange(index, 2).ToArray()).TrimEnd((char)0);
                index = index + 2;
                posResult.Amount = new string(pcPosResultBuffer.GetRange(index, 12).ToArray()).TrimEnd((char)0);
                index = index + 12;
                posResult.CardNo = new string(pcPosResultBuffer.GetRange(index, 16).ToArray()).TrimEnd((char)0);
                index = index + 16;
                posResult.ProcessingCode = new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0);
                index = index + 6;
                posResult.TransactionNo = new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0);
                index = index + 6;
                posResult.Rrn = new string(pcPosResultBuffer.GetRange(index, 12).ToArray()).TrimEnd((char)0);
                index = index + 12;
                posResult.ApprovalCode = new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0);
                index = index + 6;
                posResult.TerminalId = new string(pcPosResultBuffer.GetRange(index, 8).ToArray()).TrimEnd((char)0);
                index = index + 8;
                posResult.MerchantId = new string(pcPosResultBuffer.GetRange(index, 15).ToArray()).TrimEnd((char)0);
                index = index + 15;
                posResult.TransactionDate = new string(pcPosResultBuffer.GetRange(index, 8).ToArray()).TrimEnd((char)0).ToPersianDate();
                index = index + 8;

                // A 6-character time such as 142530 gets a colon at 4 and then at 2, giving
                // 14:25:30; inserting at 4 first keeps position 2 valid. A 4-character value such
                // as 1425 becomes 14:25, and any other length is stored unchanged.
                var timeBuilder = new StringBuilder(new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0));
                if (timeBuilder.Length == 6)
                {
                    timeBuilder.Insert(4, ":").Insert(2, ":");
                }
                else if (timeBuilder.Length == 4)
                {
                    timeBuilder.Insert(2, ":");
                }
                posResult.TransactionTime = timeBuilder.ToString();
                index = index + 6;
                // Marks the result ready and stamps it with the caller's order id rather than
                // anything read from the reply.
                posResult.PcPosStatusCode = (int)PcPosResultCodes.ResultIsReady;
                posResult.OrderId = orderId;
                return posResult;
            }
            catch (Exception ex)
            {
                // When parsing fails partway but the response code was already read, the partial
                // result is returned with any missing date or time filled from the PC clock; if
                // even the response code is missing, the exception is rethrown.
                Logger.Error(ex);
                Utility.LogPcPos(ex);
                if (posResult != null && !string.IsNullOrEmpty(posResult.ResponseCode))
                {
                    posResult.TransactionDate = posResult.TransactionDate ?? Utility.GetPersianPcDate();
                    posResult.TransactionTime = posResult.TransactionTime ?? Utility.GetPersianPcTime();
                    return posResult;
                }
                throw;
            }
        }

        /// <summary>
        /// Drives the whole exchange and turns connection, protocol and validation errors into a
        /// PosResult carrying the order id and a status code.
        /// </summary>
        internal override PosResult Perform(string serialNo, string orderId)
        {
            try
            {
                //Config check
                CheckConfigPolicy();

                try
                {
                    // A connect failure returns FailOnConnect with response code 223 before
                    // anything is sent; the outer finally still calls Disconnect.
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Utility.LogPcPos(ex);
                    return new PosResult { OrderId = orderId, PcPosStatusCode = (int)PcPosResultCodes.FailOnConnect, ResponseCode = "223" };
                }

                int pcPosStatusCode;
                // Sends the INM opening frame, resending until the terminal answers ACK or NAK or
                // the attempts run out; only an ACK leads on to the request.
                var buf = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor).Transmit(this, orderId, out pcPosStatusCode);
                if (State == PacketType.ACK)
                {
                    // Builds the actual request: a REQ frame in the V2 format carrying the DLL
                    // version, serial number, function code, amount and order id.
                    var sendPacket = new NonTransactionMessage();
                    sendPacket.SetPacketType(PacketType.REQ);
                    sendPacket.SetVersion(FrameVersion.BelrotorV2);
                    sendPacket.SetDllVersion(DllVersion);
                    sendPacket.SetSerialNo(serialNo);
                    sendPacket.SetFunctionCode(TransactionFunctionCode);
                    sendPacket.SetAmount(Amount);
                    sendPacket.SetOrderId(orderId);
                    
                    buf = sendPacket.Transmit(this, orderId, out pcPosStatusCode);
                    if (State == PacketType.ACK)
                    {
                        try
                        {
                            // After the terminal ACKs the request, this waits for its separate
                            // reply; Analyze sets State and, for a RES frame, parses it through
                            // DeSerialize.
                            buf = Modem.Receive();
                            var posResult = Analyze(buf, orderId, out pcPosStatusCode);
                            if (State == PacketType.RES)
                            {
                                // The status from Analyze overrides the one DeSerialize set.
                                posResult.PcPosStatusCode = pcPosStatusCode;
                                return posResult;
                            }
                            else
                                return new PosResult { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };

                        }
                        finally
                        {
                            // Runs before either return above reaches the caller. Unless canceled,
                            // the terminal gets a closing reply: ACK after a RES or EOT, EOT when
                            // the modem reports a timeout, otherwise NAK.
                            if (!IsCanceled)
                            {
                                if (State == PacketType.RES || State == PacketType.EOT)
                                {
                                    PcPosBaseMessage.BuildACK(Modem, FrameVersion.Belrotor).Send();
                                }
                                else if (Modem.HasTimeoutError)
                                {
                                    PcPosBaseMessage.BuildEOT(Modem, FrameVersion.Belrotor).Send();
                                }
                                else
                                {
                                    PcPosBaseMessage.BuildNAK(Modem, FrameVersion.Belrotor).Send();
                                }
                            }
                        }
                    }
                    return new PosResult { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };
                }
                return new PosResult { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };
            }
            catch (SocketException sockEx)
            {
                // Socket failures report status 0 with response code 223, while IO failures below
                // report FailOnConnect with the same code.
                Logger.Error(sockEx);
                Utility.LogPcPos(sockEx);
                return new PosResult { OrderId = orderId, PcPosStatusCode = 0, ResponseCode = "223" };
            }            
            catch (System.IO.IOException ex)
            {
                Logger.Error(ex);
                Utility.LogPcPos(ex);
                return new PosResult { OrderId = orderId, PcPosStatusCode = (int)PcPosResultCodes.FailOnConnect, ResponseCode = "223" };
            }
            catch (BaseExceptions ex)
            {
                // Library exceptions carry their own error code, which becomes the response code
                // alongside status 5.
                Logger.Error(ex);
                Utility.LogPcPos(ex);
                return new PosResult { OrderId = orderId, PcPosStatusCode = 5, ResponseCode = ((int)ex.ResponseCode).ToString() };
            }
            catch (Exception ex)
            {
                // Any other error gives status 5 with no response code.
                Logger.Error(ex);
                Utility.LogPcPos(ex);
                return new PosResult { OrderId = orderId, PcPosStatusCode = 5 };
            }
            finally
            {
                try
                {
                    // Disconnect errors are only logged, so they cannot replace the result being
                    // returned.
                    Modem.Disconnect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                }
            }
        }

        /// <summary>
        /// Validates inputs using the Sale scenario settings and throws before any connection is
        /// made; Perform's catch blocks turn these exceptions into a result.
        /// </summary>
        internal override void CheckConfigPolicy()
        {
            var transactionScenario = TransactionScenario.Sale;

            var isAmountRequired = Config.GetValue<bool>(transactionScenario, ConfigValueName.IsAmountRequired);
            if (isAmountRequired)
            {
                // The lower bound is the configured minimum but never under 1000: a configured 500
                // gives 1000, so an amount of 999 is rejected, while a configured 5000 rejects
                // 4999.
                var minAmount = Math.Max(Config.GetValue<int>(transactionScenario, ConfigValueName.MinAmount), 1000);
                if (Amount < minAmount)
                {
                    throw new MinimumValueException(ResourceSet.GetString("SmallAmountException"), BelrotorErrorCodes.InvalidAmount);
                }
                // 999999999999 is the largest value with 12 digits, the same width as the amount
                // field DeSerialize reads.
                if (Amount > 999999999999)
                {
                    throw new MaximumValueException(ResourceSet.GetString("BigAmountException"), BelrotorErrorCodes.InvalidAmount);
                }
            }
            var isOrderIdRequired = Config.GetValue<bool>(transactionScenario, ConfigValueName.IsOrderIdRequired);
            if (isOrderIdRequired)
            {
                if (string.IsNullOrEmpty(OrderId))
                    throw new PcPosBadInputException(BelrotorErrorCodes.InvalidOrderId);
            }
        }

        internal override PosResult DeSerializeExtraData(byte[] buffer, string orderId, PosResult result)
        {
            // Analyze calls this only when an EOT byte follows the ETX of a RES or ENQ frame; the
            // exception then leaves Analyze, and Perform reports status 5.
            throw new NotSupportedException();
        }
    }
}
