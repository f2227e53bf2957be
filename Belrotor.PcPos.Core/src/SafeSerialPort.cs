/*
 * Wraps SerialPort with 8-N-1 defaults and DTR on. Open, Close and Dispose log or store failures
 * in LastException. Open rethrows them, but Close and Dispose swallow them. Open suppresses
 * finalization of the base stream and Close re-registers it, so the two work as a pair. A chained
 * asynchronous read loop puts each received chunk into ReceiveBuffer and sets a static event,
 * which the data-received method waits on.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.IO;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;
namespace Belrotor.PcPos.Core
{
    internal class SafeSerialPort : SerialPort
    {
        private Stream theBaseStream;
        public void Open()
        {

            try
            {
                LastException = null;
                // Calling Open on a port that is already open does nothing beyond clearing
                // LastException.
                if (!IsOpen)
                {
                    base.Open();
                    theBaseStream = BaseStream;
                    // The runtime no longer finalizes the base stream until Close re-registers it.
                    GC.SuppressFinalize(BaseStream);
                }
            }
            catch (IOException ex)
            {
                LastException = ex;
                // On failure the port is closed and the exception is recorded, then rethrown to
                // the caller.
                this.Close();
                throw;
            }
            catch (Exception ex)
            {
                LastException = ex;
                this.Close();
                throw;
            }
        }
        /// <summary>
        /// Static, so one auto-reset event is shared by every instance, and each Set releases a
        /// single waiter.
        /// </summary>
        private static AutoResetEvent signal = new AutoResetEvent(false);
        public byte[] ReceiveBuffer { get; set; }
        public int ReceiveBufferLength { get; set; }
        public Exception LastException { get; set; }
        private Object locker = new Object();
        public SafeSerialPort()
            : base()
        {
            DataBits = 8;
            Parity = Parity.None;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
            DtrEnable = true;
            // Per SerialPort semantics, DataReceived fires only once this many bytes are buffered.
            ReceivedBytesThreshold = 1024;

        }

        void ReadEvent()
        {
            byte[] buff = new byte[2048];

            Action<int> kickoffRead = null;
            // Each completion callback calls kickoffRead again, so reads chain one after another,
            // with the int passed along unchanged.
            kickoffRead = delegate(int i)
            {
                BaseStream.BeginRead(buff, 0, buff.Length, delegate(IAsyncResult ar)
{
    try
    {
        int actualLength = BaseStream.EndRead(ar);
        // Copies only the bytes actually read, for example 10 of the 2048, so the event gets an
        // exact-length array.
        byte[] received = new byte[actualLength];
        Buffer.BlockCopy(buff, 0, received, 0, actualLength);
        RaiseAppSerialDataEvent(received);

    }
    catch (Exception exc)
    {
        // Read errors are only logged, and the loop still restarts below.
        Logger.Debug("ERROR ==> " + exc.ToString());
    }
    kickoffRead(i);
}, null);
            }; kickoffRead(1);





        }
        void RaiseAppSerialDataEvent(byte[] Data)
        {
            lock (locker)
            {
                new Action<byte[]>(data =>
                {
                    // This replaces the previous chunk rather than appending, so a chunk not
                    // consumed before the next one arrives is lost.
                    ReceiveBuffer = data;
                    signal.Set();
                }).Invoke(Data);
            }
        }
        void SafeSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            ReadEvent();
            // Blocks for up to 5000 ms waiting for any chunk to be signalled.
            signal.WaitOne(5000);
        }

        /// <summary>
        /// Unlike the parameterless constructor, this sets no DTR, handshake or threshold values
        /// here.
        /// </summary>
        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {

        }

        public void Dispose()
        {
            Dispose(true);
        }
        protected override void Dispose(bool disposing)
        {
            // Errors during disposal are logged and stored, never rethrown.
            try
            {
                Logger.Debug("Disposing SafeSerialPor...");
                base.Dispose(disposing);
            }
            catch (Exception e)
            {
                LastException = e;
                Logger.Error(e);
            }
        }
        public void Close()
        {
            try
            {

                if (IsOpen)
                {
                    Logger.Debug("Closing SafeSerialPor...");
                    // Undoes the finalization suppression done in Open, before the base close
                    // runs.
                    GC.ReRegisterForFinalize(BaseStream);
                    base.Close();
                }

            }
            catch (Exception ex)
            {
                // Unlike Open, Close swallows the error after recording it.
                Logger.Error(ex);
                LastException = ex;
            }

        }


    }
}
