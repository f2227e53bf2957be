namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// The frame type byte. The older packet classes spell some of them differently; those names
    /// are aliases of the same bytes.
    /// </summary>
    public enum PacketType : byte
    {
        Unknown = 0,
        Unkonwn = Unknown,
        Stx = 0x02,
        Etx = 0x03,
        EOT = 0x04,
        Eot = EOT,
        ENQ = 0x05,
        ACK = 0x06,
        Ack = ACK,
        NAK = 0x15,
        Nack = NAK,
        ETB = 0x17,
        CAN = 0x18,
        REQ = 25,
        Request = REQ,
        RES = 26,
        Response = RES,
        INM = 0xF1,
        Inm = INM
    }
}
