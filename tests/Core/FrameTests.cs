/*
 * Feeds byte frames into DeviceInfo.Analyze and checks the status, the parsed device fields and
 * the State it records. The frames are built by ScriptedModem.Frame or by the message classes.
 * After each Analyze call, State holds the packet type that was read, or Unknown when the frame
 * fails its length, ETX or LRC checks. The last test checks the field layout the message builders
 * produce: a repeated field replaces the earlier one, and a short field counts its padding.
 */
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.MessageEngine;
using Belrotor.PcPos.Tests.Helpers;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    public class FrameTests
    {
        /// <summary>
        /// The fields after the first colon include the merchant name Shop, terminal id 12345678
        /// and merchant id 123456789012345, which are asserted below.
        /// </summary>
        private const string DeviceAnswer = "0006042BELROTOR:Shop:10.0.0.7:8888:12345678:123456789012345:P3";

        [Fact]
        public void A_RES_frame_is_read_into_its_result()
        {
            var activity = new DeviceInfo(new ScriptedModem(), "5.1");

            var device = activity.Analyze(ScriptedModem.Frame(PacketType.RES, DeviceAnswer), "", out var status);

            Assert.Equal(PacketType.RES, activity.State);
            Assert.Equal((int)PcPosResultCodes.ResultIsReady, status);
            Assert.Equal("12345678", device.TerminalId);
            Assert.Equal("123456789012345", device.MerchantId);
            Assert.Equal("Shop", device.MerchantName);
        }

        [Fact]
        public void A_frame_with_a_wrong_LRC_or_no_ETX_is_a_bad_packet()
        {
            var activity = new DeviceInfo(new ScriptedModem(), "5.1");
            var wrongLrc = ScriptedModem.Frame(PacketType.RES, DeviceAnswer);
            // XOR with 0x55 changes the final LRC byte so it no longer matches; the second frame
            // instead overwrites the byte before the LRC, removing ETX.
            wrongLrc[wrongLrc.Length - 1] ^= 0x55;
            var noEtx = ScriptedModem.Frame(PacketType.RES, DeviceAnswer);
            noEtx[noEtx.Length - 2] = (byte)'X';

            activity.Analyze(wrongLrc, "", out var lrcStatus);
            var lrcState = activity.State;
            // The same activity is reused, so State is read into lrcState first, before the second
            // Analyze overwrites it.
            activity.Analyze(noEtx, "", out var etxStatus);

            Assert.Equal(PacketType.Unknown, lrcState);
            Assert.Equal((int)PcPosResultCodes.BadPacket, lrcStatus);
            Assert.Equal(PacketType.Unknown, activity.State);
            Assert.Equal((int)PcPosResultCodes.BadPacket, etxStatus);
        }

        [Fact]
        public void A_RES_frame_whose_LRC_is_the_EOT_byte_is_read_as_a_plain_answer()
        {
            // The last character is chosen so that the frame's LRC comes out as 0x04.
            var frame = ScriptedModem.Frame(PacketType.RES, DeviceAnswer + "[");
            Assert.Equal(0x04, frame[frame.Length - 1]);

            // The frame must still parse as a RES with ResultIsReady even though its last byte
            // equals the EOT value.
            var device = new DeviceInfo(new ScriptedModem(), "5.1").Analyze(frame, "", out var status);

            Assert.Equal((int)PcPosResultCodes.ResultIsReady, status);
            Assert.Equal("12345678", device.TerminalId);
        }

        [Fact]
        public void A_request_frame_built_by_the_message_classes_passes_the_frame_checks()
        {
            var request = new NonTransactionMessage();
            request.SetPacketType(PacketType.REQ);
            request.SetVersion(FrameVersion.BelrotorV2);
            // A request with a function code and no data of its own.
            request.SetFunctionCode("0005");
            var activity = new DeviceInfo(new ScriptedModem(), "5.1");

            var frame = request.Build();
            activity.Analyze(frame, "", out _);

            // Length 13 (version, type, 7 data bytes, ETX, LRC), version 000, then function code
            // 0005 and the data length 004.
            Assert.Equal("013000", System.Text.Encoding.ASCII.GetString(frame, 1, 6));
            Assert.Equal("0005004", System.Text.Encoding.ASCII.GetString(frame, 8, 7));
            // Analyze records REQ from the built frame, so builder and checker agree on length,
            // ETX and LRC.
            Assert.Equal(PacketType.REQ, activity.State);
        }

        [Fact]
        public void A_field_set_again_replaces_the_one_before_and_a_short_field_counts_its_padding()
        {
            var message = new TransactionMessage();
            message.SetPacketType(PacketType.REQ).SetVersion(FrameVersion.Belrotor);
            message.SetSerialNo("SN0123456789ABCDEF");
            message.SetInvoiceNumber("INV1");
            message.SetOrderId("1");
            // Setting the order id twice keeps only the second value: the body ends with 22 and
            // holds no trace of 1.
            message.SetOrderId("22");

            var body = System.Text.Encoding.ASCII.GetString(message.GetFrame());
            // Cast to PcPosBaseMessage, GetFrame returns a separate short frame: STX, the three
            // ASCII digits 002, the byte 25 and ETX.
            var controlFrame = ((PcPosBaseMessage)message).GetFrame();

            Assert.Equal("INV1          \u001000222", body);
            Assert.Equal(new byte[] { 2, (byte)'0', (byte)'0', (byte)'2', 25, 3 }, controlFrame);
            // Length counts the declared width of 5, not the 2 characters of AB.
            Assert.Equal(5, new StringMessageBuilder("Field", 1, "AB", 5, System.Text.Encoding.ASCII).Length);
        }
    }
}
