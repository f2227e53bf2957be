namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Control bytes as PcPosActivity.Analyze compares them with the received frame.
    /// </summary>
    internal static class ByteSign
    {
        public const byte STX = 0x02;
        public const byte REQ = 0x02;
        public const byte ETX = 0x03;
        public const byte LRC = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte UNK = 0xF1;
    }
}
