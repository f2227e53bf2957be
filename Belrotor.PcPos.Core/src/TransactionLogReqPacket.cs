/*
 * Requests the terminal's transaction log and parses the reply into PosLogResult records. The
 * request payload after the base header is a two-character count (0 to 15) followed by the integer
 * value of TransactionType as decimal text, and DataLength is derived from those two lengths. The
 * reply is ASCII: a four-character response code, a three-digit length, then fixed-width records
 * read until the position reaches that length.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Belrotor.PcPos.Core
{
    public class TransactionLogReqPacket : PcPosPacketV1Base<List<PosLogResult>>
    {

        public TransactionLogReqPacket()
        {
            FunctionCode = FunctionCodeV1.TransactionReportReq;
        }

        #region Fields

        private string _count = "";
        /// <summary>
        /// Defaults to Successful when TransactionType is never set.
        /// </summary>
        private LogTransactionType _TransactionType = LogTransactionType.Successful;

        #endregion


        #region Properties

        public override string DataLength
        {
            get
            {
                // For Count "05" and a TransactionType whose value is one digit, the length is 2 +
                // 1 = 3, giving "003".
                int length = Count.Length + ((int)TransactionType).ToString().Length;
                return length.ToString().PadLeft(3, '0');
            }
        }

        /// <summary>
        /// Maximum value is 15
        /// </summary>
        public string Count
        {
            get
            {
                // An unset count yields two spaces.
                return _count.PadRight(2, ' ');
            }
            set
            {
                // Reset before validation, so a rejected value leaves "00" instead of the previous
                // count.
                _count = "00";
                int tmpVal = 0;
                try
                {
                    // Text that is not an integer, including null, throws InvalidCastException.
                    if (!Int32.TryParse(value, out tmpVal))
                        throw new InvalidCastException();
                    
                    if (tmpVal > 15)
                        throw new MaximumValueException("Maximum value exception occured, the max value is 15.", BelrotorErrorCodes.TransactionReportCount);
                    
                    // Negative numbers are sent as "00"; for example, "-3" becomes "00".
                    if (tmpVal < 0)
                        value = "00";
                    
                    // "7" becomes "07", but the parsed text itself is stored, so "007" stays three
                    // characters and DataLength follows it.
                    _count = value.PadLeft(2, '0');
                }
                catch
                {                    
                    throw;
                }
            }
        }

        public LogTransactionType TransactionType
        {
            get
            {
                return _TransactionType;
            }
            set
            {
                _TransactionType = value;
            }
        }
        #endregion


        #region Methods
        public override byte[] SerializeRequestData()
        {
            try
            {
                // The base call clears frame and writes the function code and data length; the
                // payload is then appended to that same list.
                base.SerializeRequestData();
                frame.AddRange(ASCIIEncoding.ASCII.GetBytes(Count));
                // The enum's integer value is sent as decimal text.
                string str_TrSt = ((int)this.TransactionType).ToString();
                frame.AddRange(ASCIIEncoding.ASCII.GetBytes(str_TrSt));


                return frame.ToArray();
            }
            catch (Exception)
            {
                
                throw;
            }
        }


        public override List<PosLogResult> DeserializeResponseData(byte[] pResponse)
        {
            try
            {
                List<PosLogResult> lstResponse = new List<PosLogResult>();
                List<char> chars = new List<char>();
                int currPos = 0;
                // ASCII decoding maps each byte to one character, so character offsets equal byte
                // offsets.
                chars.AddRange(Encoding.ASCII.GetChars(pResponse));
                string str_RespCode = new string(chars.GetRange(currPos, 4).ToArray()).TrimEnd('\0');
                currPos += 4;
                string str_respLength = new string(chars.GetRange(currPos, 3).ToArray()).TrimEnd('\0');
                currPos += 3;
                // Non-numeric length text throws FormatException.
                int respLength = Int32.Parse(str_respLength);
                try
                {

                    // respLength is compared with the absolute position, which includes the
                    // 7-character header. Each record is 60 characters (2+12+6+8+6+12+12+2). A
                    // partial trailing record makes GetRange throw.
                    while (currPos < respLength)
                    {
                        // For a declared length of 127, records begin at offsets 7 and 67 and the
                        // loop ends at 127 with two records. A length of 7 or less returns an
                        // empty list.
                        PosLogResult result = new PosLogResult();

                        result.TransactionType = new string(chars.GetRange(currPos, 2).ToArray()).TrimEnd('\0');
                        currPos += 2;

                        result.Amount = new string(chars.GetRange(currPos, 12).ToArray()).TrimEnd('\0');
                        currPos += 12;

                        result.TransactionNo = (new string(chars.GetRange(currPos, 6).ToArray()).TrimEnd('\0'));
                        currPos += 6;

                        result.TransactionDate = new string(chars.GetRange(currPos, 8).ToArray()).TrimEnd('\0');
                        currPos += 8;

                        result.TransactionTime = new string(chars.GetRange(currPos, 6).ToArray()).TrimEnd('\0');
                        currPos += 6;

                        result.CardNo = new string(chars.GetRange(currPos, 12).ToArray()).TrimEnd('\0');
                        currPos += 12;

                        result.Rrn = new string(chars.GetRange(currPos, 12).ToArray()).TrimEnd('\0');
                        currPos += 12;

                        result.ResponseCode = new string(chars.GetRange(currPos, 2).ToArray()).TrimEnd('\0');
                        currPos += 2;

                        lstResponse.Add(result);
                    }
                }
                catch
                {
                    throw;
                }


                return lstResponse;
            }
            catch (Exception)
            {

                throw;
            }

        }

        #endregion
    }
}
