/*
 * Shared base for terminal activities that return a T. It sends outgoing messages through the
 * modem with retries, validates and classifies incoming frames, and hands the data of response
 * frames to the subclass's DeSerialize. Transmit and Analyze both write the inherited State field,
 * which callers inspect after each call to choose their next step. Subclasses implement Perform,
 * DeSerialize and DeSerializeExtraData, while Advice and Reverse send single control frames and
 * close the link.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Jobs;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Core.Models;
using Belrotor.PcPos.Core.Models.Configurations;

namespace Belrotor.PcPos.Core
{
    internal abstract class PcPosActivity<T> : PcPosActivity
    {
        internal abstract T DeSerialize(byte[] buffer, string orderId);

        internal abstract T DeSerializeExtraData(byte[] buffer, string orderId, T result);

        internal abstract T Perform(string serialNo, string orderId);

        /// <summary>
        /// Stores the modem, the DLL version and the extra-data flag for use by subclasses.
        /// </summary>
        internal PcPosActivity(IModem modem, string dllVersion, bool serializeExtraData = false)
        {
            this.Modem = modem;
            DllVersion = dllVersion;
            SerializeExtraData = serializeExtraData;
        }

        public string DllVersion { get; private set; }

        /// <summary>
        /// Updates the version but returns default(T), not the activity, so it cannot start a
        /// chain.
        /// </summary>
        internal T SetDllVersion(string version)
        {
            this.DllVersion = version;
            return default(T);
        }

        /// <summary>
        /// Validates one received frame and records its type in State. The buffer is first cut at
        /// the first STX byte, and the length field after the header gives packetLen, which counts
        /// version, packet type, data, ETX footer and LRC. The ETX and LRC positions are computed
        /// from packetLen, and the LRC must match Utility.GetLRC over the length, version, type and
        /// data bytes. Failing any check gives State Unknown and BadPacket, with an empty T
        /// returned.
        /// </summary>
        internal virtual T Analyze(byte[] buffer, string orderId, out int pcPosStatusCode)
        {
            // T must have a public parameterless constructor; this empty instance is what every
            // non-response path returns.
            var posResult = (T) Activator.CreateInstance(typeof(T));

            try
            {
                var byteArray = new List<byte>();
                var skippedPreamble = buffer.SkipWhile(value => value != ByteSign.STX);
                byteArray.AddRange(skippedPreamble);
                if (byteArray.Count == 0)
                {
                    State = PacketType.Unknown;
                    // No STX at all means nothing usable arrived: status 0, except 2 when the
                    // activity was canceled and the modem shows no timeout.
                    pcPosStatusCode =IsCanceled ? Modem.HasTimeoutError ? 0 : 2 : 0;
                    return posResult;
                }
                int packetLen;
                if (int.TryParse(Encoding.ASCII.GetString(byteArray.GetRange(FramePduLen.Header, FramePduLen.Length).ToArray()), out packetLen))
                {
                    var etx = byteArray.GetRange(FramePduLen.Header + FramePduLen.Length + packetLen - FramePduLen.Footer - FramePduLen.Lrc, FramePduLen.Footer).ToArray();
                    if (!etx.GetValue(0).Equals(ByteSign.ETX))
                    {
                        State = PacketType.Unknown;
                        pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                        return posResult;
                    }
                    var lrc = byteArray.GetRange(FramePduLen.Header + FramePduLen.Length + packetLen - FramePduLen.Footer, FramePduLen.Lrc).ToArray();
                    if (!lrc.GetValue(0).Equals(Core.Common.Utility.GetLRC(byteArray.GetRange(FramePduLen.Header, packetLen + FramePduLen.Length - FramePduLen.Lrc - FramePduLen.Footer).ToArray())))
                    {
                        State = PacketType.Unknown;
                        pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                        return posResult;
                    }
                    var pktType = byteArray.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version, FramePduLen.PacketType);
                    var ptrStartIdx = FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType;
                    // The data length is packetLen minus the version, type, footer and LRC bytes;
                    // the data starts right after the packet-type byte.
                    var length = packetLen - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType;
                    var cData = byteArray.GetRange(ptrStartIdx, length).ToArray();
                    var indexOfEtx = byteArray.IndexOf(ByteSign.ETX);
                    var packetType = (byte)pktType.ToArray().GetValue(0);
                    switch (packetType)
                    {
                        case ByteSign.ACK ://0x06:
                        case ByteSign.ENQ://0x05:
                        case ByteSign.NAK://0x15:
                        case (byte)PacketType.REQ:
                        case (byte)PacketType.RES:
                        case ByteSign.REQ://0x02:
                        case ByteSign.LRC://0x03:
                        case ByteSign.UNK://0xf1:
                            // Every listed type is stored in State, but only RES and ENQ are
                            // parsed and yield ResultIsReady. The others, including ACK and NAK,
                            // report BadPacket as status while State still holds their type, which
                            // is what Transmit and Perform check.
                            State = (PacketType)packetType;
                            if (State == PacketType.RES || State == PacketType.ENQ)
                            {
                                posResult = this.DeSerialize(cData, orderId);
                                // Bytes after this frame's ETX and LRC, up to a following EOT
                                // byte, are passed to DeSerializeExtraData as extra data.
                                if (indexOfEtx > 0)
                                {
                                    int indexOfEot = byteArray.IndexOf(ByteSign.EOT, indexOfEtx + FramePduLen.Lrc + FramePduLen.Footer);
                                    if (indexOfEot > 0)
                                    {
                                        var serializedData = byteArray.GetRange(indexOfEtx + FramePduLen.Lrc + FramePduLen.Footer, indexOfEot - indexOfEtx - FramePduLen.Lrc - FramePduLen.Footer).ToArray();
                                        posResult = DeSerializeExtraData(serializedData, orderId, posResult);
                                    }
                                }

                                pcPosStatusCode = (int)PcPosResultCodes.ResultIsReady;
                                break;
                            }
                            pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                            break;
                        // An EOT byte as the packet type sets State to EOT and status to
                        // EotIsReady.
                        case ByteSign.EOT://0x04:
                            State = PacketType.EOT;
                            if (State == PacketType.EOT)
                            {
                                pcPosStatusCode = (int)PcPosResultCodes.EotIsReady;
                                break;
                            }
                            pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                            break;
                        default:
                            State = PacketType.Unknown;
                            pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                            break;
                    }
                }
                else
                {
                    State = PacketType.Unknown;
                    pcPosStatusCode = (int)PcPosResultCodes.BadPacket;
                }
                return posResult;
            }
            catch (Exception ex)
            {
                // Errors such as GetRange running past a short buffer are logged and rethrown to
                // the caller.
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends msg and waits via Receive(2000), repeating the send up to four times in all. The
        /// loop stops as soon as Analyze sets State to ACK or NAK, so a NAK is not resent; any
        /// other outcome, such as Unknown after an empty or bad reply, triggers another send. The
        /// last buffer and status are returned, and State tells the caller which case ended the
        /// loop.
        /// </summary>
        internal byte[] Transmit(PcPosBaseMessage msg, string orderId, out int pcPosStatusCode)
        {
            var resends = 0;
            byte[] buf;
            do
            {
                Modem.Send(msg);
                buf = Modem.Receive(2000);
                Analyze(buf, orderId, out pcPosStatusCode);
                resends++;
                if (State == PacketType.ACK && State != PacketType.NAK)
                    break;
                if (State != PacketType.ACK && State == PacketType.NAK)
                    break;
            } while (resends < 4);
            return buf;
        }

        /// <summary>
        /// Sends one ETX-built frame through Transmit with an empty order id, ignores the resulting
        /// status, then disconnects, only logging a disconnect error.
        /// </summary>
        internal void Advice()
        {
            Logger.Info("Trying to send advice.");
            int pcPosStatusCode;
            PcPosBaseMessage.BuildETX(Modem, FrameVersion.Belrotor).Transmit(this, "", out pcPosStatusCode);
            Logger.Info("Advice packet sent.");
            try
            {
                Modem.Disconnect();
            }
            catch (Exception exx)
            {
                Utility.LogPcPos(exx);
            }
        }

        /// <summary>
        /// Same pattern as Advice but with a CAN-built frame.
        /// </summary>
        internal void Reverse()
        {
            Logger.Info("Trying to send reverse.");
            int pcPosStatusCode;
            PcPosBaseMessage.BuildCAN(Modem, FrameVersion.Belrotor).Transmit(this, "", out pcPosStatusCode);
            Logger.Info("Reverse packet sent.");
            try
            {
                Modem.Disconnect();
            }
            catch (Exception exx)
            {
                Utility.LogPcPos(exx);
            }
        }
    }
}
