/*
 * Builds, checks and exchanges framed messages with a PC POS device over TCP or a serial port.
 * CreatePcPosFrame wraps a payload in STX, an ASCII length field, an ASCII version field, a type
 * byte, ETX and an XOR LRC, and can encrypt the payload first. CheckPcPosFrame takes received
 * bytes apart again and returns an error code, the packet type and the payload. Connect opens a
 * TCP client or a cached serial port and returns its stream; Send and Receive then use that
 * stream. Send writes a frame and waits for ACK, and Receive reads a RES frame and answers it with
 * ACK or NAK. Each makes one attempt per entry of its Timeout array, running each step in a Job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.IO.Ports;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using Belrotor.PcPos.Core.Common;


namespace Belrotor.PcPos.Core
{
/// <summary>
/// One instance holds one connection. Set PosSerialNo and PcPosMessageVersion before calling
/// Receive, because Receive builds its ACK and NAK frames from them.
/// </summary>
public class PcPosMessage : IDisposable
{
    /// <summary>
    /// Open serial ports, keyed by lower-cased port name and shared by every instance in the
    /// process. A later Connect to the same name reuses the cached object and reopens it if it has
    /// been closed.
    /// </summary>
    static Dictionary<string, SafeSerialPort> SerialPorts = new Dictionary<string, SafeSerialPort>();

    /// <summary>
    /// Set by Connect on a serial connection. It is the shared cached port, so when Dispose closes
    /// it, it is also closed for other instances until a Connect reopens it.
    /// </summary>
    internal SafeSerialPort SerialComm { get; set; }
    /// <summary>
    /// Replaced by a new TcpClient on each LAN connect attempt; Dispose closes only the last one.
    /// </summary>
    private TcpClient Connection = null;
	/// <summary>
	/// Passed to CreatePcPosFrame when Receive builds ACK and NAK frames. For the encrypted version
	/// its first 16 ASCII bytes feed the key, so a shorter value makes frame building throw.
	/// </summary>
	public String PosSerialNo;
	public FrameVersion PcPosMessageVersion;
	/// <summary>
	/// Set by CheckPcPosFrame on every frame that passes the length, footer and LRC checks. It
	/// becomes false when the version field equals FrameVersion.Khadamat as padded digits, and true
	/// for any other version.
	/// </summary>
	public Boolean IsHandShakeOn { get; set; }

	public PcPosMessage()
	{


	}

    /// <summary>
    /// Parses the first frame found in InBuffer. No STX gives MsgSyncError, a length field that
    /// isn't digits gives MsgLenError, no ETX where the length implies gives MsgFooterError, and a
    /// wrong LRC gives MsgLrcError; each of these returns an empty payload. A parsed frame returns
    /// MsgSuccessError. If InBuffer holds fewer bytes than the length field claims, GetRange
    /// throws, and the exception is logged and rethrown.
    /// </summary>
    Tuple<PacketError, PacketType, byte[]> CheckPcPosFrame(byte[] InBuffer)
    {
		try
		{
			int length = 0;
			List<byte> ReceiveMessage = new List<byte>();
			// Drops everything before the first STX, so leading noise is ignored.
			var data = Utility.SkipWhile(InBuffer, value => value != ByteSign.STX);
			ReceiveMessage.AddRange(data);
            if (ReceiveMessage.Count == 0){
				return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unknown, (new byte[0]));
			}       

			// The length field holds ASCII digits right after the header and counts the bytes
			// after itself, so the frame ends at Header + Length + length.
			if (int.TryParse(Encoding.ASCII.GetString(ReceiveMessage.GetRange(FramePduLen.Header, FramePduLen.Length).ToArray()), out length))
            {
				// ETX is expected Footer + Lrc bytes before the frame end that the length field
				// gives.
				if (!ReceiveMessage.GetRange(FramePduLen.Header + FramePduLen.Length + length - FramePduLen.Footer - FramePduLen.Lrc, FramePduLen.Footer).ToArray().GetValue(0).Equals(ByteSign.ETX))
                {
					return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgFooterError, PacketType.Unknown, (new byte[0]));
				}

				// The last byte must equal CalLrc over the bytes from the length field up to just
				// before ETX. CalLrc folds in ETX itself, matching how CreatePcPosFrame computes
				// it.
				if (!ReceiveMessage.GetRange(FramePduLen.Header + FramePduLen.Length + length - FramePduLen.Footer, FramePduLen.Lrc).ToArray().GetValue(0).Equals(CalLrc(ReceiveMessage.GetRange(FramePduLen.Header, length + FramePduLen.Length - FramePduLen.Lrc - FramePduLen.Footer).ToArray())))
				{
					return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLrcError, PacketType.Unknown, (new byte[0]));
				}

				List<byte> VersionMessage = ReceiveMessage.GetRange(FramePduLen.Header + FramePduLen.Length, FramePduLen.Version);

				// Compared as zero-padded ASCII digits, the same form CreatePcPosFrame writes into
				// the version field.
				if (!Encoding.ASCII.GetString(VersionMessage.ToArray()).Equals(((int)FrameVersion.Khadamat).ToString("d").PadLeft(FramePduLen.Version, '0')))
				{
					IsHandShakeOn = true;
				}
				else if (Encoding.ASCII.GetString(VersionMessage.ToArray()).Equals(((int)FrameVersion.Khadamat).ToString("d").PadLeft(FramePduLen.Version, '0')))
				{
					IsHandShakeOn = false;
				}

				List<byte> TypeMessage = ReceiveMessage.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version, FramePduLen.PacketType);

				byte[] DataMessage = ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType)).ToArray();


				// Only the first byte of the type field is switched on. A byte that matches no
				// PacketType case is reported as MsgSyncError with an empty payload.
				switch ((byte)TypeMessage.ToArray().GetValue(0))
				{
					case (byte)PacketType.ACK:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.ACK, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType)).ToArray());
					case (byte)PacketType.NAK:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.NAK, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					case (byte)PacketType.ETX:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.ETX, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					case (byte)PacketType.STX:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.STX, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					case (byte)PacketType.INM:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.INM, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					case (byte)PacketType.REQ:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.REQ, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					case (byte)PacketType.RES:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.RES, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType)).ToArray());
					case (byte)PacketType.EOT:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.EOT, ReceiveMessage.GetRange((FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType), (length - FramePduLen.PacketType - FramePduLen.Version)).ToArray());
					default:
						return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unknown, (new byte[0]));
				}
			}
			else
			{
				return new Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLenError, PacketType.Unknown, (new byte[0]));
			}

		}
		catch (Exception ex)
		{
			Logger.Error(ex.Message);
			throw;
		}

	}

    /// <summary>
    /// Reads one frame into buffer, reading again until the bytes its length field counts have
    /// come, the first size bytes are filled or the stream ends; the rest of buffer is zeroed.
    /// </summary>
    int ReadFrame(Stream stream, byte[] buffer, int size)
    {
		// Reading continues while the last read returned bytes and the buffer has room, and while
		// either the header and length field are still incomplete or the parsed length says more
		// bytes are due. If the length field isn't digits, the loop stops with what it has. For
		// example, with a one-byte header and a three-digit field reading "012", reading stops
		// once count reaches 16.
		int count = stream.Read(buffer, 0, size), length = 0, read = 1;
		while (read > 0 && count > 0 && count < size && (count < FramePduLen.Header + FramePduLen.Length
			|| int.TryParse(Encoding.ASCII.GetString(buffer, FramePduLen.Header, FramePduLen.Length), out length)
			&& count < FramePduLen.Header + FramePduLen.Length + length))
		{
			read = stream.Read(buffer, count, size - count);
			count += read;
		}
		// Zeroing the tail stops bytes from an earlier, longer frame in a reused buffer from being
		// parsed after this one.
		Array.Clear(buffer, count, buffer.Length - count);
		return count;
    }

    /// <summary>
    /// XORs every byte of Buffer and then ETX, so the ETX that follows the payload is covered
    /// without being passed in. For example, bytes 0x30 and 0x31 give 0x01, and the result is 0x01
    /// XOR ETX. An empty buffer returns ETX itself.
    /// </summary>
    Byte CalLrc(byte[] Buffer)
    {
		try
		{
			int BufferLen = Buffer.Length;
			int LRC = 0;
			for (int i = 0; i < BufferLen; i++)
			{
				LRC = (byte)(LRC ^ (byte)Buffer.GetValue(i));
			}
			LRC = (byte)(LRC ^ ByteSign.ETX);
			return (byte)(LRC & 0xFF);
		}
		catch (Exception ex)
		{
			Logger.Error(ex);

			throw;
		}
		

	}
	/// <summary>
	/// Builds a frame from STX, the length field, the version number as padded ASCII digits, the
	/// type byte, the payload, ETX, and the LRC of the bytes between STX and ETX. The length value
	/// is the version width plus the LRC width plus twice the footer width plus the payload length.
	/// SerialNo is used only by the encrypted version.
	/// </summary>
	public byte[] CreatePcPosFrame(byte[] inBuffer, PacketType type, String SerialNo, FrameVersion version = FrameVersion.Belrotor)
    {
		try
		{
			byte[] KeyByte = new byte[16];
			List<byte> SendMessage = new List<byte>();
			byte[] Key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };
			List<byte> MessageByte = new List<byte>();


			if (version.Equals(FrameVersion.BelrotorEncryption))
			{
				// Before encryption the plain text is the payload length as three ASCII digits,
				// then the payload, then the payload's own LRC. A payload over 999 bytes makes the
				// length more than three digits.
				byte[] serialBytes = Encoding.ASCII.GetBytes(SerialNo);
				SendMessage.AddRange(Encoding.ASCII.GetBytes(inBuffer.Length.ToString("000")));
				SendMessage.AddRange(inBuffer);
				SendMessage.Add(CalLrc(inBuffer));

				// Each key byte is the fixed table byte times the serial number byte, kept to its
				// low 8 bits. A SerialNo shorter than 16 ASCII characters makes this throw
				// IndexOutOfRangeException, which is logged and rethrown.
				for (var i = 0; i < 16; i++)
				{
					KeyByte[i] = (byte)(Key[i] * serialBytes[i]);
				}

				// Triple DES with a 16-byte key in ECB mode with zero padding pads the ciphertext
				// up to a multiple of 8 bytes. That padded length, not the payload length, goes
				// into the length field.
				TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
				des.Key = KeyByte;
				des.Mode = CipherMode.ECB;
				des.Padding = PaddingMode.Zeros;

				byte[] encryptedData = des.CreateEncryptor().TransformFinalBlock(SendMessage.ToArray(), 0,
				SendMessage.ToArray().Length);

				MessageByte.Add(ByteSign.STX);
				MessageByte.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.Footer + encryptedData.Length).ToString().PadLeft(FramePduLen.Length, '0')));
				MessageByte.AddRange(Encoding.ASCII.GetBytes(((int)version).ToString("d").PadLeft(FramePduLen.Version, '0')));
				MessageByte.Add((byte)type);
				MessageByte.AddRange(encryptedData);
				MessageByte.Add(ByteSign.ETX);
				MessageByte.Add(CalLrc(MessageByte.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + encryptedData.Length).ToArray()));

				return MessageByte.ToArray();
			}
			else if (version.Equals(FrameVersion.Belrotor))
			{
				// The payload is framed unchanged. The next branch differs only in the version
				// number it writes.
				MessageByte.Add(ByteSign.STX);
				MessageByte.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.Footer + inBuffer.Length).ToString().PadLeft(FramePduLen.Length, '0')));
				MessageByte.AddRange(Encoding.ASCII.GetBytes(((int)version).ToString("d").PadLeft(FramePduLen.Version, '0')));
				MessageByte.Add((byte)type);
				MessageByte.AddRange(inBuffer);
				MessageByte.Add(ByteSign.ETX);
				// The LRC range starts after STX and stops before ETX, and CalLrc adds ETX itself,
				// so CheckPcPosFrame recomputes the same value.
				MessageByte.Add(CalLrc(MessageByte.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + inBuffer.Length).ToArray()));
				return MessageByte.ToArray();
			}
			else if (version.Equals(FrameVersion.BelrotorV2))
			{
				MessageByte.Add(ByteSign.STX);
				MessageByte.AddRange(Encoding.ASCII.GetBytes((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.Footer + inBuffer.Length).ToString().PadLeft(FramePduLen.Length, '0')));
				MessageByte.AddRange(Encoding.ASCII.GetBytes(((int)version).ToString("d").PadLeft(FramePduLen.Version, '0')));
				MessageByte.Add((byte)type);
				MessageByte.AddRange(inBuffer);
				MessageByte.Add(ByteSign.ETX);
				MessageByte.Add(CalLrc(MessageByte.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + inBuffer.Length).ToArray()));
				return MessageByte.ToArray();
			}

			// A version with no branch above falls through with nothing added, so the caller gets
			// an empty array.
			return MessageByte.ToArray();
		}
		catch (Exception ex)
		{
			Logger.Error(ex);
			throw;
		}

    }

    /// <summary>
    /// Makes one attempt per Timeout entry, each entry being the wait for that attempt, and returns
    /// a status with the stream that Send and Receive use. If no attempt succeeds it returns
    /// NoResponse with a null stream; Cancel can end a wait early.
    /// </summary>
    public Job<Tuple<FrameExchangeResponse, Stream>> Connect(string ComPortName, IPEndPoint EndPoint, int[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType)
    {
        return Job.Run(() =>
        {
			try
			{
				for (int i = 0; i < Timeout.Length; i++)
				{
					if (connectionType == PcPosConnectionType.Lan)
					{
						// A new client per attempt, because a timed-out one is closed before the
						// next try.
						Connection = new TcpClient();
						var LanConnect = Job.Run(() =>
						{
							Connection.Connect(EndPoint.Address, EndPoint.Port);
						}, "  Connection.Connect " + i);

						// When Wait returns false, a cancel or a fault closes the client and both
						// report CanceledByClient, while a timeout closes it and moves to the next
						// attempt. A true Wait with the job not yet complete also moves on.
						if (LanConnect.Wait(Timeout[i], Cancel))
						{
							if (!LanConnect.IsCompleted)
								continue;

							Logger.Info("Lan connection compeleted (code=4).");
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.Success, Connection.GetStream());
						}
						else if (LanConnect.IsCanceled)
						{
							Logger.Warn("Lan connection canceled by client (code=2).");
							Connection.Close();
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
						}
						else if (LanConnect.IsFaulted)
						{
							Logger.Error("Lan connection faulted and canceled by client (code=2).");
							Connection.Close();
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
						}
						else if (LanConnect.IsTimeOut)
						{
							Logger.Warn("Lan connection timed out.");
							Connection.Close();
						}
					}
					else if (connectionType == PcPosConnectionType.Serial)
					{
						var SerialConnect = Job.Run(() =>
						{
							// Cached under the lower-cased name, so differently cased names of one
							// port share one SafeSerialPort.
							string comPortNameLowerCase = ComPortName.ToLower();
							if (SerialPorts.ContainsKey(comPortNameLowerCase))
                            {
								SerialPorts.TryGetValue(comPortNameLowerCase, out SafeSerialPort value);
								SerialComm = value;
								// A cached port may have been closed by an earlier Dispose, so it
								// is reopened here.
								if (!SerialComm.IsOpen)
								{
									SerialComm.Open();
								}
							}
                            else
                            {
								// Opened at 115200 baud, 8 data bits, no parity, one stop bit and
								// no handshake. The port is cached only after Open returns, so a
								// port that fails to open is not stored.
								SerialComm = new SafeSerialPort();
								SerialComm.PortName = ComPortName;
								SerialComm.BaudRate = 115200;
								SerialComm.Parity = Parity.None;
								SerialComm.DataBits = 8;
								SerialComm.StopBits = StopBits.One;
								SerialComm.Handshake = Handshake.None;
								SerialComm.Open();
								SerialPorts.Add(comPortNameLowerCase, SerialComm);
							}
						}, "connect.serialOpen" + i);

						// Same outcome rules as the LAN branch, except that the shared port is
						// left open on cancel, fault or timeout.
						if (SerialConnect.Wait(Timeout[i], Cancel))
						{
							if (!SerialConnect.IsCompleted)
								continue;

							Logger.Info("Serial connection compeleted (code=4).");
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.Success, SerialComm.BaseStream);
						}
						else if (SerialConnect.IsCanceled)
						{
							Logger.Warn("Serial connection canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
						}
						else if (SerialConnect.IsFaulted)
						{
							Logger.Error("Serial connection faulted and canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.CanceledByClient, null);
						}
						else if (SerialConnect.IsTimeOut)
						{
							Logger.Warn("Serial connection timed out.");
						}
					}
				}
				return new Tuple<FrameExchangeResponse, Stream>(FrameExchangeResponse.NoResponse, null);
			}
			catch (Exception ex)
			{

				Logger.Error(ex);

				throw;
			}
        }, "Connect");
    }


    /// <summary>
    /// Writes SendBuffer and, if Ack is true, waits for a reply frame, making one attempt per
    /// Timeout entry. On success it returns the whole raw receive buffer, not the parsed payload.
    /// It returns MaxRetry when no attempt gets ACK or EOT.
    /// </summary>
    public Job<Tuple<FrameExchangeResponse, byte[]>> Send(Stream stream, byte[] SendBuffer, int[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType, Boolean Ack = true)
    {
        // Allocated once per call and reused by every attempt; the serial read replaces it through
        // its out parameter.
        byte[] ReceiveBuffer = new byte[1024];

        return Job.Run(() =>
        {
			try
			{
				for (int i = 0; i < Timeout.Length; i++)
				{
					var sendjob = Job.Run(() =>
					{
						Logger.Debug("Send Data");
						Logger.Debug(SendBuffer);
						stream.Write(SendBuffer, 0, SendBuffer.Length);
					}, "stream.Write" + i);

					if (sendjob.Wait(Timeout[i], Cancel))
					{
						// With Ack false the call ends as soon as the write finishes, and the
						// buffer it returns is null.
						if (!Ack)
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, null);

						var receivejob = Job.Run(() =>
						{
							if (connectionType == PcPosConnectionType.Lan)
							{
								ReadFrame(stream, ReceiveBuffer, ReceiveBuffer.Length);
							}
							else if (connectionType == PcPosConnectionType.Serial)
							{
								// The serial read always gets the first timeout minus 2000,
								// whichever attempt this is.
								Utility.ReadDataLine(stream, out ReceiveBuffer, Cancel, Timeout[0] - 2000);
							}
						}, "stream.Read " + i);

						if (receivejob.Wait(Timeout[i], Cancel))
						{
							// Only ACK succeeds, and EOT ends the exchange as CanceledByRemote. A
							// sync error, a NAK or any other result falls through, so the next
							// attempt writes the same frame again.
							var message = CheckPcPosFrame(ReceiveBuffer);
							if (message.Item1 == PacketError.MsgSuccessError && message.Item2 == PacketType.ACK)
							{
								Logger.Info("Sending data Compeleted (code=4).");
								return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, ReceiveBuffer);
							}
							else if (message.Item1 == PacketError.MsgSuccessError && message.Item2 == PacketType.EOT)
							{
								Logger.Error("Sending data faulted or canceled by remote (code=3).");
								return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByRemote, ReceiveBuffer);
							}
							else if (message.Item1 == PacketError.MsgSyncError && message.Item2 == PacketType.Unknown)
							{
								Logger.Error("Sending data faulted (code=5).");
								receivejob.Cancel();
							}
						}
						else
						{
							// A cancelled or faulted read ends the call as CanceledByClient, while
							// a timeout cancels the read job and goes on to the next attempt.
							if (receivejob.IsCanceled)
							{
								Logger.Error("Sending data canceled by client (code=2).");
								return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
							}
							else if (receivejob.IsFaulted)
							{
								Logger.Error("Sending data faulted and canceled by client (code=2).");
								return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
							}
							else if (receivejob.IsTimeOut)
							{
								Logger.Warn("Sending data timed out.");
								receivejob.Cancel();
							}
						}
					}
					else
					{
						// A failed write is handled like a failed read: cancel or fault ends the
						// call, and a timeout retries.
						if (sendjob.IsCanceled)
						{
							Logger.Error("Sending data canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
						}
						else if (sendjob.IsFaulted)
						{
							Logger.Error("Sending data faulted and canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
						}
						else if (sendjob.IsTimeOut)
						{
							Logger.Warn("Sending data timed out.");
						}
					}
				}
				return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.MaxRetry, new byte[0]);
			}
			catch (Exception ex)
			{
				Logger.Debug("Send Data Error");
				Logger.Error(ex);
				throw;
			}
        }, "Send");
    }

    /// <summary>
    /// Reads a frame and answers RES with an ACK frame and anything else with a NAK, making one
    /// attempt per Timeout entry. On success it returns the parsed payload of the RES frame, and a
    /// null stream returns NoResponse at once.
    /// </summary>
    public Job<Tuple<FrameExchangeResponse, byte[]>> Receive(Stream stream, int[] Timeout, JobCancellationTokenSource Cancel, PcPosConnectionType connectionType)
    {
        // 2048 bytes are allocated but a LAN read fills at most the first 1024; ReadFrame zeroes
        // the rest.
        byte[] ReceiveBuffer = new byte[2048];

        return Job.Run(() =>
        {
			try
			{
				if (stream == null)
				{
					return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.NoResponse, null);
				}

				for (int i = 0; i < Timeout.Length; i++)
				{
					var receivejob = Job.Run(() =>
					{
						if (connectionType == PcPosConnectionType.Lan)
						{
							return ReadFrame(stream, ReceiveBuffer, 1024);
						}
						else if (connectionType == PcPosConnectionType.Serial)
						{
							return Utility.ReadDataLine(stream, out ReceiveBuffer, Cancel, Timeout[0] - 2000);
						}
						else
						{
							return 0;
						}
					}, "Receive:Stream.Read");
					if (receivejob.Wait(Timeout[i], Cancel))
					{
						var message = CheckPcPosFrame(ReceiveBuffer);
						if (message.Item1 == PacketError.MsgSuccessError && message.Item2 == PacketType.RES)
						{
							// ACK and NAK frames have an empty payload and are built from
							// PosSerialNo and PcPosMessageVersion, so those fields must be set
							// first.
							byte[] MessageAck = CreatePcPosFrame(new byte[0], PacketType.ACK, PosSerialNo, PcPosMessageVersion);
							if (Job.Run(() =>
											{
												if (connectionType == PcPosConnectionType.Lan)
												{
													stream.Write(MessageAck, 0, MessageAck.Length);
												}
												else if (connectionType == PcPosConnectionType.Serial)
												{
													stream.Write(MessageAck, 0, MessageAck.Length);
												}
											}, "Receive:Stream.Write").Wait(Timeout[i], Cancel))
							{
								Logger.Error("Sending ACK data Compeleted (code=4).");
								return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.Success, message.Item3);
							}

							// If the ACK write doesn't finish in time, the loop reads again in the
							// next attempt instead of returning the payload already parsed.
							continue;
						}
						else if (message.Item1 == PacketError.MsgSuccessError && message.Item2 == PacketType.EOT)
						{
							Logger.Error("Receiving data faulted or canceled by remote (code=3).");
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByRemote, message.Item3);
						}
						else
						{
							// A frame that failed a check, or parsed as any type but RES or EOT,
							// is answered with NAK, and the next attempt reads again. Whether the
							// NAK write finished is not checked.
							byte[] MessageNack = CreatePcPosFrame(new byte[0], PacketType.NAK, PosSerialNo, PcPosMessageVersion);
							Job.Run(() =>
							{
								if (connectionType == PcPosConnectionType.Lan)
								{
									stream.Write(MessageNack, 0, MessageNack.Length);
								}
								else if (connectionType == PcPosConnectionType.Serial)
								{
									stream.Write(MessageNack, 0, MessageNack.Length);
								}
								Logger.Error("Sending NACK data Compeleted (code=4).");
							}, "Receive:Stream.Write").Wait(Timeout[i], Cancel);
						}
					}
					else
					{
						// A cancel returns a null buffer and a fault returns an empty one; both
						// report CanceledByClient.
						if (receivejob.IsCanceled)
						{
							Logger.Error("Receiving data canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, null);
						}
						else if (receivejob.IsFaulted)
						{
							Logger.Error("Receiving data faulted and canceled by client (code=2).");
							return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.CanceledByClient, new byte[0]);
						}
						else if (receivejob.IsTimeOut)
						{
							// A read timeout also sends a NAK before the next attempt.
							Logger.Warn("Receiving data timed out.");
							byte[] MessageNack = CreatePcPosFrame(new byte[0], PacketType.NAK, PosSerialNo, PcPosMessageVersion);
							Job.Run(() => stream.Write(MessageNack, 0, MessageNack.Length), "Receive:Stream.Write").Wait(Timeout[i], Cancel);
						}
						else
						{
							byte[] MessageNack = CreatePcPosFrame(new byte[0], PacketType.NAK, PosSerialNo, PcPosMessageVersion);
							Logger.Warn("Other fault occured.");
							Logger.Info(MessageNack);
							Job.Run(() => stream.Write(MessageNack, 0, MessageNack.Length), "Receive:Stream.Write").Wait(Timeout[i], Cancel);
						}
					}
				}
				return new Tuple<FrameExchangeResponse, byte[]>(FrameExchangeResponse.MaxRetry, new byte[0]);
			}
			catch (Exception ex)
			{
				Logger.Debug("Receive Data Error");
				Logger.Error(ex);
				throw;
			}
        }, "Receive");
    }

    /// <summary>
    /// Closes the serial port and TCP client that Connect set, logging any exception instead of
    /// rethrowing it. The serial port is the shared cached object, so other instances using that
    /// port name lose it until a Connect reopens it.
    /// </summary>
    public void Dispose()
    {
		try
		{
			this.SerialComm?.Close();
			Connection?.Close();
		}
		catch(Exception ex)
        {
			Logger.Error(ex);
        }

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only records that disposal happened; later calls return at once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;
        disposed = true;
    }
    #region IDisposable Members

    private bool disposed;
    #endregion
}
}
