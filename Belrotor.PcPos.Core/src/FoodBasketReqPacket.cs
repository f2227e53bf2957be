/*
 * Builds a request carrying a 12-digit amount and parses the terminal's fixed-width ASCII reply
 * into a PosResult. Serialization appends the amount after the base class's frame. Deserialization
 * reads thirteen fixed-width fields in order, ending at char 108.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Belrotor.PcPos.Core
{
    public class FoodBasketReqPacket : PcPosPacketV1Base<PosResult>
    {

        #region Fields

        /// <summary>
        /// Starts empty, so an Amount never set reads as twelve '0' chars and serializes as NULs.
        /// </summary>
        private string _amount = "";

        #endregion

        #region Properties

        public override string DataLength
        {
            get
            {
                // "012": the data part is the 12-char amount.
                return (12).ToString().PadLeft((3), '0');
            }
        }

        public string Amount
        {
            get { return _amount.PadLeft(12, '0'); }
            // Shorter values are left-padded with '0'; longer ones are kept unchanged. A null
            // value throws NullReferenceException on .Length.
            set
            {
                if (value.Length < 12)
                    _amount = value.PadLeft(12, '0');
                else
                    _amount = value;
            }
        }


        #endregion

        #region Method

        public override Byte[] SerializeRequestData()
        {
            try
            {
                // The returned array is discarded; the amount is then appended to this.frame, and
                // the bytes of this.frame are returned.
                base.SerializeRequestData();

                Int64 amount = 0;
                // Example: "5000" becomes "000000005000" and is sent as 12 ASCII digits. A zero or
                // non-numeric amount, such as "abc", sends 12 NUL bytes instead.
                if (Int64.TryParse(this.Amount, out amount) && amount > 0)
                    this.frame.AddRange(Encoding.ASCII.GetBytes(this.Amount));
                else
                {
                    this.frame.AddRange(Encoding.ASCII.GetBytes(new string('\0', 12)));
                }

                return this.frame.ToArray();
            }
            catch (Exception)
            {


                throw;
            }

        }

        public override PosResult DeserializeResponseData(Byte[] response)
        {
            try
            {
                PosResult result = new PosResult();
                var chars = new List<Char>();

                // One char per byte, so the offsets below are byte offsets too.
                chars.AddRange(UTF8Encoding.ASCII.GetChars(response));

                int index = 0;
                // The first 7 chars, 4 then 3, are read into locals that are never used;
                // ResponseCode starts at offset 7.
                var shaparakTrackNo = new string(chars.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                var shaBankTraceNo = new string(chars.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;
                result.ResponseCode = new string(chars.GetRange(index, 2).ToArray()).TrimEnd('\0');
                index += 2;
                // Offsets are Amount 9, CardNo 21, ProcessingCode 37, TransactionNo 43, Rrn 49,
                // ApprovalCode 61, TerminalId 67, MerchantId 75, date 90 and time 100.
                result.Amount = new string(chars.GetRange(index, 12).ToArray()).TrimEnd('\0');
                index += 12;
                result.CardNo = new string(chars.GetRange(index, 16).ToArray()).TrimEnd('\0');
                index += 16;
                result.ProcessingCode = new string(chars.GetRange(index, 6).ToArray()).TrimEnd('\0');
                index += 6;
                result.TransactionNo = new string(chars.GetRange(index, 6).ToArray()).TrimEnd('\0');
                index += 6;
                result.Rrn = new string(chars.GetRange(index, 12).ToArray()).TrimEnd('\0');
                index += 12;
                result.ApprovalCode = new string(chars.GetRange(index, 6).ToArray()).TrimEnd('\0');
                index += 6;
                result.TerminalId = new string(chars.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
                result.MerchantId = new string(chars.GetRange(index, 15).ToArray()).TrimEnd('\0');
                index += 15;
                result.TransactionDate = new string(chars.GetRange(index, 10).ToArray()).TrimEnd('\0');
                index += 10;
                // The last field ends at 108, so a shorter reply throws ArgumentException from
                // GetRange, and the catch rethrows it; chars past 108 are ignored.
                result.TransactionTime = new string(chars.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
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
