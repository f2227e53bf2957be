/*
 * The byte that tells one frame kind from another.
 */
namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// The frame type byte.
    /// </summary>
    public enum PacketType : byte
    {
        Unknown = 0,
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        NAK = 0x15,
        ETB = 0x17,
        CAN = 0x18,
        /// <summary>
        /// REQ and RES are decimal, 0x19 and 0x1A.
        /// </summary>
        REQ = 25,
        RES = 26,
        INM = 0xF1
    }
}
