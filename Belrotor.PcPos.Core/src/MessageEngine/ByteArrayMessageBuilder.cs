/*
 * Holds a frame part as raw bytes that are written out as they are, with no padding. Length is the
 * array's own length, and MaxLength is only stored and printed by ToString.
 */
namespace Belrotor.PcPos.Core.MessageEngine
{
    internal class ByteArrayMessageBuilder : MessageBuilder
    {
        public byte[] Data { get; set; }

        public override int Length
        {
            get
            {
                return this.Data.Length;
            }
        }

        public ByteArrayMessageBuilder()
        { }

        public ByteArrayMessageBuilder(string name, int order, byte[] data, int maxLength)
        {
            Name = name;
            Order = order;
            Data = data;
            MaxLength = maxLength;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", Order, Name, MaxLength, Data);
        }
    }
}
