/*
 * Builds the request frame for PC POS operations other than purchase transactions. The Set methods
 * each record a value and queue a field builder tagged with an order number. GetFrame adds a Data
 * Length field, sorts the fields and turns them into ASCII bytes. Body wraps that frame,
 * encrypting it with 3DES when the encrypted frame version is selected. Build then adds the
 * length, body and LRC to the base frame.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;

namespace Belrotor.PcPos.Core.MessageEngine
{
    internal class NonTransactionMessage : PcPosBaseMessage
    {
        public decimal Amount { get; private set; }
        public string OrderId { get; private set; }
        public string DllVersion { get; private set; }
        public string FunctionCode { get; private set; }
        /// <summary>
        /// Adds up the Length reported by every queued builder and pads the total to three digits.
        /// For example, a total of 27 gives "027".
        /// </summary>
        public string DataLength
        {
            get
            {
                int len = 0;
                items.ForEach(mb => len += mb.Length);
                return len.ToString().PadLeft(3, '0');
            }
        }
        public Dictionary<SearchParam, TLV> SearchData { get; private set; }
        public ReportParam ReportData { get; private set; }
        /// <summary>
        /// Holds field builders in the order they were added until GetFrame sorts them; the Set
        /// methods only append here.
        /// </summary>
        private readonly List<MessageBuilder> items = new List<MessageBuilder>();

        #region Override Properties

        /// <summary>
        /// Each read calls GetFrame, which changes items, so every read rebuilds the frame. Only
        /// REQ packets get a body; any other packet type gets an empty array.
        /// </summary>
        public override byte[] Body
        {
            get
            {
                try
                {
                    List<byte> body = new List<byte>();
                    if (PacketType != PacketType.REQ)
                        return body.ToArray();

                    body.AddRange(GetFrame());
                    if (Version.Equals(FrameVersion.BelrotorEncryption))
                    {
                        byte[] key = new byte[16];
                        // The plaintext is a three-digit ASCII length of the frame, then the
                        // frame, then its LRC. A 25-byte frame gives "025", then 25 bytes, then 1
                        // byte: 29 bytes, which zero padding fills out to 32 bytes of ciphertext.
                        List<byte> data = new List<byte>();
                        byte[] encryptionKey1 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        byte[] serialNo = Encoding.ASCII.GetBytes(SerialNo);
                        data.AddRange(Encoding.ASCII.GetBytes(body.ToArray().Length.ToString("000")));
                        data.AddRange(body);
                        data.Add(Utility.GetLRC(body.ToArray()));

                        // Each key byte is the low byte of the product of the fixed table byte and
                        // the matching serial number byte. SerialNo must therefore have at least
                        // 16 ASCII characters, or indexing throws and the catch below logs and
                        // rethrows.
                        for (int i = 0; i < 16; i++)
                            key[i] = (byte)(encryptionKey1[i] * serialNo[i]);

                        using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider()
                        {
                            Key = key,
                            Mode = CipherMode.ECB,
                            Padding = PaddingMode.Zeros,
                        })
                        using (var encryptor = des.CreateEncryptor())
                            return encryptor.TransformFinalBlock(data.ToArray(), 0, data.ToArray().Length);
                    }
                    else
                        return body.ToArray();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    throw;
                }
            }
        }

        #endregion
        #region Set Message Body
        internal NonTransactionMessage SetAmount(decimal amount)
        {
            Amount = amount;
            // Fills the decimal's text to 12 characters with leading zeros, so 1500 becomes
            // "000000001500".
            items.Add(new StringMessageBuilder("Amount", 4, amount.ToString(), 12, Encoding.ASCII, false, '0'));
            return this;
        }

        internal NonTransactionMessage SetOrderId(string orderId)
        {
            OrderId = orderId;
            StringBuilder orderBuilder = new StringBuilder();
            // Puts a two-digit length before the ID, so "AB123" becomes "05AB123". The field's max
            // length is its own length, so no padding is added.
            orderBuilder.Append(orderId.Length.ToString("D2"));
            orderBuilder.Append(orderId);

            items.Add(new StringMessageBuilder("OrderId", 5, orderBuilder.ToString(), orderBuilder.Length, Encoding.ASCII, false, '0'));
            return this;
        }

        internal NonTransactionMessage SetSearchParam(Dictionary<SearchParam, TLV> searchData)
        {
            // A null or empty dictionary is rejected. Entries with keys other than OrderId and Rrn
            // pass the null check but add no field.
            if (searchData == null || searchData.Count == 0)
                throw new PcPosBadInputException("Order ID is not valid.", BelrotorErrorCodes.InvalidParamData);

            int len = 0;
            foreach (var keyValue in searchData)
            {
                if (keyValue.Value == null)
                    throw new PcPosBadInputException(string.Format("{0} is not valid.", keyValue.Key), BelrotorErrorCodes.InvalidParamData);

                if (keyValue.Value.Length < 0)
                    throw new PcPosBadInputException(string.Format("{0} is not valid.", keyValue.Key), BelrotorErrorCodes.InvalidParamData);

                switch (keyValue.Key)
                {
                    case SearchParam.OrderId:
                        items.Add(new StringMessageBuilder("Order ID", 2, keyValue.Value.ToString(), 2, Encoding.ASCII, false, '0'));
                        len += keyValue.Value.Length;
                        break;
                    case SearchParam.Rrn:
                        items.Add(new StringMessageBuilder("RRN", 3, keyValue.Value.ToString(), 2, Encoding.ASCII, false, '0'));
                        len += keyValue.Value.Length;
                        break;
                }
            }
            SearchData = searchData;
            return this;
        }

        internal NonTransactionMessage SetReportData(ReportParam reportData)
        {
            // Counts above 13 are rejected and negative counts are set to zero. The caller's
            // ReportParam object is changed in that case.
            if (reportData.Count > 13)
                throw new MaximumValueException("Maximum value exception occurred, the max value is 15.", BelrotorErrorCodes.TransactionReportCount);

            if (reportData.Count < 0)
            {
                reportData.Count = 0;
            }

            ReportData = reportData;

            items.Add(new StringMessageBuilder("Report Count", 2, reportData.Count.ToString(), 2, Encoding.ASCII, false, '0'));
            // The transaction type is sent as its numeric enum value, padded on the right with
            // spaces to one character.
            items.Add(new StringMessageBuilder("Report Transaction Type", 3, ((int)reportData.ReportTransactionType).ToString(), 1, Encoding.ASCII, true, ' '));
            return this;
        }

        internal NonTransactionMessage SetFunctionCode(string functionCode)
        {
            FunctionCode = functionCode;
            items.Add(new StringMessageBuilder("Function Code", 0, functionCode, 4, Encoding.ASCII, false, '0'));
            return this;
        }

        internal NonTransactionMessage SetDllVersion(string value)
        {
            if (string.IsNullOrEmpty(value))
                return this;
            DllVersion = value;
            // Puts a two-digit length before the version, so "1.2" becomes "031.2". Null or empty
            // versions add no field.
            string ver = string.Format("{0:D2}{1}", value.Length, value);
            items.Add(new StringMessageBuilder("DLL Version", 6, ver, 3, Encoding.ASCII, false, '0'));
            return this;
        }
        #endregion
        #region Class Implementation
        public void Sort()
        {
            // A fresh StringMessageBuilder serves as the comparer that decides the order of the
            // fields.
            items.Sort(new StringMessageBuilder());
        }

        public byte[] GetFrame()
        {
            // Any Data Length field left by an earlier call is removed first. Repeated calls then
            // do not stack copies, and DataLength counts only the other fields.
            items.RemoveAll(mb => mb.Order == 1);
            items.Add(new StringMessageBuilder("Data Length", 1, DataLength, 3, Encoding.ASCII, false, '0'));
            Sort();
            List<byte> frame = new List<byte>();
            foreach (var mb in items)
            {
                if (mb is StringMessageBuilder)
                {
                    StringMessageBuilder smb = mb as StringMessageBuilder;
                    // String fields with null or empty data add no bytes. PadLeft and PadRight
                    // never shorten, so data longer than MaxLength goes out in full.
                    if (!string.IsNullOrEmpty(smb.Data))
                    {
                        byte[] packet = smb.IsPadRight ? Encoding.ASCII.GetBytes(smb.Data.PadRight(mb.MaxLength, smb.PadChar)) : Encoding.ASCII.GetBytes(smb.Data.PadLeft(mb.MaxLength, smb.PadChar));
                        frame.AddRange(packet);
                    }
                }
                else
                {
                    frame.AddRange((mb as ByteArrayMessageBuilder).Data);
                }
            }
            return frame.ToArray();
        }
        #endregion
        #region  INonTransactionMessage  & ITransactionMessage Implementation

        internal override byte[] Build()
        {
            byte[] body = Body;
            // The length is the sum of the fixed PDU part sizes plus the body length, and the body
            // length may include encryption padding.
            string messageLen = (FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.Footer + body.Length).ToString();
            AddToFrame(new StringMessageBuilder("Message Len", 1, messageLen, FramePduLen.Length, Encoding.ASCII, false, '0'));
            AddToFrame(new ByteArrayMessageBuilder("Message Body", 4, body, FramePduLen.Length));
            // The LRC covers the bytes that follow the header: the length, version, packet type
            // and body.
            byte lrc = Utility.GetLRC(GetFrameRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + body.Length));
            AddToFrame(new ByteArrayMessageBuilder("Message Lrc", 6, new byte[] { lrc }, FramePduLen.Lrc));
            return base.GetFrame();
        }
        #endregion
    }
}
