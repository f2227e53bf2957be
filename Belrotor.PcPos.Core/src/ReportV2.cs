/*
 * Requests a transaction log from the terminal and parses the returned records into a
 * PosReportResult. A caller sets the record count and transaction type through SetReportParam and
 * then calls Perform. Perform follows the same handshake as the payment activities: an INM frame,
 * a V2 REQ frame carrying the report parameters, a separate wait for the response, and a closing
 * ACK, EOT or NAK. Analyze passes the response data to DeSerialize, which walks variable-length
 * records until its loop condition ends or a field read fails. Perform turns failures into an
 * empty report list with a status code instead of throwing.
 */
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Core.Models;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Types of operation included in transaction report v2 
    /// </summary>    
    internal class ReportV2 : PcPosActivity<PosReportResult>
    {
        #region constructor        
        /// <summary>
        /// Defaults to count 0 and type All, so Perform sends those values if SetReportParam is
        /// never called.
        /// </summary>
        internal ReportV2(IModem modem, string dllVersion) : base(modem, dllVersion)
        {
            IsCanceled = false;
            ReportParam = new ReportParam(0, ReportTransactionType.All);
        }
        #endregion
        private ReportParam ReportParam { get; set; }

        private string OrderId { get; set; }

        internal ReportV2 SetOrderId(string orderId)
        {
            OrderId = orderId;
            return this;

        }

        /// <summary>
        /// Overwrites fields of the current ReportParam in place, so an object passed earlier to
        /// the other overload is changed as well.
        /// </summary>
        internal ReportV2 SetReportParam(int logCount, ReportTransactionType logTransactionType)
        {
            ReportParam.Count = logCount;
            ReportParam.ReportTransactionType = logTransactionType;
            return this;
        }

        /// <summary>
        /// Keeps the caller's object itself as the parameters that Perform sends.
        /// </summary>
        internal ReportV2 SetReportParam(ReportParam reportParam)
        {
            ReportParam = reportParam;
            return this;
        }

        /// <summary>
        /// Reads ASCII data: a 4-character command, a 3-character count, then records. Each record
        /// has a type, then amount 12, transaction number 6, date 8, time 6, card number 12, RRN
        /// 12, response code 2, and a 2-digit order-id length followed by that many characters: 60
        /// fixed characters after the type. A plain record with a 2-character type and order-id
        /// length 05 thus takes 2 + 60 + 5 = 67 characters.
        /// </summary>
        internal override PosReportResult DeSerialize(byte[] buffer, string orderId)
        {
            try
            {
                var reports = new List<PosReport>();

                var pcPosResultBuffer = new List<char>();
                int index = 0;
                pcPosResultBuffer.AddRange(Encoding.ASCII.GetChars(buffer));
                var responseCmd = new string(pcPosResultBuffer.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index = index + 4;
                var responseCount = new string(pcPosResultBuffer.GetRange(index, 3).ToArray()).TrimEnd((char)0);
                index = index + 3;

                try
                {
                    // The loop runs while the running character offset is below the number parsed
                    // from the count field.
                    while (index < Int32.Parse(responseCount))
                    {
                        var posReport = new PosReport();

                        // A record starting with v2 stores its first three characters as the type
                        // and advances the offset by five; otherwise two characters are used for
                        // both.
                        if (new string(pcPosResultBuffer.GetRange(index, 2).ToArray()).TrimEnd((char)0) == "v2")
                        {
                            posReport.TransactionType = new string(pcPosResultBuffer.GetRange(index, 3).ToArray()).TrimEnd((char)0);
                            index += 5;
                        }
                        else
                        {
                            posReport.TransactionType = new string(pcPosResultBuffer.GetRange(index, 2).ToArray()).TrimEnd((char)0);
                            index += 2;
                        }

                        posReport.Amount = new string(pcPosResultBuffer.GetRange(index, 12).ToArray()).TrimEnd((char)0);
                        index = index + 12;
                        posReport.TransactionNo = new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0);
                        index = index + 6;
                        posReport.TransactionDate = new string(pcPosResultBuffer.GetRange(index, 8).ToArray()).TrimEnd((char)0);
                        index = index + 8;
                        posReport.TransactionTime = new string(pcPosResultBuffer.GetRange(index, 6).ToArray()).TrimEnd((char)0);
                        index = index + 6;
                        posReport.CardNo = new string(pcPosResultBuffer.GetRange(index, 12).ToArray()).TrimEnd((char)0);
                        index = index + 12;
                        posReport.Rrn = new string(pcPosResultBuffer.GetRange(index, 12).ToArray()).TrimEnd((char)0);
                        index = index + 12;
                        posReport.ResponseCode = new string(pcPosResultBuffer.GetRange(index, 2).ToArray()).TrimEnd((char)0);
                        index = index + 2;
                        // int.Parse throws on a non-numeric length, which ends parsing through the
                        // catch below.
                        var orderIdLen = int.Parse(new string(pcPosResultBuffer.GetRange(index, 2).ToArray()).TrimEnd((char)0));
                        index = index + 2;
                        if (orderIdLen > 0)
                        {
                            posReport.OrderId = new string(pcPosResultBuffer.GetRange(index, orderIdLen).ToArray()).TrimEnd((char)0);
                            index = index + orderIdLen;
                        }
                        // A successful code of 0 or 00 whose RRN is just 0 is turned into -1.
                        if (posReport.ResponseCode == "0" || posReport.ResponseCode == "00")
                        {
                            if (posReport.Rrn == "0")
                            {
                                posReport.ResponseCode = "-1";
                            }
                        }
                        reports.Add(posReport);
                    }
                }
                catch (Exception ex)
                {
                    // Any read past the end or parse error stops the loop but keeps the records
                    // already added, so a partial list is returned rather than an error.
                    Logger.Error(ex);
                }
                return new PosReportResult(reports) { OrderId = orderId };
            }
            catch (Exception ex)
            {
                // Failures while reading the 7-character header are logged and rethrown to
                // Analyze.
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the same exchange as the payment activities, but CheckConfigPolicy performs no
        /// checks here. The request carries function code TransactionReportReqV2 and the report
        /// parameters instead of an amount.
        /// </summary>
        internal override PosReportResult Perform(string serialNo, string orderId)
        {
            try
            {
                //Config check
                CheckConfigPolicy();

                try
                {
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    // A connect failure returns FailOnConnect with an empty list and no response
                    // code.
                    return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = (int)PcPosResultCodes.FailOnConnect };
                }

                int pcPosStatusCode;
                var buf = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor).Transmit(this, orderId, out pcPosStatusCode);
                if (State == PacketType.ACK)
                {
                    var sendPacket = new NonTransactionMessage();
                    sendPacket.SetPacketType(PacketType.REQ);
                    sendPacket.SetVersion(FrameVersion.BelrotorV2);
                    sendPacket.SetDllVersion(DllVersion);
                    sendPacket.SetSerialNo(serialNo);
                    sendPacket.SetFunctionCode(FunctionCodeV1.TransactionReportReqV2);
                    sendPacket.SetReportData(ReportParam);

                    buf = sendPacket.Transmit(this, orderId, out pcPosStatusCode);
                    if (State == PacketType.ACK)
                    {
                        try
                        {
                            // Waits for the report reply after the terminal ACKs the request; only
                            // a RES frame's parsed records are returned.
                            buf = Modem.Receive();
                            var posResult = Analyze(buf, orderId, out pcPosStatusCode);
                            if (State == PacketType.RES)
                            {
                                posResult.PcPosStatusCode = pcPosStatusCode;
                                return posResult;
                            }
                            else
                                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };
                        }
                        finally
                        {
                            // Runs before the result is returned: unless canceled, it sends ACK
                            // after RES or EOT, EOT on a modem timeout, otherwise NAK.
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
                    return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };

                }
                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = pcPosStatusCode };


            }
            catch (SocketException sockEx)
            {
                // Socket and IO failures both report status 0; library and other exceptions report
                // 5, each with an empty list.
                Utility.LogPcPos(sockEx);
                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = 0 };
            }            
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = 0 };
            }
            catch (BaseExceptions ex)
            {
                Utility.LogPcPos(ex);
                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = 5 };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosReportResult(new List<PosReport>()) { OrderId = orderId, PcPosStatusCode = 5 };
            }
            finally
            {
                try
                {
                    // Disconnect errors are logged and never replace the result.
                    Modem.Disconnect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                }
            }
        }

        internal override void CheckConfigPolicy()
        {
        }

        /// <summary>
        /// Reached only if an EOT follows the response frame; the exception propagates, and Perform
        /// reports status 5.
        /// </summary>
        internal override PosReportResult DeSerializeExtraData(byte[] buffer, string orderId, PosReportResult result)
        {
            throw new NotSupportedException();
        }
    }
}
