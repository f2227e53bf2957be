/*
 * Builds a POS request from fixed-width text fields plus up to eight optional fields, and parses a
 * fixed-layout response into a PosResult. Setting any OptN property stores a length-prefixed value
 * and sets that field's bit in the public BitMap byte. SerializeRequestData writes the header
 * fields, the bitmap and every flagged optional field, then clears BitMap, so optional fields must
 * be set again before the next serialization if they are to be sent. DeSerializeResponseData reads
 * UTF-16 text at fixed offsets and substitutes the PC's date and time when the response's date
 * area is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    public class PcPosPacket
    {
        /// <summary>
        /// Backing fields start empty, so unset header fields serialize as padding only: 13 NULs
        /// for the amount and spaces for the others. Empty optional fields carry no length prefix.
        /// </summary>
        string amount = "";
        string invoiceNumber = "";
        string functionCode = "";
        string messageType = "";
        string processingCode = "";
        string opt1 = "";
        string opt2 = "";
        string opt3 = "";
        string opt4 = "";
        string opt5 = "";
        string opt6 = "";
        string opt7 = "";
        string opt8 = "";
        /// <summary>
        /// Caps the number written into an optional field's three-digit length prefix; 999 is the
        /// largest value three digits hold.
        /// </summary>
        private const int OPTIONAL_FIELD_LENGTH = 999;

        public PcPosPacket()
        {
        }
        public byte PacketType { get; set; }
        /// <summary>
        /// Values shorter than 13 characters are stored as given and returned padded with NULs to
        /// 13, so "5000" goes out as "5000" plus nine NULs. Values of 13 or more characters stay
        /// whole, since PadRight never truncates, and they widen the serialized header. A null
        /// value throws on Length.
        /// </summary>
        public string Amount
        {
            get
            {
                return amount.PadRight(13, '\0');
            }
            set
            {
                if (value.Length < 13)
                    amount = value;
                else
                    amount = value.PadRight(13, '\0'); 
            }
        }

        /// <summary>
        /// Padded with spaces to 10 characters on both set and get. A longer value stays whole and
        /// shifts every later field in the frame.
        /// </summary>
        public string InvoiceNumber
        {
            get
            {
                return invoiceNumber.PadRight(10, ' ');
            }
            set
            {
                invoiceNumber = value.PadRight(10, ' ');
            }
        }
        /// <summary>
        /// Same rule as InvoiceNumber with width 4; MessageType also uses 4 and ProcessingCode uses
        /// 6.
        /// </summary>
        public string FunctionCode
        {
            get
            {
                return functionCode.PadRight(4, ' ');
            }
            set
            {
                functionCode = value.PadRight(4, ' ');
            }
        }
        public string MessageType
        {
            get
            {
                return messageType.PadRight(4, ' ');
            }
            set
            {
                messageType = value.PadRight(4, ' ');
            }
        }
        public string ProcessingCode
        {
            get
            {
                return processingCode.PadRight(6, ' ');
            }
            set
            {
                processingCode = value.PadRight(6, ' ');
            }
        }
        /// <summary>
        /// Stores the value behind a three-digit length prefix and sets bit 0 of BitMap, so "ABC"
        /// becomes "003ABC". The prefix is capped at 999 but the whole value is still appended, so
        /// a 1200-character value is stored as "999" followed by all 1200 characters. The getter
        /// returns the prefixed form, not the raw value.
        /// </summary>
        public string Opt1
        {
            get
            {
                return opt1;
            }
            set
            {
                try
                {
                    opt1 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;                    
                    BitMap = (byte)(BitMap | 1);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Opt2 through Opt8 repeat Opt1's encoding, each setting the next BitMap bit: 2, 4, 8, 16,
        /// 32, 64 and 128.
        /// </summary>
        public string Opt2
        {
            get
            {
                return opt2;
            }
            set
            {
                try
                {
                    opt2 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 2);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt3
        {
            get
            {
                return opt3;
            }
            set
            {
                try
                {
                    opt3 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 4);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt4
        {
            get
            {
                return opt4;
            }
            set
            {
                try
                {
                    opt4 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 8);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt5
        {
            get
            {
                return opt5;
            }
            set
            {
                try
                {
                    opt5 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 16);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt6
        {
            get
            {
                return opt6;
            }
            set
            {
                try
                {
                    opt6 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 32);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt7
        {
            get
            {
                return opt7;
            }
            set
            {
                try
                {
                    opt7 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 64);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }
        public string Opt8
        {
            get
            {
                return opt8;
            }
            set
            {
                try
                {
                    opt8 = ((value.Length <= OPTIONAL_FIELD_LENGTH) ? value.Length : OPTIONAL_FIELD_LENGTH).ToString().PadLeft(3, '0') + value;
                    BitMap = (byte)(BitMap | 128);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }


        /// <summary>
        /// Emits ASCII bytes in a fixed order: Amount, InvoiceNumber, FunctionCode, MessageType,
        /// ProcessingCode, the BitMap byte, then each flagged optional field. With default widths
        /// the header is 13+10+4+4+6 = 37 bytes, so the bitmap is byte 37. ASCII encoding replaces
        /// any non-ASCII character with '?'.
        /// </summary>
        public byte[] SerializeRequestData()
        {
            try
            {
                List<byte> requestBytes = new List<byte>();
                // amount
                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Amount));

                // invoice number
                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(InvoiceNumber));

                // function code
                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(FunctionCode));

                // message type
                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(MessageType));

                // processing code
                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(ProcessingCode));

                // Optional field bit map 
                requestBytes.Add(BitMap);

                //optional fields
                for (int i = 0; i < 8; i++)
                {
                    // Scanning bits 0 to 7 emits optional fields in Opt1-to-Opt8 order, whatever
                    // order they were set in. For BitMap 5 (bits 0 and 2), Opt1 and then Opt3
                    // follow the bitmap byte.
                    if ((BitMap & (1 << i)) != 0)
                    {
                        switch (i)
                        {
                            case 0:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt1));
                                break;
                            case 1:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt2));
                                break;
                            case 2:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt3));
                                break;
                            case 3:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt4));
                                break;
                            case 4:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt5));
                                break;
                            case 5:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt6));
                                break;
                            case 6:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt7));
                                break;
                            case 7:
                                requestBytes.AddRange(ASCIIEncoding.ASCII.GetBytes(Opt8));
                                break;
                            default:
                                break;
                        }
                    }
                }
                // BitMap field reset
                BitMap = 0;
                // Because BitMap was just cleared, a second call without setting any OptN sends
                // bitmap 0 and no optional fields, even though the opt strings keep their last
                // values.
                return requestBytes.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes the response as UTF-16 little-endian, two bytes per character, and reads fields
        /// at fixed character offsets, trimming trailing NULs but not spaces. The layout is:
        /// response code 0-3, amount 4-16, card number 17-33, processing code 34-40, transaction
        /// number 41-47, six skipped characters, date area 54-61, Rrn 62-74, approval code 75-81,
        /// terminal id 82-90, merchant id 91-106, optional field 107-136. A response shorter than
        /// 137 characters (274 bytes) makes GetRange throw ArgumentException.
        /// </summary>
        public PosResult DeSerializeResponseData(byte[] response)
        {
            try
            {
                PosResult result = new PosResult();

                List<char> chars = new List<char>();
                chars.AddRange(Encoding.Unicode.GetChars(response));
                int pos = 0;
                result.ResponseCode = new string(chars.GetRange(pos, 4).ToArray()).TrimEnd('\0');
                pos += 4;
                result.Amount = new string(chars.GetRange(pos, 13).ToArray()).TrimEnd('\0');
                pos += 13;
                result.CardNo = new string(chars.GetRange(pos, 17).ToArray()).TrimEnd('\0');
                pos += 17;
                result.ProcessingCode = new string(chars.GetRange(pos, 7).ToArray()).TrimEnd('\0');
                pos += 7;
                result.TransactionNo = new string(chars.GetRange(pos, 7).ToArray()).TrimEnd('\0');
                pos += 7;

                byte[] dataByte = new byte[16];
                // Skips six characters, moving the position from 48 to 54.
                pos += 6;

                // A date area holding only NULs falls back to Utility's PC date and time.
                if (new string(chars.GetRange(pos, 8).ToArray()).Trim('\0').Length == 0)
                {
                    result.TransactionDate = Utility.GetPersianPcDate();
                    result.TransactionTime = Utility.GetPersianPcTime();
                }
                else
                {
                    // The raw 16 bytes are copied from byte offset pos*2 = 108, since each decoded
                    // character spans two bytes, then converted by Utility.ByteArrayToInt16Array
                    // before GetPersianPosDate.
                    Array.Copy(response, pos * 2, dataByte, 0, 16);
                    var persianTimeObj = Utility.GetPersianPosDate(Utility.ByteArrayToInt16Array(dataByte));
                    result.TransactionDate = persianTimeObj.Date;
                    result.TransactionTime = persianTimeObj.Time;
                }
                // Advances past the 8-character date area in both branches.
                pos += 8;
                result.Rrn = new string(chars.GetRange(pos, 13).ToArray()).TrimEnd('\0');
                pos += 13;
                result.ApprovalCode = new string(chars.GetRange(pos, 7).ToArray()).TrimEnd('\0');
                pos += 7;
                result.TerminalId = new string(chars.GetRange(pos, 9).ToArray()).TrimEnd('\0');
                pos += 9;
                result.MerchantId = new string(chars.GetRange(pos, 16).ToArray()).TrimEnd('\0');
                pos += 16;
                result.OptionalField = new string(chars.GetRange(pos, 30).ToArray()).TrimEnd('\0');
                pos += 30;

                return result;
            }
            catch (Exception)
            {

                throw;
            }


        }

        /// <summary>
        /// Public, and reset by every SerializeRequestData call. Assigning it directly makes
        /// serialization emit whichever OptN strings its bits select; an unset optional field holds
        /// an empty string and adds no bytes.
        /// </summary>
        public byte BitMap;


    }
}
