/*
 * Builds the request for the FoodSafetyReq function, which carries a 12-digit amount, and parses
 * the reply into a PosResult. Serialization appends the amount after the base frame, and the reply
 * is read as thirteen fixed-width ASCII fields ending at char 108.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Belrotor.PcPos.Core
{
    public class FoodSafetyReqPacket : PcPosPacketV1Base<PosResult>
    {

        public override string DataLength
        {
            get
            {
                // "012" matches the single 12-char amount appended in SerializeRequestData.
                return (12).ToString().PadLeft((3), '0');
            }
        }

        public FoodSafetyReqPacket()
        {
            // Runs after the implicit base() call, so the base class serializes this function
            // code.
            this.FunctionCode = FunctionCodeV1.FoodSafetyReq;
        }

        public string Amount
        {
            get { return _amount.PadLeft(12, '0'); }
            // Pads values shorter than 12 chars with leading '0'; longer values are stored
            // unchanged; null throws NullReferenceException.
            set
            {
                if (value.Length < 12)
                    _amount = value.PadLeft(12, '0');
                else
                    _amount = value;
            }
        }
        /// <summary>
        /// Empty by default, so an unset Amount reads as "000000000000" and is sent as NUL bytes.
        /// </summary>
        private string _amount = "";


        public override Byte[] SerializeRequestData()
        {
            try
            {
                // Only its effect on this.frame matters here; its return value is dropped before
                // the amount is appended.
                base.SerializeRequestData();

                Int64 amount = 0;
                // Only a value that parses as a positive Int64 is sent as digits. For example,
                // "250" goes out as "000000000250", while "0" or "x" becomes 12 NUL bytes.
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

                chars.AddRange(UTF8Encoding.ASCII.GetChars(response));

                int index = 0;
                // The 4-char and 3-char leading fields only advance the index to 7, where
                // ResponseCode begins.
                var shaparakTrackNo = new string(chars.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                var shaBankTraceNo = new string(chars.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;
                result.ResponseCode = new string(chars.GetRange(index, 2).ToArray()).TrimEnd('\0');
                index += 2;
                // The fields follow at offsets 9, 21, 37, 43, 49, 61, 67, 75, 90 and 100, ending
                // at char 108.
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
                // A reply shorter than 108 chars makes GetRange throw ArgumentException, which is
                // rethrown; extra trailing chars are not read.
                result.TransactionTime = new string(chars.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
                return result;

            }
            catch (Exception)
            {

                throw;
            }
        }


    }
}
