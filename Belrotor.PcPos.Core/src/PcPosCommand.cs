/*
 * Drives a point-of-sale terminal from the PC. ConnectToPos opens a stream to the terminal over a
 * COM port or an IP endpoint through the shared P3500 object. Each Request method then runs three
 * awaited steps on that stream: an INM handshake, a REQ frame built from one of the packet fields,
 * and a Receive of the reply. Any non-success code stops the flow, reports a blank or partial
 * result to the caller's delegate and returns the code. On its non-exception returns each request
 * method closes and disposes the stream (RequestTransaction after a client cancel excepted), so
 * each request needs a fresh ConnectToPos, and exceptions are logged to a file and rethrown into
 * the Job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Holds the connection settings, the frame version and one packet object per request kind.
    /// Every request method reads and writes this shared state, so one instance serves one request
    /// at a time.
    /// </summary>
    public class PcPosCommand : IDisposable
    {
        /// <summary>
        /// A log4net logger named after the declaring type. Its only use here is an empty Debug
        /// entry when a connect fails.
        /// </summary>
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string ComPortName;
        /// <summary>
        /// Every method reads this field to decide whether P3500.SerialComm is closed after a
        /// request. It is read separately from the pConnectionType argument that each method passes
        /// to Connect, Send and Receive, so a caller keeps the two in step.
        /// </summary>
        public PcPosConnectionType ConnectionType;
        public string Ip;
        public int Port;
        /// <summary>
        /// Written only by the PosSerialNo setter. In this class only the Eot frame in
        /// DisconnectFromPos reads it; the request methods pass their frame version explicitly.
        /// </summary>
        public FrameVersion PcPosMessageVersion;

        public enum PosEvents
        {
            Transactions,
            LastTransaction
        }
        /// <summary>
        /// Full path of the exception log file, built once in the constructor and appended to by
        /// every catch block.
        /// </summary>
        private readonly string _logPath;
        /// <summary>
        /// Set by Dispose(bool) so that repeated Dispose calls return early.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Shared by every method: it builds frames, connects, sends and receives. It also holds
        /// PosSerialNo and owns SerialComm, the port that the request methods close after each
        /// request.
        /// </summary>
        internal PcPosMessage P3500 = new PcPosMessage();
        /// <summary>
        /// RequestTransaction serializes its sale request from this object and parses the reply
        /// with it. Its Amount is copied into the failure results, so the caller fills it before
        /// starting a sale.
        /// </summary>
        internal PcPosPacket SaleDetailes = new PcPosPacket();
        /// <summary>
        /// Source of the request frame and parser of the reply for RequestTransactionV1.
        /// </summary>
        internal TransactionLogReqPacket RequestTransactionLogDetailes = new TransactionLogReqPacket();
        /// <summary>
        /// Source of the request frame and parser of the reply for RequestCardInfo.
        /// </summary>
        internal CardInfoReqPacket RequestCardInfoDetailes = new CardInfoReqPacket();
        /// <summary>
        /// Source of the request frame and parser of the reply for RequestFoodBasket.
        /// </summary>
        internal FoodBasketReqPacket RequestFoodBasketDetailes = new FoodBasketReqPacket();
        /// <summary>
        /// Source of the request frame and parser of the reply for RequestPosDeviceInfo.
        /// </summary>
        internal PosDeviceInfoReq RequestPosDeviceInfoDetailes = new PosDeviceInfoReq();

        /// <summary>
        /// Prepares paths only. It sets the AppDomain "DataDirectory" value to the ApplicationData
        /// folder and makes sure the log folder exists; no terminal connection is made.
        /// </summary>
        public PcPosCommand()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory",
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // The log file path is <ApplicationData>\Belrotor\PcPos\Log\PcPosDllLog.Dat.
            _logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                       "\\Belrotor\\PcPos\\Log\\PcPosDllLog.Dat";
            // Appending "\..\" to the file path names its parent, the Log folder. CreateDirectory
            // also creates the missing Belrotor and PcPos levels, so File.AppendText in the catch
            // blocks finds the folder in place.
            if (!Directory.Exists(_logPath + "\\..\\"))
                Directory.CreateDirectory(_logPath + "\\..\\");
        }

        /// <summary>
        /// The serial number is kept on P3500 and passed into every frame that SendMessage and
        /// DisconnectFromPos build. Setting it also chooses PcPosMessageVersion.
        /// </summary>
        public string PosSerialNo
        {
            get { return P3500.PosSerialNo; }
            set
            {
                // Only string.Empty takes the else branch. For example, "" gives
                // FrameVersion.Belrotor with an empty serial. Any other value, null included, is
                // stored and switches the version to BelrotorEncryption.
                if (value != string.Empty)
                {
                    P3500.PosSerialNo = value;
                    PcPosMessageVersion = FrameVersion.BelrotorEncryption;
                }
                else
                {
                    PcPosMessageVersion = FrameVersion.Belrotor;
                    P3500.PosSerialNo = string.Empty;
                }
            }
        }

        /// <summary>
        /// Frames pMessage with the current PosSerialNo and the given frame version, then starts
        /// P3500.Send. It returns that Job unawaited, and every caller waits on it and reads Item1
        /// as the step's outcome.
        /// </summary>
        private Job<Tuple<FrameExchangeResponse, byte[]>> SendMessage(byte[] pMessage, PacketType type, Stream pPcPosStream,
                                JobCancellationTokenSource pCancel,
                                PcPosConnectionType pConnectionType, FrameVersion pFrameVersion)
        {
            byte[] pUnencryptedMessage = null;

            // A fixed three-entry timeout array is used for this send step. The caller's pTimeout
            // reaches only Receive and DisconnectFromPos.
            var lTimeout = new[] { 6000, 6000, 6000 };
            // Only INM and REQ are framed here, both by the same CreatePcPosFrame call, and every
            // caller in this class passes one of the two.
            if (type == PacketType.INM)
            {
                pUnencryptedMessage = P3500.CreatePcPosFrame(pMessage, type, PosSerialNo, pFrameVersion);
            }
            else
            if (type == PacketType.REQ)
                pUnencryptedMessage = P3500.CreatePcPosFrame(pMessage, type, PosSerialNo,
                    pFrameVersion);
            // This send passes true as Send's last argument; the Eot send in DisconnectFromPos
            // passes false.
            var lResp = P3500.Send(pPcPosStream, pUnencryptedMessage, lTimeout, pCancel, pConnectionType, true);
            return lResp;
        }

        /// <summary>
        /// Opens the link and returns the stream that the request methods and DisconnectFromPos
        /// take as pPcPosStream. The PosResult slot of the tuple is null on every return here.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, Stream, PosResult>> ConnectToPos(string pOrderId,
            string pComPortName, IPEndPoint pEndPoint,
            int[] pTimeout, JobCancellationTokenSource pCancel, PcPosConnectionType pConnectionType, PosEvents pEvent)
        {
            return Job.Run(() =>
            {
                try
                {
                    PosResult result = null;

                    var resp = P3500.Connect(pComPortName, pEndPoint, pTimeout, pCancel, pConnectionType);
                    // Blocks this Job's worker until Connect finishes, so the tuple below is read
                    // only after the outcome is known.
                    resp.Wait();
                    // On failure, whatever was partly opened is released before returning: the
                    // serial port when the ConnectionType field says Serial, and any stream
                    // Connect produced. The caller then gets the code with a null stream.
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        Log.Debug(string.Empty);
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        resp.Result?.Item2?.Close();
                        resp.Result?.Item2?.Dispose();
                        return new Tuple<FrameExchangeResponse, Stream, PosResult>(resp.Result.Item1, null, result);
                    }

                    // On success the open stream passes to the caller, which holds it until a
                    // request method closes it.
                    return new Tuple<FrameExchangeResponse, Stream, PosResult>(resp.Result.Item1, resp.Result.Item2,
                        null);
                }
                catch (Exception ex)
                {
                    // Every catch block in this class does the same thing. It prints the exception
                    // to the console and appends the message and stack trace, joined by "\r", to
                    // the log file, opening and closing the file for each exception. The bare
                    // throw keeps the original stack and faults the Job. The stream is not closed
                    // on this path.
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "ConnectToPos");
        }


        /// <summary>
        /// Sends an Eot frame to end the session at the terminal and returns the send's code. The
        /// stream is not closed here; it stays with the caller.
        /// </summary>
        public Job<FrameExchangeResponse> DisconnectFromPos(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType)
        {
            return Job.Run(() =>
            {
                try
                {
                    // The frame version comes from the PcPosMessageVersion field, so the Eot
                    // follows the last PosSerialNo set: Belrotor for an empty serial,
                    // BelrotorEncryption otherwise. The frame is built even when the stream is
                    // null.
                    byte[] pUnencryptedMessage = P3500.CreatePcPosFrame(new byte[0], PacketType.EOT,PosSerialNo,PcPosMessageVersion);
                    // With no stream there is nothing to end, and this is reported as Success
                    // without any send.
                    if (pPcPosStream == null)
                    {
                        return FrameExchangeResponse.Success;
                    }

                    // A fresh token source is used, so a cancel already signalled on the request's
                    // token does not stop the Eot. Only the code is returned; any reply bytes are
                    // dropped.
                    var resp = P3500.Send(pPcPosStream, pUnencryptedMessage, pTimeout, new JobCancellationTokenSource(),
                        pConnectionType, false);
                    resp.Wait();
                    return resp.Result.Item1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "DisconnectFromPos");
        }

        /// <summary>
        /// Runs a sale. On a handshake or send failure the delegate receives a filled PosResult
        /// while the returned tuple carries null. After a receive failure or a success, both the
        /// delegate and the tuple carry the same object.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosResult>> RequestTransaction(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, EventHandler<PosResult> pDelegate)
        {
            return Job.Run(() =>
            {
                try
                {
                    PosResult result;
                    byte[] cprotocolMessage = new byte[0];
                    // The handshake carries an empty payload and always uses the plain Belrotor
                    // frame, whatever PcPosMessageVersion holds.
                    var setup = SendMessage(cprotocolMessage, PacketType.INM, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    setup.Wait();
                    // The enum's integer value is stored both as PcPosStatusCode and, as a string,
                    // as ResponseCode. The date and time are taken from the PC at the moment of
                    // failure, and Amount echoes the requested sale.
                    if (setup.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = string.Empty,
                            CardNo = string.Empty,
                            MerchantId = string.Empty,
                            PcPosStatusCode = (int)setup.Result.Item1,
                            ResponseCode = ((int)setup.Result.Item1).ToString(),
                            OptionalField = string.Empty,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime(),
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);
                        // Only this branch cancels the setup Job, discards the serial input and
                        // output buffers, flushes the base stream and disposes the port. Every
                        // other branch calls Close.
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            setup.Cancel();
                            P3500.SerialComm.DiscardInBuffer();
                            P3500.SerialComm.DiscardOutBuffer();
                            P3500.SerialComm.BaseStream.Flush();
                            P3500.SerialComm.Dispose();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(setup.Result.Item1, null);
                    }
                    // The request is serialized from SaleDetailes now, after the handshake, so the
                    // values it holds at this point are the ones sent.
                    cprotocolMessage = SaleDetailes.SerializeRequestData();
                    // The sale request is also sent with the plain Belrotor frame. The other
                    // request methods send theirs as BelrotorV2.
                    var resp = SendMessage(cprotocolMessage, PacketType.REQ, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    resp.Wait();
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        // This result leaves ResponseCode and OptionalField unset, unlike the
                        // other two failure results in this method.
                        result = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = string.Empty,
                            CardNo = string.Empty,
                            MerchantId = string.Empty,
                            PcPosStatusCode = (int)resp.Result.Item1,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime(),
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(resp.Result.Item1, null);
                    }

                    // Waits for the terminal's reply using the caller's timeouts and cancel token.
                    // The handshake and send above used the fixed timeouts instead.
                    var rec = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    rec.Wait();
                    if (rec.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = string.Empty,
                            CardNo = string.Empty,
                            MerchantId = string.Empty,
                            PcPosStatusCode = (int)rec.Result.Item1,
                            ResponseCode = ((int)rec.Result.Item1).ToString(),
                            OptionalField = string.Empty,
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime(),
                            OrderId = pOrderId
                        };
                        // The Eot after a client cancel is sent only when a delegate was supplied;
                        // with a null delegate no Eot goes out.
                        if (pDelegate != null)
                        {
                            pDelegate(this, result);
                            if (rec.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            {
                                var disconnectFromPos = DisconnectFromPos(pOrderId, pPcPosStream, pTimeout,
                                    new JobCancellationTokenSource(), pConnectionType);
                                disconnectFromPos.Wait();
                            }
                        }


                        // After a client cancel the stream is left open, and the caller must close
                        // it. For every other receive failure the stream is released here, and the
                        // filled result is returned rather than null.
                        if (rec.Result.Item1 != FrameExchangeResponse.CanceledByClient)
                        {
                            if (ConnectionType == PcPosConnectionType.Serial)
                            {
                                P3500.SerialComm.Close();
                            }
                            pPcPosStream.Close();
                            pPcPosStream.Dispose();
                        }
                        return new Tuple<FrameExchangeResponse, PosResult>(rec.Result.Item1, result);
                    }

                    // The reply bytes are parsed by SaleDetailes. The status code (the integer
                    // value of Success) and the caller's order id then overwrite whatever the
                    // parser set.
                    result = SaleDetailes.DeSerializeResponseData(rec.Result.Item2);
                    result.PcPosStatusCode = (int)rec.Result.Item1;
                    result.OrderId = pOrderId;
                    pDelegate?.Invoke(this, result);

                    // The stream is closed even after a successful sale, so the next request needs
                    // a new ConnectToPos.
                    if (ConnectionType == PcPosConnectionType.Serial)
                    {
                        P3500.SerialComm.Close();
                    }
                    pPcPosStream.Close();
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosResult>(rec.Result.Item1, result);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "RequestTransaction");
        }

        /// <summary>
        /// Same three steps as the sale flow. Here the request is sent as BelrotorV2 and on failure
        /// the result carries an empty CardInfo. On a client cancel this method still closes the
        /// stream after the Eot frame.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosCardInfoResult>> RequestCardInfo(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, EventHandler<PosCardInfoResult> pDelegate)
        {
            return Job.Run(() =>
            {
                try
                {
                    PosCardInfoResult result;
                    byte[] cprotocolMessage = new byte[0];
                    // The handshake uses the plain Belrotor frame even though the request that
                    // follows uses BelrotorV2.
                    var setup = SendMessage(cprotocolMessage, PacketType.INM, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    setup.Wait();
                    // A handshake failure reports only an empty CardInfo and the order id to the
                    // delegate. The code is not stored in the result, and the tuple returns null.
                    if (setup.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosCardInfoResult
                        {
                            CardInfo = string.Empty,
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(setup.Result.Item1, null);
                    }
                    // The card-info request is serialized from RequestCardInfoDetailes after the
                    // handshake succeeds.
                    cprotocolMessage = RequestCardInfoDetailes.SerializeRequestData();
                    var resp = SendMessage(cprotocolMessage, PacketType.REQ, pPcPosStream, pCancel, pConnectionType, FrameVersion.BelrotorV2);
                    resp.Wait();
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosCardInfoResult
                        {
                            CardInfo = string.Empty,
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(resp.Result.Item1, null);
                    }
                    var rec = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    rec.Wait();
                    // Unlike the two earlier failures, this result is also returned in the tuple.
                    // The Eot after a client cancel is sent only when a delegate is present.
                    if (rec.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosCardInfoResult
                        {
                            CardInfo = string.Empty,
                            OrderId = pOrderId
                        };
                        if (pDelegate != null)
                        {
                            pDelegate(this, result);
                            if (rec.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            {
                                var disconnectFromPos = DisconnectFromPos(pOrderId, pPcPosStream, pTimeout,
                                    new JobCancellationTokenSource(), pConnectionType);
                                disconnectFromPos.Wait();
                            }
                        }
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosCardInfoResult>(rec.Result.Item1, result);
                    }
                    // On success the parsed result is stamped with the status code and the
                    // caller's order id before the delegate sees it.
                    result = RequestCardInfoDetailes.DeserializeResponseData(rec.Result.Item2);
                    result.PcPosStatusCode = (int)rec.Result.Item1;
                    result.OrderId = pOrderId;
                    pDelegate?.Invoke(this, result);

                    if (ConnectionType == PcPosConnectionType.Serial)
                    {
                        P3500.SerialComm.Close();
                    }
                    pPcPosStream.Close();
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosCardInfoResult>(rec.Result.Item1, result);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "RequestCardInfo");
        }

        /// <summary>
        /// Runs a food basket request through the same three steps. Every failure result carries
        /// only the order id, and PcPosStatusCode is not set on it, so the code is available only
        /// as the tuple's first item.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosResult>> RequestFoodBasket(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, EventHandler<PosResult> pDelegate)
        {
            return Job.Run(() =>
            {
                try
                {
                    PosResult result;
                    byte[] cprotocolMessage = new byte[0];
                    var setup = SendMessage(cprotocolMessage, PacketType.INM, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    setup.Wait();
                    if (setup.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosResult
                        {
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(setup.Result.Item1, null);
                    }
                    // Serialized from RequestFoodBasketDetailes only after the handshake succeeds.
                    cprotocolMessage = RequestFoodBasketDetailes.SerializeRequestData();
                    // The basket request is framed as BelrotorV2.
                    var resp = SendMessage(cprotocolMessage, PacketType.REQ, pPcPosStream, pCancel, pConnectionType, FrameVersion.BelrotorV2);
                    resp.Wait();
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosResult
                        {
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(resp.Result.Item1, null);
                    }

                    var rec = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    rec.Wait();
                    if (rec.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosResult
                        {
                            OrderId = pOrderId
                        };
                        // The delegate receives the order-id-only result, and on a client cancel
                        // an Eot is sent before the stream is closed. The Eot is skipped when no
                        // delegate is given.
                        if (pDelegate != null)
                        {
                            pDelegate(this, result);
                            if (rec.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            {
                                var disconnectFromPos = DisconnectFromPos(pOrderId, pPcPosStream, pTimeout,
                                    new JobCancellationTokenSource(), pConnectionType);
                                disconnectFromPos.Wait();
                            }
                        }
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosResult>(rec.Result.Item1, result);
                    }

                    // A successful reply is parsed by RequestFoodBasketDetailes and stamped with
                    // the status code and order id.
                    result = RequestFoodBasketDetailes.DeserializeResponseData(rec.Result.Item2);
                    result.PcPosStatusCode = (int)rec.Result.Item1;
                    result.OrderId = pOrderId;
                    pDelegate?.Invoke(this, result);

                    if (ConnectionType == PcPosConnectionType.Serial)
                    {
                        P3500.SerialComm.Close();
                    }
                    pPcPosStream.Close();
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosResult>(rec.Result.Item1, result);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "RequestFoodBasket");
        }

        /// <summary>
        /// Fetches the terminal's transaction log. The delegate receives a PosLogsResult that wraps
        /// the list with the status code and order id, while the tuple returns the bare list.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, List<PosLogResult>>> RequestTransactionV1(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, EventHandler<PosLogsResult> pDelegate)
        {
            return Job.Run(() =>
            {
                try
                {
                    List<PosLogResult> result;
                    byte[] cProtocolMessage = new byte[0];
                    var setup = SendMessage(cProtocolMessage, PacketType.INM, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    setup.Wait();
                    if (setup.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        // A handshake failure reports an empty list with the code to the delegate,
                        // but the tuple returns null in place of the list.
                        result = new List<PosLogResult>();
                        PosLogsResult logsResult = new PosLogsResult(result)
                        {
                            PcPosStatusCode = (int)setup.Result.Item1,
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, logsResult);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(setup.Result.Item1, null);
                    }
                    // Serialized from RequestTransactionLogDetailes and sent as BelrotorV2.
                    cProtocolMessage = RequestTransactionLogDetailes.SerializeRequestData();
                    var resp = SendMessage(cProtocolMessage, PacketType.REQ, pPcPosStream, pCancel, pConnectionType, FrameVersion.BelrotorV2);
                    resp.Wait();
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new List<PosLogResult>();
                        PosLogsResult logsResult = new PosLogsResult(result)
                        {
                            PcPosStatusCode = (int)resp.Result.Item1,
                            OrderId = pOrderId
                        };
                        pDelegate?.Invoke(this, logsResult);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(resp.Result.Item1, null);
                    }

                    var rec = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    rec.Wait();
                    if (rec.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        // A receive failure returns the empty list itself in the tuple, not null,
                        // so a caller tells the cases apart by the code rather than by a null
                        // list.
                        result = new List<PosLogResult>();
                        PosLogsResult logsResult = new PosLogsResult(result)
                        {
                            PcPosStatusCode = (int)rec.Result.Item1,
                            OrderId = pOrderId
                        };
                        if (pDelegate != null)
                        {
                            pDelegate(this, logsResult);
                            if (rec.Result.Item1 == FrameExchangeResponse.CanceledByClient)
                            {
                                var disconnectFromPos = DisconnectFromPos(pOrderId, pPcPosStream, pTimeout,
                                    new JobCancellationTokenSource(), pConnectionType);
                                disconnectFromPos.Wait();
                            }
                        }

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, List<PosLogResult>>(rec.Result.Item1, result);
                    }

                    // The parsed list is both wrapped for the delegate and returned, so the two
                    // share the same list instance.
                    result = RequestTransactionLogDetailes.DeserializeResponseData(rec.Result.Item2);
                    var posResult = new PosLogsResult(result)
                    {
                        PcPosStatusCode = (int)rec.Result.Item1,
                        OrderId = pOrderId
                    };
                    pDelegate?.Invoke(this, posResult);

                    if (ConnectionType == PcPosConnectionType.Serial)
                    {
                        P3500.SerialComm.Close();
                    }
                    pPcPosStream.Close();
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, List<PosLogResult>>(rec.Result.Item1, result);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "RequestTransactionV1");
        }

        /// <summary>
        /// Reads the terminal's device information. Every failure reports a PosDevice whose string
        /// fields are all empty, and the handshake and send failures return null in the tuple.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, PosDevice>> RequestPosDeviceInfo(
            string pOrderId, Stream pPcPosStream, int[] pTimeout, JobCancellationTokenSource pCancel,
            PcPosConnectionType pConnectionType, EventHandler<PosDevice> pDelegate)
        {
            return Job.Run(() =>
            {
                try
                {
                    PosDevice result;
                    byte[] cprotocolMessage = new byte[0];
                    var setup = SendMessage(cprotocolMessage, PacketType.INM, pPcPosStream, pCancel, pConnectionType, FrameVersion.Belrotor);
                    setup.Wait();
                    if (setup.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosDevice
                        {
                            Header = string.Empty,
                            IpAddress = string.Empty,
                            MerchantId = string.Empty,
                            MerchantName = string.Empty,
                            Port = string.Empty,
                            TerminalId = string.Empty
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosDevice>(setup.Result.Item1, null);
                    }
                    // Serialized from RequestPosDeviceInfoDetailes after the handshake and sent as
                    // BelrotorV2.
                    cprotocolMessage = RequestPosDeviceInfoDetailes.SerializeRequestData();
                    var resp = SendMessage(cprotocolMessage, PacketType.REQ, pPcPosStream, pCancel, pConnectionType, FrameVersion.BelrotorV2);
                    resp.Wait();
                    if (resp.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosDevice
                        {
                            Header = string.Empty,
                            IpAddress = string.Empty,
                            MerchantId = string.Empty,
                            MerchantName = string.Empty,
                            Port = string.Empty,
                            TerminalId = string.Empty
                        };
                        pDelegate?.Invoke(this, result);

                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosDevice>(resp.Result.Item1, null);
                    }

                    var rec = P3500.Receive(pPcPosStream, pTimeout, pCancel, pConnectionType);
                    rec.Wait();
                    // Here too the Eot after a client cancel depends on a delegate being present,
                    // and the stream is closed afterwards.
                    if (rec.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        result = new PosDevice
                        {
                            Header = string.Empty,
                            IpAddress = string.Empty,
                            MerchantId = string.Empty,
                            MerchantName = string.Empty,
                            Port = string.Empty,
                            TerminalId = string.Empty
                        };
                        if (pDelegate != null)
                        {
                            pDelegate(this, result);
                            if (rec.Result.Item1 == FrameExchangeResponse.CanceledByClient)//Transaction canceled by client
                            {
                                var disconnectFromPos = DisconnectFromPos(pOrderId, pPcPosStream, pTimeout,
                                    new JobCancellationTokenSource(), pConnectionType);
                                disconnectFromPos.Wait();
                            }
                        }
                        if (ConnectionType == PcPosConnectionType.Serial)
                        {
                            P3500.SerialComm.Close();
                        }
                        pPcPosStream.Close();
                        pPcPosStream.Dispose();
                        return new Tuple<FrameExchangeResponse, PosDevice>(rec.Result.Item1, result);
                    }

                    // The parsed PosDevice is delivered as produced; unlike the other request
                    // methods, no status code or order id is stamped on it here.
                    result = RequestPosDeviceInfoDetailes.DeserializeResponseData(rec.Result.Item2);

                    pDelegate?.Invoke(this, result);

                    if (ConnectionType == PcPosConnectionType.Serial)
                    {
                        P3500.SerialComm.Close();
                    }
                    pPcPosStream.Close();
                    pPcPosStream.Dispose();
                    return new Tuple<FrameExchangeResponse, PosDevice>(rec.Result.Item1, result);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(_logPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + "\r" + ex.StackTrace, sw);
                    }
                    throw;
                }
            }, "RequestPosDeviceInfo");
        }

        /// <summary>
        /// Runs the disposing path once and tells the garbage collector that no finalizer call is
        /// needed for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A repeated call returns at the _disposed check. Streams and the serial port are closed
        /// by the request methods, not here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }


            // Set last, so a second Dispose call becomes a no-op.
            _disposed = true;
        }
    }
}
