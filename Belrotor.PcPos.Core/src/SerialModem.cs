/*
 * Implements IModem over a serial port whose replies arrive through the DataReceived event, not
 * through a blocking read. The event handler collects bytes up to a line feed into ReceiveBuffer
 * and sets an AutoResetEvent; Receive waits on that event for up to a timeout and hands out the
 * buffer, emptying it. Send discards stale input and resets the event before it writes, so a Send
 * followed by a Receive pairs one request with one reply. ReceiveBuffer is shared between the
 * port's event thread and callers under receiveLock, while locker serialises opening and closing.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using MessageEngine;
    using Belrotor.PcPos.Core.Common;
    internal class SerialModem : IModem
    {
        #region Properties
        public SerialPort Connection { get; private set; }

        private byte[] ReceiveBuffer { get; set; }

        public PcPosConnectionType MediaType { get; set; }

        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Each line setting is kept in its own field and also written straight to Connection, so
        /// setting one requires Connection to be non-null.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                Connection.BaudRate = baudRate = value;
            }
        }

        public Parity Parity
        {
            get
            {
                return parity;
            }
            set
            {
                Connection.Parity = parity = value;
            }
        }

        public int DataBits
        {
            get
            {
                return dataBits;
            }
            set
            {
                Connection.DataBits = dataBits = value;
            }
        }

        public StopBits StopBits
        {
            get
            {
                return stopBits;
            }
            set
            {
                Connection.StopBits = stopBits = value;
            }
        }

        public Handshake Handshake
        {
            get
            {
                return handshake;
            }
            set
            {
                Connection.Handshake = handshake = value;
            }
        }
        public int TTD { get; set; }

        public bool HasTimeoutError { get; set; }

        public int Timeout { get; set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Creates the port and subscribes both handlers, then sets 115200 baud, 8 data bits, no
        /// parity, one stop bit and no handshake; the port stays closed until Connect. TTD defaults
        /// to 1 ms and is the pause Send leaves between bytes for Bitel devices.
        /// </summary>
        public SerialModem(DeviceType deviceType, string portName, int? timeout = 5000, int ttd = 1)
        {
            MediaType = PcPosConnectionType.Serial;
            if (Connection == null || !Connection.PortName.Equals(portName) || isDisposed)
            {
                Connection = new SerialPort(portName);
                Connection.Disposed += Connection_Disposed;
                Connection.DataReceived += Connection_DataReceived;
            }
            DeviceType = deviceType;
            TTD = ttd;
            BaudRate = 115200;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
            SetTimeout(timeout);
            ReceiveBuffer = new byte[0];
            HasTimeoutError = false;
        }

        private void Connection_Disposed(object sender, EventArgs e)
        {
            isDisposed = true;
        }

        #endregion Constructor

        #region Methods

        public void Connect()
        {
            try
            {
                lock (locker)
                {
                    // Opens only while isDisconnected is true, which is both its starting value
                    // and the value Disconnect leaves behind, and only when the port is not
                    // already open.
                    if (Connection != null && isDisconnected && !Connection.IsOpen)
                    {
                        Connection.Open();
                        if (Connection != null && Connection.BaseStream != null)
                        {
                            // Finalization of the port's stream is suppressed while it is open;
                            // Disconnect re-registers it before Close, so the two calls stay
                            // paired.
                            GC.SuppressFinalize(Connection.BaseStream);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error(ex);
                // When access to the port is refused, the modem is torn down and Connection is
                // left null, so later Sends write nothing.
                Disconnect();
                Connection = null;
            }
        }

        private void Connection_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the port's event thread and reads one byte at a time until a line feed
            // (value 10), which is dropped, so a reply "OK\n" is stored as the two bytes "OK".
            var buffer = new List<byte>();
            int readByte;
            while (true)
            {
                try
                {
                    if (Connection == null || !Connection.IsOpen)
                    {
                        break;
                    }
                    // ReadByte blocks for up to ReadTimeout; a timeout falls into the general
                    // catch and ends the loop, and whatever bytes came before it are still
                    // published below.
                    readByte = Connection.ReadByte();
                }
                catch (System.IO.IOException ex)
                {
                    Logger.Error(ex);
                    // Setting an AutoResetEvent that is already set has no further effect, so the
                    // second Set below does not release a second waiting Receive.
                    signal.Set();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    break;
                }
                if (readByte == 10)
                {
                    break;
                }
                buffer.Add((byte)readByte);
            }

            lock (receiveLock)
            {
                // The buffer is replaced, not appended to, so a second reply that arrives before
                // Receive runs overwrites the first.
                ReceiveBuffer = buffer.ToArray();
            }
            signal.Set();
        }

        public delegate void Action();

        public void Disconnect()
        {
            try
            {
                lock (locker)
                {
                    // isDisconnected is false while a close is under way, so a re-entrant call on
                    // the same thread returns at once.
                    if (!isDisconnected)
                    {
                        return;
                    }
                    if (Connection != null && Connection.IsOpen)
                    {
                        isDisconnected = false;
                        Connection.DiscardInBuffer();
                        Connection.DiscardOutBuffer();
                        Connection.BaseStream.Flush();
                        GC.ReRegisterForFinalize(Connection.BaseStream);
                        Connection?.Close();
                        // Signalling wakes a Receive waiting on the event, and it returns an empty
                        // array instead of waiting out its timeout.
                        signal.Set();
                        Thread.Sleep(300);
                    }
                    signal.Set();
                    isDisconnected = true;
                    Connection = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The flag is restored even on failure, so later Connect and Disconnect calls are
                // not stopped by a close that did not finish.
                isDisconnected = true;
                throw;
            }
        }

        public void ClearBuffer()
        {
            if (Connection != null && Connection.IsOpen)
            {
                Connection.ReadExisting();
                Connection.ReadExisting();
            }
        }

        public byte[] Receive()
        {
            HasTimeoutError = false;
            // A successful wait consumes the signal, so each published reply releases only one
            // Receive.
            if (signal.WaitOne(Timeout))
            {
                try
                {
                    lock (receiveLock)
                    {
                        if (ReceiveBuffer == null || ReceiveBuffer.Length == 0)
                        {
                            return new byte[0];
                        }

                        var output = new byte[ReceiveBuffer.Length];
                        ReceiveBuffer.CopyTo(output, 0);
                        // Empties the buffer after copying, so a later Receive without a new reply
                        // gets an empty array.
                        ReceiveBuffer = new byte[0];

                        return output;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return new byte[0];
                }
            }
            // Reached only when the wait timed out; a signal with an empty buffer, such as the one
            // from Disconnect, returns empty without setting the flag.
            HasTimeoutError = true;
            return new byte[0];
        }

        public byte[] Receive(int timeout)
        {
            HasTimeoutError = false;
            if (signal.WaitOne(timeout))
            {
                try
                {
                    lock (receiveLock)
                    {
                        if (ReceiveBuffer == null || ReceiveBuffer.Length == 0)
                        {
                            return new byte[0];
                        }

                        var output = new byte[ReceiveBuffer.Length];
                        ReceiveBuffer.CopyTo(output, 0);
                        ReceiveBuffer = new byte[0];

                        return output;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return new byte[0];
                }
            }
            // Only a wait as long as the configured Timeout counts as a timeout error; shorter
            // polls, such as Receive(500) with Timeout at 5000, return empty without setting the
            // flag.
            if (timeout == Timeout)
            {
                HasTimeoutError = true;
            }
            return new byte[0];
        }

        public void Send(PcPosBaseMessage message)
        {
            // Stale input, and a reply that came after an earlier Receive gave up, are discarded
            // before sending, so the next reply read belongs to this message.
            ClearBuffer();
            lock (receiveLock)
                ReceiveBuffer = new byte[0];
            // Resetting clears a signal left over from an earlier reply or from Disconnect, so the
            // next Receive waits for the reply to this message.
            signal.Reset();
            var buffer = message.Build();
            if (Connection != null && Connection.IsOpen)
            {
                if (DeviceType == DeviceType.Bitel)
                {
                    // Bitel devices get one byte at a time with a TTD-millisecond pause after
                    // each, so a 40-byte message takes at least 40 ms with TTD 1; other devices
                    // get one write and a flush.
                    foreach (var item in buffer)
                    {
                        Connection.BaseStream.WriteByte(item);
                        Thread.Sleep(TTD);
                    }
                }
                else
                {
                    Connection.Write(buffer, 0, buffer.Length);
                    Connection.BaseStream.Flush();
                    Thread.Sleep(10);
                }
            }
        }

        public void SetTimeout(int? timeout)
        {
            // Null and values under 5 s become 5000 ms (1000 gives 5000, 8000 stays 8000), and the
            // port's read and write timeouts follow it, so the ReadByte in DataReceived waits this
            // long too.
            if (!timeout.HasValue || timeout.Value < TimeSpan.FromSeconds(5).TotalMilliseconds)
            {
                timeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
            }
            try
            {
                if (Connection != null)
                {
                    Connection.ReadTimeout = timeout.Value;
                    Connection.WriteTimeout = timeout.Value;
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
            // The extra Set releases a waiting Receive even when Disconnect returned early without
            // signalling.
            Disconnect();
            signal.Set();
        }

        #endregion Methods

        #region Fields
        private AutoResetEvent signal = new AutoResetEvent(false);
        private readonly object receiveLock = new object();
        private readonly object locker = new object();
        private bool isDisconnected = true;
        private int baudRate;
        private Parity parity;
        private int dataBits;
        private StopBits stopBits;
        private Handshake handshake;
        private bool isDisposed;
        #endregion Fields
    }
}
