// STAND-IN, not part of the product: a small card terminal for machines that have none. It speaks
// the frames PcPos writes (STX, 3-digit length, 3-digit version, type byte, data, ETX, LRC) over
// TCP on 127.0.0.1, answers each request from what the request carried, keeps the transactions it
// answered for reports and searches, and can announce itself over UDP as terminals do.
//
//   mono TerminalStandIn.exe <port> <terminalId> <merchantId> <merchantName> <serialNo> [announcePort [answerDelay]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Belrotor.PcPos.Stubs
{
    public class TerminalStandIn
    {
        private const byte Stx = 0x02, Etx = 0x03, Eot = 0x04, Ack = 0x06, Nak = 0x15, Etb = 0x17, Can = 0x18,
            Req = 25, Res = 26, Inm = 0xF1;

        private readonly TcpListener _listener;
        private readonly List<Record> _answered = new List<Record>();
        private int _transactionNo;
        private volatile bool _running;

        public TerminalStandIn(int port, string terminalId, string merchantId, string merchantName, string serialNo)
        {
            Port = port;
            TerminalId = terminalId;
            MerchantId = merchantId;
            MerchantName = merchantName;
            SerialNo = serialNo;
            // Listens on the loopback address only, so only programs on the same machine can
            // connect. A real terminal is reached over the network at its own IP address.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get; }
        public string TerminalId { get; }
        public string MerchantId { get; }
        public string MerchantName { get; }
        public string SerialNo { get; }

        /// <summary>Card number of the next card "inserted"; card reads and sales use it.</summary>
        public string CardNo { get; set; } = "6037991234567890";

        /// <summary>How long the terminal "waits for the card" between its ACK and its answer.</summary>
        public int AnswerDelay { get; set; } = 200;

        public static void Main(string[] args)
        {
            var terminal = new TerminalStandIn(int.Parse(args[0]), args[1], args[2], args[3], args[4]);
            if (args.Length > 6)
            {
                terminal.AnswerDelay = int.Parse(args[6]);
            }
            terminal.Start();
            if (args.Length > 5)
            {
                terminal.Announce(int.Parse(args[5]));
            }
            Console.WriteLine("Terminal stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _running = true;
            _listener.Start();
            new Thread(() =>
            {
                while (_running)
                {
                    try
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                    catch (SocketException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
            _listener.Stop();
        }

        /// <summary>
        /// Sends "Header:MerchantName:IpAddress:Port:TerminalId:MerchantId:BrandModel" to
        /// 127.0.0.1:udpPort every half second.
        /// </summary>
        public void Announce(int udpPort)
        {
            var text = Encoding.UTF8.GetBytes(string.Join(":", "BELROTOR", MerchantName, "127.0.0.1", Port.ToString(),
                TerminalId, MerchantId, "StandIn"));
            new Thread(() =>
            {
                using (var udp = new UdpClient())
                {
                    while (_running)
                    {
                        udp.Send(text, text.Length, new IPEndPoint(IPAddress.Loopback, udpPort));
                        Thread.Sleep(500);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var frame = ReadFrame(stream);
                        if (frame == null)
                        {
                            return;
                        }
                        if (!frame.Valid)
                        {
                            Write(stream, Nak, new byte[0]);
                            continue;
                        }
                        switch (frame.Type)
                        {
                            case Inm:
                            case Can:
                            case Etb:
                                Write(stream, Ack, new byte[0]);
                                break;
                            case Eot:
                                // The PC ended the session.
                                return;
                            case Req:
                                var answer = Answer(frame);
                                if (answer == null)
                                {
                                    Write(stream, Nak, new byte[0]);
                                    break;
                                }
                                Write(stream, Ack, new byte[0]);
                                // A frame that comes in while the terminal waits (the PC's EOT)
                                // cancels the answer.
                                var waited = 0;
                                while (waited < AnswerDelay && client.Available == 0)
                                {
                                    Thread.Sleep(20);
                                    waited += 20;
                                }
                                if (client.Available == 0)
                                {
                                    Write(stream, Res, answer);
                                }
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private class Frame
        {
            public bool Valid;
            public string Version;
            public byte Type;
            public byte[] Data;
        }

        /// <summary>The next frame, null when the connection is closed.</summary>
        private static Frame ReadFrame(Stream stream)
        {
            int b;
            while ((b = stream.ReadByte()) != Stx)
            {
                if (b == -1)
                {
                    return null;
                }
            }
            var lengthDigits = ReadExactly(stream, 3);
            int length;
            if (lengthDigits == null || !int.TryParse(Encoding.ASCII.GetString(lengthDigits), out length) || length < 6)
            {
                return lengthDigits == null ? null : new Frame();
            }
            var rest = ReadExactly(stream, length);
            if (rest == null)
            {
                return null;
            }
            var checkedBytes = lengthDigits.Concat(rest.Take(length - 2)).ToArray();
            return new Frame
            {
                Valid = rest[length - 2] == Etx && rest[length - 1] == Lrc(checkedBytes),
                Version = Encoding.ASCII.GetString(rest, 0, 3),
                Type = rest[3],
                Data = rest.Skip(4).Take(length - 6).ToArray()
            };
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private static byte Lrc(IEnumerable<byte> bytes)
        {
            byte lrc = 0;
            foreach (var b in bytes)
            {
                lrc ^= b;
            }
            return (byte)(lrc ^ Etx);
        }

        private static void Write(Stream stream, byte type, byte[] data)
        {
            var frame = new List<byte> { Stx };
            frame.AddRange(Encoding.ASCII.GetBytes((data.Length + 6).ToString("000") + "001"));
            frame.Add(type);
            frame.AddRange(data);
            var lrc = Lrc(frame.Skip(1));
            frame.Add(Etx);
            frame.Add(lrc);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// Version 002 frames carry "LLL", the data and its LRC, 3DES-encrypted with a key made
        /// from the terminal's serial number, as PcPosMessage builds it.
        /// </summary>
        private byte[] Decrypt(byte[] data)
        {
            var serial = Encoding.ASCII.GetBytes(SerialNo);
            var key = new byte[16];
            for (var i = 0; i < 16; i++)
            {
                key[i] = (byte)((i + 1) * serial[i]);
            }
            var des = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.Zeros };
            var plain = des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            return plain.Skip(3).Take(int.Parse(Encoding.ASCII.GetString(plain, 0, 3))).ToArray();
        }

        private class Record
        {
            public string Type, Amount, OrderId, TransactionNo, Date, Time, Card, Rrn, ResponseCode;
        }

        /// <summary>The answer to a request, null for one the terminal can't read.</summary>
        private byte[] Answer(Frame frame)
        {
            var data = frame.Version == "002" ? Decrypt(frame.Data) : frame.Data;
            var text = Encoding.ASCII.GetString(data);
            if (text.Length >= 38 && text.Substring(27, 4) == "0200")
            {
                return SaleAnswer(data, text);
            }
            if (text.Length < 7)
            {
                return null;
            }
            switch (text.Substring(0, 4))
            {
                case "0001":
                    return Encoding.ASCII.GetBytes(Rows("0002", Last(text), false, false));
                case "0013":
                    return Encoding.ASCII.GetBytes(Rows("0014", Last(text), true, false));
                case "0015":
                    var criteria = Tlvs(text, 7);
                    var wanted = criteria.Take(Math.Max(criteria.Count - 1, 1)).ToList();
                    return Encoding.ASCII.GetBytes(Rows("0016", _answered.Where(r => wanted.Contains(r.OrderId) || wanted.Contains(r.Rrn)).ToList(), true, true));
                case "0003":
                    var cardInfo = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(CardNo))).Replace("-", "");
                    return Encoding.ASCII.GetBytes(WithLength("0004", cardInfo + TerminalId.PadLeft(8) + MerchantId.PadLeft(15) + CardNo.Substring(0, 6) + CardNo.Substring(CardNo.Length - 6)));
                case "0005":
                    var device = string.Join(":", "BELROTOR", MerchantName, "127.0.0.1", Port.ToString(), TerminalId, MerchantId, "StandIn");
                    return Encoding.UTF8.GetBytes("0006" + Encoding.UTF8.GetByteCount(device).ToString("000") + device);
                case "0007":
                    var commodity = Answered("07", text.Substring(7, 12), Tlvs(text, 19).FirstOrDefault() ?? "");
                    return Encoding.ASCII.GetBytes("0008000" + commodity.ResponseCode + commodity.Amount.PadLeft(12, '0') + CardNo + "000000"
                        + commodity.TransactionNo + commodity.Rrn + "123456" + TerminalId.PadLeft(8) + MerchantId.PadLeft(15)
                        + commodity.Date + commodity.Time);
                case "0009":
                    var food = Answered("09", text.Substring(7, 12), "");
                    return Encoding.Unicode.GetBytes("0010000" + food.ResponseCode + food.Amount.PadLeft(12, '0') + CardNo + "000000"
                        + food.TransactionNo + food.Rrn + "123456" + TerminalId.PadLeft(8) + MerchantId.PadLeft(15)
                        + PersianDate(DateTime.ParseExact(food.Date + food.Time, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
                default:
                    return null;
            }
        }

        /// <summary>
        /// A sale request: amount (13), invoice (10), function code (4), message type (4),
        /// processing code (6), a bitmap byte, then the fields its bits name, each behind a 3-digit
        /// length (2 BCD bytes for a multi sale id). The answer is UTF-16 text.
        /// </summary>
        private byte[] SaleAnswer(byte[] data, string text)
        {
            var amount = text.Substring(0, 13).TrimEnd('\0', ' ');
            var processingCode = text.Substring(31, 6);
            var bitmap = data[37];
            var index = 38;
            var orderId = "";
            var multiAccount = "";
            for (var bit = 0; bit < 8; bit++)
            {
                if ((bitmap & (1 << bit)) == 0)
                {
                    continue;
                }
                int length;
                if (int.TryParse(text.Substring(index, 3), out length))
                {
                    index += 3;
                }
                else
                {
                    length = (data[index] >> 4) * 1000 + (data[index] & 0x0F) * 100 + (data[index + 1] >> 4) * 10 + (data[index + 1] & 0x0F);
                    index += 2;
                }
                if (bit == 0)
                {
                    multiAccount = text.Substring(index, length);
                }
                if (bit == 4)
                {
                    orderId = text.Substring(index, length);
                }
                index += length;
            }
            var record = Answered("00", amount, orderId);
            var answer = new StringBuilder();
            answer.Append(record.ResponseCode.PadRight(4, '\0'));
            answer.Append(amount.PadRight(13, '\0'));
            answer.Append(CardNo.PadRight(17, '\0'));
            answer.Append(processingCode.PadRight(7, '\0'));
            answer.Append(record.TransactionNo.PadRight(7, '\0'));
            answer.Append(new string('\0', 6 + 8));
            answer.Append(record.Rrn.PadRight(13, '\0'));
            answer.Append("123456".PadRight(7, '\0'));
            answer.Append(TerminalId.PadRight(9, '\0'));
            answer.Append(MerchantId.PadRight(16, '\0'));
            // The optional field shows the account split the terminal was given.
            answer.Append(multiAccount.PadRight(30, '\0').Substring(0, 30));
            return Encoding.Unicode.GetBytes(answer.ToString());
        }

        /// <summary>
        /// Keeps an answered transaction; its type is "00" for a sale, or the last two digits of
        /// the basket request's function code.
        /// </summary>
        private Record Answered(string type, string amount, string orderId)
        {
            lock (_answered)
            {
                var now = DateTime.Now;
                var number = ++_transactionNo;
                // Every transaction is recorded as approved with response code 00, for the card in
                // CardNo, whatever the amount. A real terminal reads the card presented and can
                // decline.
                var record = new Record
                {
                    Type = type,
                    Amount = amount.TrimStart('0'),
                    OrderId = orderId,
                    TransactionNo = number.ToString("000000"),
                    Date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    Time = now.ToString("HHmmss", CultureInfo.InvariantCulture),
                    Card = CardNo.Substring(0, 6) + CardNo.Substring(CardNo.Length - 6),
                    Rrn = now.ToString("yyMMdd", CultureInfo.InvariantCulture) + number.ToString("000000"),
                    ResponseCode = "00"
                };
                _answered.Add(record);
                return record;
            }
        }

        /// <summary>"LL" + data fields from the given position on.</summary>
        private static List<string> Tlvs(string text, int index)
        {
            var fields = new List<string>();
            int length;
            while (index + 2 <= text.Length && int.TryParse(text.Substring(index, 2), out length) && index + 2 + length <= text.Length)
            {
                fields.Add(text.Substring(index + 2, length));
                index += 2 + length;
            }
            return fields;
        }

        /// <summary>The last answered transactions, as many as the report request's count asks.</summary>
        private List<Record> Last(string text)
        {
            int count;
            int.TryParse(text.Substring(7, 2), out count);
            lock (_answered)
            {
                return count <= 0 ? _answered.ToList() : _answered.Skip(Math.Max(0, _answered.Count - count)).ToList();
            }
        }

        /// <summary>Report rows behind the function code and a length that counts the whole text.</summary>
        private string Rows(string functionCode, List<Record> records, bool withOrderId, bool withCard)
        {
            var rows = new StringBuilder();
            foreach (var r in records)
            {
                var row = r.Type + r.Amount.PadLeft(12, '0') + r.TransactionNo + r.Date + r.Time + r.Card + r.Rrn + r.ResponseCode
                          + (withOrderId ? r.OrderId.Length.ToString("00") + r.OrderId : "")
                          + (withCard ? CardNo.PadRight(16) + TerminalId.PadLeft(8) + MerchantId.PadLeft(15) : "");
                if (rows.Length + row.Length + 7 > 999)
                {
                    break;
                }
                rows.Append(row);
            }
            return functionCode + (rows.Length + 7).ToString("000") + rows;
        }

        /// <summary>Persian date and time as "yyyy/MM/ddHH:mm:ss", as the food-safety answer carries them.</summary>
        private static string PersianDate(DateTime time)
        {
            var calendar = new PersianCalendar();
            return string.Format("{0:0000}/{1:00}/{2:00}", calendar.GetYear(time), calendar.GetMonth(time), calendar.GetDayOfMonth(time))
                   + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string WithLength(string functionCode, string data)
        {
            return functionCode + data.Length.ToString("000") + data;
        }
    }
}
