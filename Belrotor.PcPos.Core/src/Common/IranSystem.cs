/*
 * Converts between Unicode strings and a single-byte Persian code page using two lookup tables
 * that the static constructor builds once. ByteToChar maps each byte to a char, keeping bytes
 * 0–127 as themselves and taking 128–255 from a fixed code list. CharToByte inverts that mapping
 * for GetBytes. GetString and GetBytes read only these tables, while MSMWin2Dos and Dos2MSMWin
 * pass their work to separate converter classes.
 */
using System.Linq;
using System.Text;
using System.IO;

namespace Belrotor.PcPos.Core.Common
{
    public static class IranSystem
    {
        /// <summary>
        /// Indexed by byte value and filled once by InitializeData.
        /// </summary>
        private static char[] ByteToChar;
        /// <summary>
        /// Two-level inverse of ByteToChar: the outer index is a char's high byte, and the inner
        /// 256-entry array, created only for high bytes that occur, is indexed by the low byte and
        /// holds the source byte.
        /// </summary>
        private static byte[][] CharToByte;
        static IranSystem()
        {
            InitializeData();
        }
        

        public static string MSMWin2Dos(string unicodeData)
        {
            ConvertWindowsPersianToDos cnv = new ConvertWindowsPersianToDos();
            return cnv.Get_Unicode_To_IranSystem(unicodeData);
        }

        public static string Dos2MSMWin(string unicodeData)
        {
            return ConvertDosToWindowsPersian.UnicodeFrom(TextEncoding.Arabic1256, unicodeData);
        }

        private static void InitializeData()
        {
            // Holds exactly 128 entries, one for each byte from 128 to 255 in order.
            int[] intCodes = 
            {
                1776,1777,1778,1779,1780,1781,1782,1783,1784,1785,
                1548,1600,1567,65153,65163,1569,65165,65166,65167,
                65169,64342,64344,65173,65175,65177,65179,65181,65183,
                64378,64380,65185,65187,65189,65191,1583,1584,1585,
                1586,1688,65201,65203,65205,65207,65209,65211,65213,
                65215,1591,9617,9618,9619,9474,9508,9569,9570,9558,
                9557,9571,9553,9559,9565,9564,9563,9488,9492,9524,
                9516,9500,9472,9532,9566,9567,9562,9556,9577,9574,
                9568,9552,9580,9575,9576,9572,9573,9561,9560,9554,
                9555,9579,9578,9496,9484,9608,9604,9612,9616,9600,
                1592,65225,65226,65228,65227,65229,65230,65232,65231,
                65233,65235,65237,65239,64398,64400,64402,64404,65245,
                65275,65247,65249,65251,65253,65255,1608,65257,65260,
                65259,64509,64508,64510,160
            };
            ByteToChar = new char[256];
            for (int i = 0; i < 128; i++)
                ByteToChar[i] = (char)i;
            for (int i = 128; i < 256; i++)
                ByteToChar[i] = (char)intCodes[i - 128];
            CharToByte = new byte[256][];
            for (int i = 0; i < 256; i++)
            {
                char val = ByteToChar[i];
                // Splitting the char lets the inverse fit in a few small arrays; for example, byte
                // 128 maps to char 1776 (0x06F0), so CharToByte[6][0xF0] becomes 128.
                int lowByte = val & 0xFF;
                int highByte = (val >> 8) & 0xFF;
                byte[] sBytes = CharToByte[highByte];
                if (sBytes == null)
                {
                    sBytes = new byte[256];
                    CharToByte[highByte] = sBytes;
                }
                sBytes[lowByte] = (byte)i;
            }
        }

        /// <summary>
        /// Converts Iran System encoding to UNICODE
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string GetString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte bt in bytes)
            {
                sb.Append(ByteToChar[bt]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts UNICODE to Iran System encoding
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] GetBytes(string str)
        {
            var result = new MemoryStream();
            foreach (var chr in str)
            {
                var highByte = (chr >> 8) & 0xFF;
                var sBytes = CharToByte[highByte];
                byte sbyte_ = 0;
                if (sBytes != null)
                {
                    int lowByte = chr & 0xFF;
                    sbyte_ = sBytes[lowByte];
                }
                // Zero means either that no entry exists or that the char is NUL itself; both are
                // written as 255, which GetString later decodes as char 160.
                if (sbyte_ == 0)
                    sbyte_ = 255;

                result.WriteByte(sbyte_);
            }
            return result.ToArray();
        }
    }
}
