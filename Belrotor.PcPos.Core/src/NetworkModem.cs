/*
 * Implements IModem over TCP with one TcpClient to a fixed address and port, rebuilt when it is
 * needed. Send calls Connect first, so a closed or never-opened client is replaced and given the
 * stored Timeout before each message is written. Receive does a single blocking read and turns an
 * IOException into an empty array plus HasTimeoutError, closing the client so the next Send
 * reconnects. Timeout is shared state read by Connect and Receive and written by SetTimeout, while
 * CancelReceive and Disconnect tear the socket down outside the read path.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Net.Sockets;
    using Belrotor.PcPos.Core.Common;
    using Belrotor.PcPos.Core.MessageEngine;
    internal class NetworkModem : IModem
    {
        #region Properties
        public TcpClient Connection { get; private set; }

        public string IP { get; private set; }

        public int Port { get; private set; }

        public PcPosConnectionType MediaType { get; set; }

        public DeviceType DeviceType { get; set; }

        public bool HasTimeoutError { get; set; }

        public int Timeout { get; private set; }

        #endregion Properties

        #region Constructor
        /// <summary>
        /// Port defaults to 8888 and timeout to 10000 ms; the client made here is not connected
        /// yet, so SetTimeout only stores Timeout and Connect applies it later.
        /// </summary>
        public NetworkModem(DeviceType deviceType, string ip, int port = 8888, int? timeout = 10000)
        {
            MediaType = PcPosConnectionType.Lan;
            DeviceType = deviceType;
            IP = ip;
            Port = port;
            Connection = new TcpClient();
            SetTimeout(timeout);
        }

        #endregion Constructor
        #region Methods

        public void Connect()
        {
            // A client whose socket Disconnect set to null, or which dropped after a failed read,
            // is closed and replaced, not reused.
            if (Connection == null || Connection.Client == null || !Connection.Connected)
            {
                Connection?.Close();
                Connection = new TcpClient();
                // Timeouts are copied onto each new client here because SetTimeout only applies
                // them to a client that is already connected.
                Connection.SendTimeout = Timeout;
                Connection.ReceiveTimeout = Timeout;
                try
                {
                    Connection.Client.Connect(IP, Port);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // Rethrown after logging, so Send fails instead of writing to a client that
                    // never connected.
                    throw;
                }
            }
        }

        public void Disconnect()
        {
            if (Connection != null && Connection.Client != null && Connection.Client.Connected)
            {
                try
                {
                    Connection.Client.Disconnect(false);
                    Connection.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    // With the socket cleared, the next Connect sees Client as null and builds a
                    // fresh TcpClient.
                    Connection.Client = null;
                }
            }
        }

        public byte[] Receive()
        {
            if (Connection != null && Connection.Client != null && Connection.Connected)
            {
                // A single read of at most 2048 bytes; the buffer is cut to the bytes that came, so
                // a peer that closed the connection gives an empty array.
                var buffer = new byte[2048];
                try
                {
                    HasTimeoutError = false;
                    var stream = Connection.GetStream();
                    stream.ReadTimeout = Timeout;
                    Array.Resize(ref buffer, stream.Read(buffer, 0, 2048));
                }
                catch (System.IO.IOException ex)
                {
                    // A read timeout and a broken connection both arrive as IOException and are
                    // handled alike: the client is closed, HasTimeoutError is set and the result
                    // is empty.
                    Logger.Error(ex);
                    Connection.Close();
                    HasTimeoutError = true;
                    return new byte[0];
                }

                return buffer;
            }

            return new byte[0];
        }

        public byte[] Receive(int timeout)
        {
            if (Connection != null && Connection.Client != null && Connection.Connected)
            {
                var buffer = new byte[2048];
                try
                {
                    HasTimeoutError = false;
                    var stream = Connection.GetStream();
                    stream.Flush();
                    // Uses the given timeout instead of Timeout; Receive() sets ReadTimeout back
                    // to Timeout on every call, so the shorter value does not carry over to it.
                    stream.ReadTimeout = timeout;
                    Array.Resize(ref buffer, stream.Read(buffer, 0, 2048));
                }
                catch (System.IO.IOException ex)
                {
                    Logger.Error(ex);
                    Connection.Close();
                    HasTimeoutError = true;
                    return new byte[0];
                }
                return buffer;
            }
            return new byte[0];
        }

        public void Send(PcPosBaseMessage message)
        {
            Connect();

            if (Connection != null && Connection.Client != null && Connection.Connected)
            {
                var stream = Connection.GetStream();
                var buffer = message.Build();
                stream.Write(buffer, 0, buffer.Length);
                // Logs the bytes as space-separated hex, for example {0x02, 0x1F} as "02 1F",
                // followed by the message's own text.
                Logger.Info("Sent: " + BitConverter.ToString(buffer).Replace("-", " ") + Environment.NewLine + message);
            }
        }

        public void SetTimeout(int? timeout)
        {
            // Null and any value under 10 s become 10000 ms: 3000 gives 10000, while 15000 stays
            // 15000.
            if (!timeout.HasValue || timeout.Value < TimeSpan.FromSeconds(10).TotalMilliseconds)
            {
                timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            }
            try
            {
                if (Connection != null && Connection.Client != null && Connection.Connected)
                {
                    Connection.SendTimeout = timeout.Value;
                    Connection.ReceiveTimeout = timeout.Value;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            Timeout = timeout.Value;
        }

        public void CancelReceive()
        {
            try
            {
                if (Connection != null && Connection.Client != null && Connection.Connected)
                {
                    // Closing the stream and socket makes a Read blocked on them in another thread
                    // fail instead of waiting out its timeout.
                    Connection.GetStream().Close();
                    Connection.Client.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion Methods
    }
}
