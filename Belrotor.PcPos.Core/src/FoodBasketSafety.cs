/*
 * Runs one transaction on a terminal over a modem link and turns the outcome into a PosResult.
 * Callers set the order id, amount and function code through the chained setters, then call
 * Perform. Perform checks those values against the Sale scenario config, connects and sends an INM
 * handshake. It then sends a REQ frame carrying the serial number, function code and amount, and
 * once that is acknowledged it reads the terminal's frame and sends a closing reply unless
 * canceled. Each Transmit or Analyze call writes its status into the shared PcPosStatusCode field,
 * and every non-Response result reports the last value written. Perform catches every exception
 * and returns it as a PosResult, and it disconnects the modem on every exit path.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using Common;
    using MessageEngine;
    using Models;
    using Models.Configurations;

    internal class FoodBasketSafety : PcPosActivity<PosResult>
    {
        /// <summary>
        /// Starting uncanceled means the finally block in Perform sends its closing reply unless
        /// something sets IsCanceled before that block runs.
        /// </summary>
        internal FoodBasketSafety(IModem modem, string dllVersion) : base(modem, dllVersion)
        {
            IsCanceled = false;
        }

        private decimal Amount { get; set; }

        private string TransactionFunctionCode { get; set; }

        private string OrderId { get; set; }

        private PosResult Result { get; set; }

        /// <summary>
        /// This is a field rather than a property because it is passed as an out argument to
        /// Transmit and Analyze. Each call overwrites it, so a result built after a failed exchange
        /// carries the status from the most recent call.
        /// </summary>
        private int PcPosStatusCode;

        /// <summary>
        /// The setters return this so they can be chained. Perform and CheckConfigPolicy read these
        /// properties, not Perform's orderId argument, so the setters must run before Perform. If
        /// they are not called, Amount stays 0 and OrderId stays null.
        /// </summary>
        internal FoodBasketSafety SetOrderId(string orderId)
        {
            OrderId = orderId;
            return this;
        }
        internal FoodBasketSafety SetAmount(decimal amount)
        {
            Amount = amount;
            return this;
        }

        internal FoodBasketSafety SetTransactionFunctionCode(string transactionFunctionCode)
        {
            TransactionFunctionCode = transactionFunctionCode;
            return this;
        }

        /// <summary>
        /// Decodes the buffer as UTF-16 little-endian, then cuts fixed-width character fields in
        /// order and trims trailing NULs from each. The first 4 and then 3 characters are skipped.
        /// The offsets are: ResponseCode at 7, Amount 9, CardNo 21, ProcessingCode 37,
        /// TransactionNo 43, Rrn 49, ApprovalCode 61, TerminalId 67, MerchantId 75, TransactionDate
        /// 90 and TransactionTime 100. A full frame therefore needs 108 characters, which is 216
        /// bytes. A shorter buffer makes GetRange throw, and that exception is logged and rethrown.
        /// Each call replaces Result with a new object.
        /// </summary>
        internal override PosResult DeSerialize(byte[] buffer, string orderId)
        {
            try
            {
                Result = new PosResult();
                List<char> bufferedCharacterList = new List<char>();
                bufferedCharacterList.AddRange(Encoding.Unicode.GetChars(buffer));
                int startIndex = 0;
                new string(bufferedCharacterList.GetRange(startIndex, 4).ToArray()).TrimEnd('\0');
                startIndex += 4;
                new string(bufferedCharacterList.GetRange(startIndex, 3).ToArray()).TrimEnd('\0');
                startIndex += 3;
                Result.ResponseCode = new string(bufferedCharacterList.GetRange(startIndex, 2).ToArray()).TrimEnd('\0');
                startIndex += 2;
                Result.Amount = new string(bufferedCharacterList.GetRange(startIndex, 12).ToArray()).TrimEnd('\0');
                startIndex += 12;
                Result.CardNo = new string(bufferedCharacterList.GetRange(startIndex, 16).ToArray()).TrimEnd('\0');
                startIndex += 16;
                Result.ProcessingCode = new string(bufferedCharacterList.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;
                Result.TransactionNo = new string(bufferedCharacterList.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;
                Result.Rrn = new string(bufferedCharacterList.GetRange(startIndex, 12).ToArray()).TrimEnd('\0');
                startIndex += 12;
                Result.ApprovalCode = new string(bufferedCharacterList.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;
                Result.TerminalId = new string(bufferedCharacterList.GetRange(startIndex, 8).ToArray()).TrimEnd('\0');
                startIndex += 8;
                Result.MerchantId = new string(bufferedCharacterList.GetRange(startIndex, 15).ToArray()).TrimEnd('\0');
                startIndex += 15;
                Result.TransactionDate = new string(bufferedCharacterList.GetRange(startIndex, 10).ToArray()).TrimEnd('\0');
                startIndex += 10;
                Result.TransactionTime = new string(bufferedCharacterList.GetRange(startIndex, 8).ToArray()).TrimEnd('\0');
                startIndex += 8;

                // آنالیز بسته دریافتی از دستگاه
                Result.PcPosStatusCode = PcPosStatus.Success;
                return Result;
            }
            catch (Exception exception)
            {
                Utility.LogPcPos(exception);
                throw;
            }
        }

        internal override PosResult Perform(string serialNo, string orderId)
        {
            NonTransactionMessage message = new NonTransactionMessage();
            var result = new PosResult();

            try
            {
                // Validation runs before Connect, so a bad amount or a missing order id never
                // opens a connection. Its exception is caught below, and the outer finally still
                // calls Disconnect even though nothing was connected.
                CheckConfigPolicy();

                try
                {
                    Modem.Connect();
                }
                catch (Exception exception)
                {
                    Utility.LogPcPos(exception);
                    // A connect failure returns Fail with ConnectionProblem straight away, and the
                    // outer finally still calls Disconnect.
                    return new PosResult
                    {
                        OrderId = OrderId,
                        PcPosStatusCode = PcPosStatus.Fail,
                        ResponseCode = BelrotorErrorCodes.ConnectionProblem.ToString()
                    };
                }

                // The handshake frame uses FrameVersion.Belrotor while the request itself uses
                // BelrotorV2.
                var inmRequest = new NonTransactionMessage();
                inmRequest.SetPacketType(PacketType.INM);
                inmRequest.SetVersion(FrameVersion.Belrotor);
                // If the handshake is not acknowledged, control falls through to the last return,
                // which reports whatever status this Transmit wrote.
                var buffer = Transmit(inmRequest, OrderId, out PcPosStatusCode);

                // State is set by Transmit from the terminal's reply; anything other than Ack
                // ends the flow with the current PcPosStatusCode.
                if (State == PacketType.ACK)
                {
                    message = new NonTransactionMessage();
                    message.SetPacketType(PacketType.REQ);
                    message.SetVersion(FrameVersion.BelrotorV2);
                    message.SetSerialNo(serialNo);
                    message.SetFunctionCode(TransactionFunctionCode); // تراکنش فودبسکت سیف
                    message.SetAmount(Amount);
                    // The REQ frame reuses the same status field. If the terminal does not
                    // acknowledge it, the closing-reply block is skipped and control falls to the
                    // return that follows it.
                    buffer = Transmit(message, OrderId, out PcPosStatusCode);

                    if (State == PacketType.ACK)
                    {
                        try
                        {
                            // Analyze sets State and, for a Response, fills Result from the
                            // received frame.
                            buffer = Modem.Receive();
                            Analyze(buffer, OrderId, out PcPosStatusCode);

                            if (State == PacketType.RES)
                            {
                                // The object held in Result is returned itself, so OrderId and the
                                // status are written onto that same instance.
                                result = Result;
                                result.OrderId = OrderId;
                                result.PcPosStatusCode = PcPosStatusCode;

                                return result;
                            }
                            return new PosResult
                            {
                                OrderId = OrderId,
                                PcPosStatusCode = PcPosStatusCode,
                            };
                        }
                        finally
                        {
                            // The closing reply is sent even when Receive or Analyze throws: Ack
                            // after Response or Eot, Eot on a modem timeout, Nack otherwise. It is
                            // skipped only when canceled.
                            if (!IsCanceled)
                            {
                                message = new NonTransactionMessage();

                                // Example: if Receive throws because the modem timed out and State
                                // was still ACK, then HasTimeoutError selects EOT. If Analyze
                                // leaves State at an unexpected type and there was no timeout, NAK
                                // is sent.
                                if (State == PacketType.RES || State == PacketType.EOT)
                                {
                                    message.SetPacketType(PacketType.ACK);
                                }
                                else if (Modem.HasTimeoutError)
                                {
                                    message.SetPacketType(PacketType.EOT);
                                }
                                else
                                {
                                    message.SetPacketType(PacketType.NAK);
                                }

                                message.SetVersion(FrameVersion.Belrotor);
                                Modem.Send(message);
                            }
                        }
                    }
                    return new PosResult
                    {
                        OrderId = OrderId,
                        PcPosStatusCode = PcPosStatusCode
                    };
                }
                return new PosResult
                {
                    OrderId = OrderId,
                    PcPosStatusCode = PcPosStatusCode
                };
            }
            catch (SocketException exception)
            {
                // SocketException and IOException lead to the same answer: Fail with
                // ConnectionProblem, which matches the answer for a failed Connect.
                Utility.LogPcPos(exception);

                return new PosResult
                {
                    OrderId = OrderId,
                    PcPosStatusCode = PcPosStatus.Fail,
                    ResponseCode = BelrotorErrorCodes.ConnectionProblem.ToString()
                };
            }
            catch (IOException ioExp)
            {
                Utility.LogPcPos(ioExp);

                return new PosResult
                {
                    OrderId = OrderId,
                    PcPosStatusCode = PcPosStatus.Fail,
                    ResponseCode = BelrotorErrorCodes.ConnectionProblem.ToString()
                };
            }
            catch (BaseExceptions baseExp)
            {
                // This exception reports Note, with the numeric value of its error code enum as
                // the ResponseCode string. For example, a code whose value is 5 becomes "5".
                Utility.LogPcPos(baseExp);

                return new PosResult
                {
                    OrderId = OrderId,
                    PcPosStatusCode = PcPosStatus.Note,
                    ResponseCode = ((int)baseExp.ResponseCode).ToString(),
                };
            }
            catch (Exception exception)
            {
                // Any other exception, including one rethrown from DeSerialize, reports Note with
                // no ResponseCode.
                Utility.LogPcPos(exception);

                return new PosResult
                {
                    OrderId = OrderId,
                    PcPosStatusCode = PcPosStatus.Note
                };
            }
            finally
            {
                // This runs on every path, including the early returns and a validation failure
                // before Connect was ever called.
                Modem.Disconnect();
            }
        }

        internal override PosResult DeSerializeExtraData(byte[] buffer, string orderId, PosResult result)
        {
            // Extra-data parsing is not supported here, so every call throws.
            throw new NotSupportedException();
        }

        internal override void CheckConfigPolicy()
        {
            // The limits come from the Sale scenario settings.
            var transactionScenario = TransactionScenario.Sale;

            if (Config.GetValue<bool>(transactionScenario, ConfigValueName.IsAmountRequired))
            {
                // Example: with MinAmount 1000 and Amount 500, a MinimumValueException carrying
                // InvalidAmount is thrown. When IsAmountRequired is false, neither bound is
                // checked, so an Amount of 0 passes.
                if (Amount < Config.GetValue<int>(transactionScenario, ConfigValueName.MinAmount))
                {
                    throw new MinimumValueException(PcPosActivity.ResourceSet.GetString("SmallAmountException"), BelrotorErrorCodes.InvalidAmount);
                }

                // 999999999999 is the largest 12-digit value, the same width as the Amount field
                // that DeSerialize reads.
                if (Amount > 999999999999)
                {
                    throw new MaximumValueException(PcPosActivity.ResourceSet.GetString("BigAmountException"),
                        BelrotorErrorCodes.InvalidAmount);
                }
            }

            if (Config.GetValue<bool>(transactionScenario, ConfigValueName.IsOrderIdRequired))
            {
                // This check is enforced only when the config requires an order id. An empty
                // string is rejected the same way as null.
                if (string.IsNullOrEmpty(OrderId))
                {
                    throw new PcPosBadInputException(BelrotorErrorCodes.InvalidOrderId);
                }
            }
        }
    }
}
