/*
 * Assembles a message frame from ordered parts and hands it to a modem or a transaction. The
 * constructor seeds one-byte start and end markers, SetPacketType and SetVersion add header parts,
 * and AddToFrame adds further parts. GetFrame, GetFrameLength and GetFrameRange each sort the
 * parts by Order, then serialize them the same way: byte-array parts are copied as they are, and
 * string parts are padded to MaxLength and ASCII-encoded. The static Build helpers return a
 * TransactionMessage whose packet type and version are already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Belrotor.PcPos.Core.MessageEngine
{
    internal abstract class PcPosBaseMessage
    {
        /// <summary>
        /// Set only by the IModem constructor and used by Send, so a message made with the
        /// parameterless constructor has no modem to send through.
        /// </summary>
        private readonly IModem modem;
        /// <summary>
        /// Frame parts in insertion order; each serializing method sorts this list in place by
        /// Order first, so parts may be added in any sequence.
        /// </summary>
        private readonly List<MessageBuilder> items = new List<MessageBuilder>();
        
        
        /// <summary>
        /// STX at order 0 and ETX at order 5 bracket the parts whose orders fall between them, such
        /// as the version at 2 and the message type at 3.
        /// </summary>
        public PcPosBaseMessage()
        {
            items.Add(new ByteArrayMessageBuilder("STX", 0, new byte[] { 0x02 }, FramePduLen.Header));
            items.Add(new ByteArrayMessageBuilder("ETX", 5, new byte[] { 0x03 }, FramePduLen.Footer));
        }

        public PcPosBaseMessage(IModem modem):this()
        {
            this.modem = modem;
        }



        public PacketType PacketType { get; private set; }

        public FrameVersion Version { get; private set; }

        public string SerialNo { get; private set; }

        public abstract byte[] Body { get; }

        internal abstract byte[] Build();

        /// <summary>
        /// Adds the packet type as a single byte at order 3, cast from the enum value, and returns
        /// this so that SetVersion can be chained.
        /// </summary>
        internal PcPosBaseMessage SetPacketType(PacketType type)
        {
            this.PacketType = type;
            this.items.Add(new ByteArrayMessageBuilder("Message Type", 3, new byte[] { (byte)this.PacketType }, FramePduLen.Header));
            return this;
        }

        internal PcPosBaseMessage SetVersion(FrameVersion version)
        {
            this.Version = version;
            // Version is written as its numeric value ("d"), left-padded with '0' to the version
            // field width. A version set earlier is replaced.
            this.items.RemoveAll(mb => mb.Order == 2);
            this.items.Add(new StringMessageBuilder("Message Version", 2, Version.ToString("d"), FramePduLen.Version, Encoding.ASCII, false, '0'));

            return this;

        }

        internal PcPosBaseMessage SetSerialNo(string serialNo)
        {
            SerialNo = serialNo;
            // A null or empty serial number leaves the current version as it is; any other value
            // forces the encryption version.
            if (string.IsNullOrEmpty(serialNo) == false)
            {
                // SetVersion replaces the version item at order 2.
                this.SetVersion(FrameVersion.BelrotorEncryption);
            }
            return this;
        }



        /// <summary>
        /// List.Contains uses MessageBuilder.Equals, which compares only Order, so a part whose
        /// Order is already present is dropped rather than replacing the existing one.
        /// </summary>
        public void AddToFrame(MessageBuilder msg)
        {
            if (!items.Contains(msg))
                items.Add(msg);
        }

        public void Sort()
        {
            // The comparer's own fields are ignored, since Compare reads only the Order of its two
            // arguments, so a blank StringMessageBuilder can order parts of every type.
            items.Sort(new StringMessageBuilder());
        }

        public byte[] GetFrame()
        {
            Sort();
            List<byte> all = new List<byte>();
            foreach (var it in items)
            {
                if (it is StringMessageBuilder)
                {
                    var it1 = it as StringMessageBuilder;
                    if (it1.Data != null)
                    {
                        // Padding only widens and never cuts: "AB" with MaxLength 5 and right
                        // padding gives "AB   ", five bytes, while longer data passes through at
                        // full length. String parts with null Data add nothing here.
                        var val = it1.IsPadRight? 
                                    Encoding.ASCII.GetBytes(it1.Data.PadRight(it.MaxLength, it1.PadChar))
                                    : Encoding.ASCII.GetBytes(it1.Data.PadLeft(it.MaxLength, it1.PadChar));

                        all.AddRange(val);
                    }
                }
                else
                {
                    // Byte-array parts are appended as they are, and their MaxLength is not used.
                    all.AddRange((it as ByteArrayMessageBuilder).Data);
                }

            }

            return all.ToArray();

        }

        /// <summary>
        /// Repeats GetFrame's serialization and sums the byte counts; for example STX, a two-byte
        /// version, one type byte and ETX give 5.
        /// </summary>
        public int GetFrameLength()
        {
            Sort();
            int i = 0;
            foreach (var it in items)
            {
                if (it is StringMessageBuilder)
                {
                    var it1 = it as StringMessageBuilder;
                    var val =  it1.IsPadRight? 
                                Encoding.ASCII.GetBytes(it1.Data.PadRight(it.MaxLength, it1.PadChar))
                                : Encoding.ASCII.GetBytes(it1.Data.PadLeft(it.MaxLength, it1.PadChar));

                    i+= val.Length;
                }
                else
                {
                    i+=(it as ByteArrayMessageBuilder).Data.Length;
                }

            }

            return i;

        }


        /// <summary>
        /// Builds the whole frame, then returns count bytes starting at index; List.GetRange throws
        /// if either is negative or the range runs past the end of the frame.
        /// </summary>
        public byte[] GetFrameRange(int index, int count)
        {

            Sort();
            List<byte> all = new List<byte>();
            foreach (var it in items)
            {
                if (it is StringMessageBuilder)
                {
                    var it1 = it as StringMessageBuilder;
                    var val =  it1.IsPadRight? 
                                Encoding.ASCII.GetBytes(it1.Data.PadRight(it.MaxLength, it1.PadChar))
                                : Encoding.ASCII.GetBytes(it1.Data.PadLeft(it.MaxLength, it1.PadChar));

                    all.AddRange(val);
                   
                }
                else
                {

                    all.AddRange((it as ByteArrayMessageBuilder).Data);
                }

            }

            return all.GetRange(index,count).ToArray();

        }



        internal void Send()
        {

            this.modem.Send(this);
        }

        /// <summary>
        /// The transaction carries out the exchange with this message and reports its status
        /// through pcPosStatusCode; the returned bytes come straight from it.
        /// </summary>
        internal byte[] Transmit<T>(PcPosActivity<T> transaction, string orderId, out int pcPosStatusCode)
        {
            return transaction.Transmit(this, orderId, out pcPosStatusCode);

        }


        /// <summary>
        /// Each Build helper makes a TransactionMessage bound to the modem and sets its packet type
        /// and version, with the version defaulting to Belrotor.
        /// </summary>
        internal static TransactionMessage BuildINM(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {

            TransactionMessage msg = new TransactionMessage(modem);
            msg.SetPacketType(PacketType.INM).SetVersion(frameVersion);
            return msg;
        }


        internal static TransactionMessage BuildACK(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {
            TransactionMessage msg = new TransactionMessage(modem);

            msg.SetPacketType(PacketType.ACK).SetVersion(frameVersion);
            return msg;

        }

        internal static TransactionMessage BuildNAK(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {
            TransactionMessage msg = new TransactionMessage(modem);

            msg.SetPacketType(PacketType.NAK).SetVersion(frameVersion);
            return msg;
        }

        internal static TransactionMessage BuildEOT(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {
            TransactionMessage msg = new TransactionMessage(modem);

            msg.SetPacketType(PacketType.EOT).SetVersion(frameVersion);
            return msg;

        }

        internal static TransactionMessage BuildCAN(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {
            TransactionMessage msg = new TransactionMessage(modem);

            msg.SetPacketType(PacketType.CAN).SetVersion(frameVersion);
            return msg;
        }

        internal static TransactionMessage BuildETX(IModem modem, FrameVersion frameVersion = FrameVersion.Belrotor)
        {
            TransactionMessage msg = new TransactionMessage(modem);


            msg.SetPacketType(PacketType.ETB).SetVersion(frameVersion);
            return msg;
        }
    }
}
