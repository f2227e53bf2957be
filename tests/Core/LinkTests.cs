/*
 * Checks the receive side over real loopback TCP sockets. PcPosMessage.Receive must join a frame
 * that arrives in two writes and hand back only the payload. NetworkModem.Receive must return a
 * reply shorter than its buffer at its actual length.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Belrotor.PcPos.Core;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    /// <summary>
    /// Replies as a terminal's TCP link hands them over: in parts, or shorter than the buffer.
    /// </summary>
    public class LinkTests
    {
        [Fact]
        public void A_response_in_two_parts_is_read_whole_and_handed_on_without_ETX_and_LRC()
        {
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var pc = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var terminal = listener.AcceptTcpClient();
            var message = new PcPosMessage();
            var payload = Encoding.ASCII.GetBytes("0000603799**7890");
            var frame = message.CreatePcPosFrame(payload, PacketType.RES, "", FrameVersion.Belrotor);
            frame[6] = (byte)'3';
            // After byte 6 changes, the LRC is recomputed as the XOR of every byte from index 1
            // through ETX: the Aggregate runs up to the byte before ETX, and the final ^ 3 adds
            // ETX itself.
            frame[frame.Length - 1] = (byte)(frame.Skip(1).Take(frame.Length - 3).Aggregate(0, (lrc, b) => lrc ^ b) ^ 3);

            // Only the first 5 bytes are sent before Receive starts, and the rest follows 300 ms
            // later, so Receive must keep reading within its 5000 timeout.
            terminal.GetStream().Write(frame, 0, 5);
            var receive = message.Receive(pc.GetStream(), new[] { 5000 }, new JobCancellationTokenSource(), PcPosConnectionType.Lan);
            Thread.Sleep(300);
            terminal.GetStream().Write(frame, 5, frame.Length - 5);
            receive.Wait();
            listener.Stop();

            Assert.Equal(FrameExchangeResponse.Success, receive.Result.Item1);
            // The payload comes back equal to what was framed, with the header, ETX and LRC
            // removed.
            Assert.Equal(payload, receive.Result.Item2);
            Assert.False(message.IsHandShakeOn);
        }

        [Fact]
        public void A_short_reply_comes_back_at_its_own_length()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var modem = new NetworkModem(DeviceType.IpPayment, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            modem.Connect();
            var terminal = listener.AcceptTcpClient();

            // A five-byte reply: STX, three digits and ETX; the modem must return those five bytes
            // and not its whole buffer.
            terminal.GetStream().Write(new byte[] { 2, 0x30, 0x30, 0x36, 3 }, 0, 5);
            var reply = modem.Receive();
            listener.Stop();

            Assert.Equal(new byte[] { 2, 0x30, 0x30, 0x36, 3 }, reply);
        }
    }
}
