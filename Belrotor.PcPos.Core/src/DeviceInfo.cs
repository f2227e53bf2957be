/*
 * Asks a POS terminal for its device information and parses the reply into a PosDevice. Perform
 * runs the exchange over the shared Modem: an INM frame, then a REQ carrying the serial number,
 * then a received reply passed to Analyze, checking State after each step. DeSerialize turns the
 * reply text into PosDevice properties, and every failure in Perform ends as a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;

namespace Belrotor.PcPos.Core
{
    internal class DeviceInfo : PcPosActivity<PosDevice>
    {
        internal DeviceInfo(IModem modem, string dllVersion)
            : base(modem, dllVersion, false)
        {
            IsCanceled = false;
        }

        internal override PosDevice DeSerialize(byte[] buffer, string orderId)
        {
            try
            {
                var result = new PosDevice();
                var chars = new List<char>();
                chars.AddRange(Encoding.UTF8.GetChars(buffer));
                // The reply begins with a 4-character ACK field and a 3-character REQ field. Both
                // are read and discarded, so startIndex lands on the payload at offset 7. A buffer
                // under 7 characters makes GetRange throw, which is logged and rethrown.
                var startIndex = 0;
                //ACK
                new string(chars.GetRange(startIndex, 4).ToArray()).TrimEnd('\0');
                startIndex += 4;
                //REQ
                new string(chars.GetRange(startIndex, 3).ToArray()).TrimEnd('\0');
                startIndex += 3;
                // The payload is colon-separated, so "A:B:C" yields three values. Trailing NUL
                // padding is trimmed first so it does not end up in the last value.
                string[] values = new string(chars.GetRange(startIndex, chars.Count - startIndex).ToArray()).TrimEnd('\0').Split(':');
                var valueIndex = 0;
                // Values are assigned by position, in the order reflection returns the properties,
                // so the payload field order must match it. Extra values are ignored, and
                // properties left over once the values run out keep their defaults. Each value is
                // a string, so a non-string property makes SetValue throw.
                foreach (PropertyInfo propertyInfo in result.GetType().GetProperties())
                {
                    if (valueIndex >= values.Length)
                    {
                        break;
                    }
                    propertyInfo.SetValue(result, values[valueIndex++] ?? "127.0.0.1", null);
                }
                return result;
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                Belrotor.PcPos.Core.Common.Utility.LogPcPos(exception);
                throw;
            }
        }

        internal override PosDevice Perform(String serialNo, string orderId = "")
        {
            try
            {
                CheckConfigPolicy();
                try
                {
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Common.Utility.LogPcPos(ex);
                }
                // A failed Connect is only logged; the INM frame is still transmitted, and State
                // after Transmit decides whether to go on.
                var buffer = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor).Transmit(this, orderId, out int pcPosStatusCode);
                if (State == PacketType.ACK)
                {
                    var req = new NonTransactionMessage();
                    req.SetPacketType(PacketType.REQ);
                    req.SetVersion(FrameVersion.BelrotorV2);
                    req.SetSerialNo(serialNo);
                    req.SetFunctionCode(FunctionCodeV1.PosDeviceInfoReq);

                    buffer = req.Transmit(this, orderId, out pcPosStatusCode);
                    if (State == PacketType.ACK)
                    {
                        try
                        {
                            // Once the REQ is acknowledged, the device info arrives as a separate
                            // frame, and only a RES state makes the parsed result the return
                            // value.
                            buffer = Modem.Receive();
                            var result = Analyze(buffer, orderId, out pcPosStatusCode);
                            if (State == PacketType.RES)
                            {
                                return result;
                            }

                            return null;
                        }
                        finally
                        {
                            // This finally runs before either return above leaves the method, so
                            // the reply frame goes out first: ACK after RES or EOT, EOT on a modem
                            // timeout, otherwise NAK. Nothing is sent once the activity is
                            // cancelled.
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

                    return null;
                }

                return null;
            }
            catch (SocketException ex)
            {
                // Each exception type is logged and turned into a null result, the same result as
                // a refused exchange.
                Common.Utility.LogPcPos(ex);
                return null;
            }
            catch (IOException ex)
            {
                Common.Utility.LogPcPos(ex);
                return null;
            }
            catch (BaseExceptions ex)
            {
                Common.Utility.LogPcPos(ex);
                return null;
            }
            catch (Exception ex)
            {
                Common.Utility.LogPcPos(ex);
                return null;
            }
            finally
            {
                // Disconnect runs on every path, and its own failure is only logged so it cannot
                // replace the returned value.
                try
                {
                    Modem.Disconnect();

                }
                catch (Exception ex)
                {
                    Common.Utility.LogPcPos(ex);
                }
            }
        }

        internal override void CheckConfigPolicy()
        {
        }

        internal override PosDevice DeSerializeExtraData(byte[] buffer, string orderId, PosDevice result)
        {
            // This activity has no extra data, so this always throws.
            throw new NotSupportedException();
        }
    }
}
