/*
 * Builds the request that asks the terminal for card information and parses the terminal's
 * fixed-width ASCII reply into a PosCardInfoResult. The request carries no data of its own, so
 * serialization is left to the base class. The reply is read field by field at fixed offsets, and
 * two of its fields are optional.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Belrotor.PcPos.Core
{
    public class CardInfoReqPacket : PcPosPacketV1Base<PosCardInfoResult>
    {

        #region Constractor

        public CardInfoReqPacket()
            : base()
        {
            // Set after base() has run, so this value is the one the base class sees when it
            // serializes.
            base.FunctionCode = FunctionCodeV1.CardInfoReq;
        }

        #endregion

        #region Properties

        /// <summary>
        /// طول فریم
        /// </summary>
        public override string DataLength
        {
            get
            {
                // Yields "000": the request carries no data after the header.
                return (0).ToString().PadLeft(3, '0');
            }
        }

        #endregion

        #region Method

        public override Byte[] SerializeRequestData()
        {
            try
            {
                return base.SerializeRequestData();
            }
            catch (Exception)
            {
                throw;
            }

        }

        public override PosCardInfoResult DeserializeResponseData(Byte[] response)
        {
            try
            {

                PosCardInfoResult result = new PosCardInfoResult();
                var chars = new List<char>();
                // ASCII decoding gives one char per byte, so char offsets match byte offsets;
                // bytes above 127 decode as '?'.
                chars.AddRange(System.Text.UTF8Encoding.ASCII.GetChars(response));


                int index = 0;
                // The first 4 + 3 chars are read only to move the index forward; their values are
                // not used.
                var responseCode = new string(chars.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                var processLength = new string(chars.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;

                // TrimEnd('\0') drops NUL padding, so a field filled only with NULs comes out as
                // an empty string.
                result.CardInfo = new string(chars.GetRange(index, 64).ToArray()).TrimEnd('\0');
                index += 64;
                result.TerminalId = new string(chars.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
                // Index is 79 here. Merchant and card fields are read only when more than 2 chars
                // remain past it. For example, an 81-char reply gives count 79, which is not
                // greater than 79, so both fields are left empty.
                var count = chars.Count - 2;

                if (count > index)
                {
                    // Reads up to index 106, so a reply of 82 to 107 chars makes GetRange throw
                    // ArgumentException, which the catch rethrows.
                    result.MerchantId = new string(chars.GetRange(index, 15).ToArray()).TrimEnd('\0');
                    index += 15;
                    result.CardNo = new string(chars.GetRange(index, 12).ToArray()).TrimEnd('\0');
                    index += 12;
                }
                else
                {
                    result.MerchantId = string.Empty;
                    result.CardNo = string.Empty;
                }
                return result;

            }
            catch (Exception)
            {

                throw;
            }
        }

        #endregion

    }
}
