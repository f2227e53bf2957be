using System.Text;

namespace Belrotor.PcPos.Core.MessageEngine
{
    internal class StringMessageBuilder : MessageBuilder
    {
        public string Data { get; set; }

        /// <summary>
        /// Predicted byte count: data at or over MaxLength counts as its own length. Shorter data
        /// counts MaxLength, as GetFrame pads it either side; e.g. "AB" with MaxLength 5 gives 5.
        /// </summary>
        public override int Length
        {
            get
            {
                // Throws if Data is null.
                if (this.Data.Length >= this.MaxLength) return this.Data.Length;
                return this.MaxLength;
            }
        }

        public bool IsPadRight { get; set; } = true;

        public char PadChar { get; set; } = ' ';


        public Encoding Encoding { get; set; } = Encoding.ASCII;
        public StringMessageBuilder()
        { }

        public StringMessageBuilder(string name, int order, string data, int length, Encoding encoding, bool isPadRight = true, char padChar = ' ')
        {
            Name = name;
            Order = order;
            Data = data;
            MaxLength = length;
            Encoding = encoding;
            IsPadRight = isPadRight;
            PadChar = padChar;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4} {5} {6}", Order, Name, MaxLength, Encoding, IsPadRight, PadChar, Data);
        }
    }
}
