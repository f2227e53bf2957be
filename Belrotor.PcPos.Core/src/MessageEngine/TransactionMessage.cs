/*
 * Builds the byte body of a PC-POS transaction request and wraps it in the outer frame. Each
 * setter stores its value in a property and registers a builder tagged with an Order slot: invoice
 * number at 1, function code at 2, message type at 3, processing code at 4, the bitmap at 5, and
 * optional fields at 6–13. The amount's builder is tagged 0. GetFrame sorts the builders and joins
 * their bytes. Body returns that as it is, or with a length prefix, an LRC and Triple-DES
 * encryption, depending on Version, and returns nothing for packets that are not requests. Build
 * then places the body into the base frame together with a total length and its own LRC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core.MessageEngine
{
    internal class TransactionMessage : PcPosBaseMessage
    {
        /// <summary>
        /// Largest value written into the three-digit length prefix of an optional field.
        /// </summary>
        private const int OptionalFieldLength = 999;
        /// <summary>
        /// One presence bit per optional field: bit 0 for Order 6 up to bit 7 for Order 13. Each
        /// optional setter sets or clears its bit and then re-adds the single-byte builder at Order
        /// 5, so the frame always carries the latest value.
        /// </summary>
        private byte BitMap;
        private readonly List<MessageBuilder> transactionItems = new List<MessageBuilder>();
        public virtual string ProcessingCode { get; private set; }= string.Empty;
        public virtual string InvoiceNumber { get; private set; } = string.Empty;
        public virtual string FunctionCode { get; private set; } = string.Empty;
        public virtual string MessageType { get; private set; } = string.Empty;
        public virtual string Field1 { get; private set; } = string.Empty;
        public virtual string Field2 { get; private set; } = string.Empty;
        public virtual string Field3 { get; private set; } = string.Empty;
        public virtual string Field4 { get; private set; } = string.Empty;
        public virtual string Field5 { get; private set; } = string.Empty;
        public virtual string Field6 { get; private set; } = string.Empty;

        public virtual string Field7 { get; private set; } = string.Empty;
        public virtual string Field8 { get; private set; } = string.Empty;
        /// <summary>
        /// Invoice number and function code are registered as empty values so their fixed-width
        /// slots are always present; the ASCII padding later fills them with spaces.
        /// </summary>
        public TransactionMessage()
        {
            SetInvoiceNumber("");
            SetFunctionCode("");
        }

        public TransactionMessage(IModem modem) : base(modem)
        {
            SetInvoiceNumber("");
            SetFunctionCode("");
        }

        /// <summary>
        /// Orders the builders using StringMessageBuilder as the comparer. GetFrame calls this
        /// before it joins anything, so the order in which setters are called does not matter.
        /// </summary>
        public void Sort()
        {
            transactionItems.Sort(new StringMessageBuilder());
        }

        /// <summary>
        /// Only ASCII builders are padded to MaxLength, left or right depending on IsPadRight.
        /// Other encodings emit their raw bytes with no padding. Builders with null Data are
        /// skipped, and any builder that is not a StringMessageBuilder is read as a
        /// ByteArrayMessageBuilder. PadLeft and PadRight never shorten text, so a value longer than
        /// MaxLength goes out in full.
        /// </summary>
        public byte[] GetFrame()
        {
            Sort();
            var frame = new List<byte>();
            foreach (MessageBuilder item in transactionItems)
            {
                if (item is StringMessageBuilder)
                {
                    var builder = item as StringMessageBuilder;
                    if (builder.Data == null) continue;
                    byte[] b;
                    if (builder.Encoding == Encoding.UTF8)
                    {
                        b = builder.Encoding.GetBytes(builder.Data);
                    }
                    else if (builder.Encoding == Encoding.Unicode)
                    {
                        b = builder.Encoding.GetBytes(builder.Data);
                    }
                    else if (builder.Encoding == Encoding.ASCII)
                    {
                        b = builder.IsPadRight
                                ? Encoding.ASCII.GetBytes(builder.Data.PadRight(item.MaxLength, builder.PadChar))
                                : Encoding.ASCII.GetBytes(builder.Data.PadLeft(item.MaxLength, builder.PadChar));
                    }
                    else
                    {
                        b = builder.Encoding.GetBytes(builder.Data);
                    }
                    frame.AddRange(b);
                }
                else
                {
                    frame.AddRange((item as ByteArrayMessageBuilder).Data);
                }
            }
            return frame.ToArray();
        }

        public override byte[] Body
        {
            get
            {
                try
                {
                    var frame = new List<byte>();
                    // Packets that are not requests get an empty body.
                    if (PacketType != PacketType.REQ)
                        return frame.ToArray();
                    frame.AddRange(GetFrame());
                    // Encrypted layout: three ASCII digits giving the plain frame's length, then
                    // the frame, then the frame's LRC. The whole block is then 3DES-encrypted with
                    // zero padding up to a multiple of 8 bytes. For example, a 40-byte frame
                    // becomes "040" + 40 bytes + 1 LRC byte = 44 bytes, which is padded to 48
                    // before encryption.
                    if (Version.Equals(FrameVersion.BelrotorEncryption))
                    {
                        byte[] key = new byte[16];
                        var finalFrame = new List<byte>();
                        byte[] encryptionKey1 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        byte[] serialNo = Encoding.ASCII.GetBytes(SerialNo);
                        finalFrame.AddRange(Encoding.ASCII.GetBytes(frame.ToArray().Length.ToString("000")));
                        finalFrame.AddRange(frame);
                        finalFrame.Add(Utility.GetLRC(frame.ToArray()));
                        // Each key byte is the product of the matching bytes of the two arrays,
                        // cut down to 8 bits. This needs SerialNo to have at least 16 ASCII
                        // characters; a shorter one throws IndexOutOfRangeException, which is
                        // logged and rethrown.
                        for (var i = 0; i < 16; i++)
                        {
                            key[i] = (byte)(encryptionKey1[i] * serialNo[i]);
                        }
                        using (var des = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.Zeros })
                        using (var encryptor = des.CreateEncryptor())
                            return encryptor.
                  TransformFinalBlock(finalFrame.ToArray(), 0, finalFrame.ToArray().Length);
                    }
                    else
                    {
                        return frame.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Logged here and then rethrown with its original stack trace, so Build and
                    // its callers still see the failure.
                    Logger.Error(ex);
                    throw;
                }
            }
        }

        public decimal Amount { get; private set; }
        internal TransactionMessage SetAmount(decimal amount)
        {
            Amount = amount;
            // Right-padded with NUL characters to 13 ASCII characters; for example, 15000 gives
            // "15000" followed by 8 NULs. The old amount builder is not removed first, so a second
            // call adds a second amount field.
            transactionItems.Add(new StringMessageBuilder("Amount", 0, amount.ToString(), 13, Encoding.ASCII, true, '\0'));
            return this;
        }

        internal TransactionMessage SetInvoiceNumber(string invoiceNumber)
        {
            InvoiceNumber = invoiceNumber;
            // Removing the old builder at this slot first means repeated calls replace the invoice
            // number instead of adding another one.
            transactionItems.RemoveAll(mb => mb.Order == 1);
            transactionItems.Add(new StringMessageBuilder("InvoiceNumber", 1, invoiceNumber, 10, Encoding.ASCII, true, ' '));
            return this;
        }

        internal TransactionMessage SetFunctionCode(string functionCode)
        {
            FunctionCode = functionCode;
            transactionItems.RemoveAll(mb => mb.Order == 2);
            transactionItems.Add(new StringMessageBuilder("Function Code", 2, functionCode, 4, Encoding.ASCII, true, ' '));
            return this;
        }


        internal TransactionMessage SetMessageType(string messageType)
        {
            MessageType = messageType;
            // Unlike invoice number and function code, this does not remove an earlier builder, so
            // calling it twice puts both values into the frame. SetProcessingCode behaves the same
            // way.
            transactionItems.Add(new StringMessageBuilder("Message Type", 3, messageType, 4, Encoding.ASCII, true, ' '));
            return this;
        }


        internal TransactionMessage SetProcessingCode(string processingCode)
        {
            ProcessingCode = processingCode;
            transactionItems.Add(new StringMessageBuilder("Processing Code", 4, processingCode, 6, Encoding.ASCII, true, ' '));
            return this;
        }

        /// <summary>
        /// Optional field pattern shared by the setters that follow. A non-empty value is stored as
        /// a three-digit length followed by the value. For example, "IR12" becomes "004IR12", and
        /// since PadLeft(3,'0') never shortens, the whole string is sent. A null or empty value
        /// clears the bit and removes the slot. A value longer than 999 characters still gets the
        /// prefix "999" while the full value is appended.
        /// </summary>
        internal TransactionMessage SetMultiAccount(string multiAccount)
        {
            if (string.IsNullOrEmpty(multiAccount))
            {
                Field1 = string.Empty;
                // Clears only bit 0; for example, the mask for bit 0 is 0xFE, so a bitmap of 0x03
                // becomes 0x02.
                BitMap &= unchecked((byte)~(1 << 0));
                transactionItems.RemoveAll(mb => mb.Order == 6);
            }
            else
            {
                Field1 =
                    (multiAccount.Length <= OptionalFieldLength ? multiAccount.Length : OptionalFieldLength).ToString()
                            .PadLeft(3, '0') + multiAccount;
                BitMap |= 1 << 0;
                transactionItems.RemoveAll(mb => mb.Order == 6);
                transactionItems.Add(new StringMessageBuilder("Multi-Iban", 6, Field1, 3, Encoding.ASCII, false, '0'));
            }

            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetSaleId(string saleId)
        {
            if (string.IsNullOrEmpty(saleId))
            {
                Field2 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 1));
                transactionItems.RemoveAll(mb => mb.Order == 7);
            }
            else
            {
                Field2 =
                    (saleId.Length <= OptionalFieldLength ? saleId.Length : OptionalFieldLength).ToString()
                            .PadLeft(3, '0') + saleId;
                BitMap |= 1 << 1;
                transactionItems.RemoveAll(mb => mb.Order == 7);
                transactionItems.Add(new StringMessageBuilder("Sale Id", 7, Field2, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }
        /// <summary>
        /// BCD variant of the sale id, sharing Order 7 and bit 1 with the string SetSaleId and
        /// SetFixedDuty, so whichever of these is called last decides the field. This variant does
        /// not update Field2. The three-digit length of the BCD bytes is itself BCD-encoded in
        /// front of the data.
        /// </summary>
        internal TransactionMessage SetSaleId(SaleIdProvider bcdSaleId)
        {
            if (bcdSaleId == null || bcdSaleId.Count <= 0)
            {
                BitMap &= unchecked((byte)~(1 << 1));
                transactionItems.RemoveAll(mb => mb.Order == 7);
            }
            else
            {
                BitMap |= 1 << 1;
                var data = bcdSaleId.ToBcd();
                var finalData = new List<byte>(Utility.ConvertToBinaryCodedDecimal(false, (data.Length <= OptionalFieldLength ? data.Length : OptionalFieldLength).ToString().PadLeft(3, '0')));
                finalData.AddRange(data);
                transactionItems.RemoveAll(mb => mb.Order == 7);
                transactionItems.Add(new ByteArrayMessageBuilder("Multi Sale Id", 7, finalData.ToArray(), 3));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        /// <summary>
        /// Accepts providerId 1–999, serviceCode 1–9999 and count 1–999; anything outside these
        /// ranges clears the field. For example, (12, 345, 6) formats to "0120345006", which has 10
        /// characters and so becomes Field2 "0100120345006".
        /// </summary>
        internal TransactionMessage SetFixedDuty(int providerId, int serviceCode, int count)
        {
            if (providerId  <= 0 || serviceCode <= 0 || count <= 0
                || providerId > OptionalFieldLength || serviceCode > 9999 || count > OptionalFieldLength)
            {
                Field2 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 1));
                transactionItems.RemoveAll(mb => mb.Order == 7);
            }
            else
            {
                var serviceInfo = string.Format("{0:D3}{1:D4}{2:D3}", providerId
                    , serviceCode, count);
                Field2 =
                    (serviceInfo.Length <= OptionalFieldLength ? serviceInfo.Length : OptionalFieldLength).ToString()
                            .PadLeft(3, '0') + serviceInfo;

                BitMap |= 1 << 1;
                transactionItems.RemoveAll(mb => mb.Order == 7);
                transactionItems.Add(new StringMessageBuilder("Fixed Duty", 7, Field2, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetBillInfo(string billInfo)
        {
            // Has no effect unless the processing code is exactly "170000", so SetProcessingCode
            // has to be called first or the bill info is dropped without any error.
            if (ProcessingCode != 170000.ToString())
                return this;
            if (string.IsNullOrEmpty(billInfo))
            {
                Field3 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 2));
                transactionItems.RemoveAll(mb => mb.Order == 8);
            }
            else
            {
                Field3 =
                    (billInfo.Length <= OptionalFieldLength ? billInfo.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + billInfo;
                BitMap |= 1 << 2;
                transactionItems.RemoveAll(mb => mb.Order == 8);
                transactionItems.Add(new StringMessageBuilder("Bill Info", 8, Field3, 3, Encoding.ASCII, false, '0'));
            }

            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetCardInfo(string cardInfo)
        {
            if (string.IsNullOrEmpty(cardInfo))
            {
                Field4 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 3));
                transactionItems.RemoveAll(mb => mb.Order == 9);
            }
            else
            {
                Field4 =
                    (cardInfo.Length <= OptionalFieldLength ? cardInfo.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + cardInfo;
                BitMap |= 1 << 3;
                transactionItems.RemoveAll(mb => mb.Order == 9);
                transactionItems.Add(new StringMessageBuilder("Card Info", 9, Field4, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetOrderId(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
            {
                Field5 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 4));
                transactionItems.RemoveAll(mb => mb.Order == 10);
            }
            else
            {
                Field5 =
                    (orderId.Length <= OptionalFieldLength ? orderId.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + orderId;
                BitMap |= 1 << 4;
                transactionItems.RemoveAll(mb => mb.Order == 10);
                transactionItems.Add(new StringMessageBuilder("Order Id", 10, Field5, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }
        internal TransactionMessage SetAdvertisement(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Field6 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 5));
                transactionItems.RemoveAll(mb => mb.Order == 11);
            }
            else
            {
                Field6 =
                    (value.Length <= OptionalFieldLength ? value.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + value;
                BitMap |= (1 << 5);
                transactionItems.RemoveAll(mb => mb.Order == 11);
                // Encoded with code page 1256 instead of ASCII, so GetFrame writes the encoded
                // bytes with no padding. The length prefix counts characters, not bytes.
                transactionItems.Add(new StringMessageBuilder("Advertisement",
                    11, Field6, 3, Encoding.GetEncoding(1256), false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetField7(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Field7 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 6));
                transactionItems.RemoveAll(mb => mb.Order == 12);
            }
            else
            {
                Field7 =
                    (value.Length <= OptionalFieldLength ? value.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + value;
                BitMap |= 1 << 6;
                transactionItems.RemoveAll(mb => mb.Order == 12);
                transactionItems.Add(new StringMessageBuilder("Field 7", 12, Field7, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }

        internal TransactionMessage SetDllVersion(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Field8 = string.Empty;
                BitMap &= unchecked((byte)~(1 << 7));
                transactionItems.RemoveAll(mb => mb.Order == 13);
            }
            else
            {
                Field8 =
                    (value.Length <= OptionalFieldLength ? value.Length : OptionalFieldLength).ToString().
                            PadLeft(3, '0') + value;
                BitMap |= 1 << 7;
                transactionItems.RemoveAll(mb => mb.Order == 13);
                transactionItems.Add(new StringMessageBuilder("Field 8", 13, Field8, 3, Encoding.ASCII, false, '0'));
            }
            transactionItems.RemoveAll(mb => mb.Order == 5);
            transactionItems.Add(new ByteArrayMessageBuilder("BitMap", 5, new byte[] { BitMap }, 1));
            return this;
        }
        /// <summary>
        /// Reads Body once, which sorts, builds and possibly encrypts the request. The length added
        /// at slot 1 is the body length plus the fixed sizes of version, LRC and two footers. The
        /// LRC covers the frame from the header offset through the length, version, packet type and
        /// body, so it has to be added after the length and body builders are in place.
        /// </summary>
        internal override byte[] Build()
        {
            var message = Body;
            var frameLen = FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer + FramePduLen.Footer + message.Length;
            var length = frameLen.ToString();

            AddToFrame(new StringMessageBuilder("Message Len", 1, length, FramePduLen.Length, Encoding.ASCII, false, '0'));
            AddToFrame(new ByteArrayMessageBuilder("Message Body", 4, message, FramePduLen.Length));
            byte lrc = Utility.GetLRC(GetFrameRange(FramePduLen.Header
                , FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + message.Length));
            AddToFrame(new ByteArrayMessageBuilder("Message Lrc", 6, new[] { lrc }, FramePduLen.Lrc));
            return base.GetFrame();
        }

    }
}
