/*
 * Length-prefixed text value. Data and ToString give the text's length, formatted with
 * LengthFormat (four digits by default), followed by the text, or an empty string when the text is
 * null; "AB" with "D2" gives "02AB".
 */
namespace Belrotor.PcPos.Core
{
    internal class TLV
    {
        public string RawData { get; private set; }
        public int Length => RawData != null ? RawData.Length : 0;
        public string Data => RawData != null ? Length.ToString(LengthFormat) + RawData : "";
        public string LengthFormat { get; private set; } = "D4";

        public TLV(string rawData, string lengthFormat = "D4")
        {
            RawData = rawData;
            LengthFormat = lengthFormat;
        }

        public override string ToString()
        {
            return RawData != null ? Length.ToString(LengthFormat) + RawData : "";
        }

        /// <summary>
        /// With extraBytes at zero the length stays unchanged, so the output equals Data for
        /// non-null text. A null RawData throws here instead of giving an empty string.
        /// </summary>
        public string ToBcdString()
        {
            const int extraBytes = 0;
            int len = RawData.Length;
            len = extraBytes == 0 ? len : len + 1;
            return len.ToString(LengthFormat) + RawData;
        }
    }
}
