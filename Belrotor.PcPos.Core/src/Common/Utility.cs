namespace Belrotor.PcPos.Core.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>
    /// The helpers the frame, activity and service classes share besides those in
    /// Utility.Messages.cs: logging, frame checksums, Persian dates, BCD, and the call to the bank's
    /// web service.
    /// </summary>
    public static partial class Utility
    {
        public static void LogPcPos(this Exception exception)
        {
            Logger.Error(exception);
        }

        /// <summary>
        /// Writes one time-stamped line to the given log file.
        /// </summary>
        public static void LogPcPos(string message, StreamWriter writer)
        {
            writer.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message);
        }

        public static string ErrorMessage(ErrorType errorType)
        {
            return ErrorMessage((int)errorType);
        }

        /// <summary>
        /// XOR of every byte, with ETX folded in at the end, as PcPosMessage.CalLrc computes it.
        /// </summary>
        public static byte GetLRC(byte[] buffer)
        {
            byte lrc = 0;
            foreach (var b in buffer)
            {
                lrc ^= b;
            }
            return (byte)(lrc ^ 0x03);
        }

        /// <summary>
        /// The bytes from the first one that fails the predicate on, e.g. a frame from its STX.
        /// </summary>
        public static byte[] SkipWhile(this byte[] buffer, Func<byte, bool> predicate)
        {
            var index = 0;
            while (index < buffer.Length && predicate(buffer[index]))
            {
                index++;
            }
            var rest = new byte[buffer.Length - index];
            Array.Copy(buffer, index, rest, 0, rest.Length);
            return rest;
        }

        public static string GetPersianPcDate()
        {
            return GetPersianPcDate(DateTime.Now);
        }

        /// <summary>
        /// The Persian calendar date as yyyy/MM/dd.
        /// </summary>
        public static string GetPersianPcDate(DateTime dateTime)
        {
            var calendar = new PersianCalendar();
            return string.Format("{0:0000}/{1:00}/{2:00}", calendar.GetYear(dateTime), calendar.GetMonth(dateTime),
                calendar.GetDayOfMonth(dateTime));
        }

        public static string GetPersianPcTime()
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A terminal date of yyyyMMdd as a Persian date; anything else is returned as it came.
        /// </summary>
        public static string ToPersianDate(this string date)
        {
            DateTime dateTime;
            return DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
                ? GetPersianPcDate(dateTime)
                : date;
        }

        /// <summary>
        /// Reads the terminal's time, eight 16-bit values in the order year, month, day of week,
        /// day, hour, minute, second, millisecond.
        /// </summary>
        public static PosDateTime GetPersianPosDate(short[] systemTime)
        {
            var dateTime = new DateTime(systemTime[0], systemTime[1], systemTime[3], systemTime[4], systemTime[5], systemTime[6]);
            return new PosDateTime(GetPersianPcDate(dateTime), dateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Little-endian pairs of bytes as 16-bit values; an odd last byte is dropped.
        /// </summary>
        public static short[] ByteArrayToInt16Array(byte[] buffer)
        {
            var values = new short[buffer.Length / 2];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = BitConverter.ToInt16(buffer, i * 2);
            }
            return values;
        }

        public static byte[] ComputeHashOfFile(string fileName)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(fileName))
            {
                return md5.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Packs a digit string two digits a byte. An odd length is padded with a '0' on the left,
        /// or on the right when padRight is set: "123" gives 0x01 0x23.
        /// </summary>
        public static byte[] ConvertToBinaryCodedDecimal(bool padRight, string digits)
        {
            if (digits.Length % 2 != 0)
            {
                digits = padRight ? digits + "0" : "0" + digits;
            }
            var bcd = new byte[digits.Length / 2];
            for (var i = 0; i < bcd.Length; i++)
            {
                bcd[i] = (byte)(((digits[i * 2] - '0') & 0x0F) << 4 | ((digits[i * 2 + 1] - '0') & 0x0F));
            }
            return bcd;
        }

        /// <summary>
        /// The EnumDescription text of an enumeration value, or null when it has none.
        /// </summary>
        public static string GetEnumDescription(object value)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return null;
            }
            var attributes = field.GetCustomAttributes(typeof(EnumDescription), false);
            return attributes.Length > 0 ? ((EnumDescription)attributes[0]).Text : null;
        }

        /// <summary>
        /// Reads bytes up to a line feed, which ends a serial reply, until the timeout passes or
        /// the operation is cancelled. Returns the number of bytes read.
        /// </summary>
        public static int ReadDataLine(Stream stream, out byte[] buffer, JobCancellationTokenSource cancel, int timeout)
        {
            var received = new List<byte>();
            var deadline = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < deadline && (cancel == null || !cancel.IsCancellationRequested))
            {
                var value = stream.ReadByte();
                if (value == -1 || value == 10)
                {
                    break;
                }
                received.Add((byte)value);
            }
            buffer = received.ToArray();
            return buffer.Length;
        }

        /// <summary>
        /// POSTs a JSON body to the bank's web service and reads its JSON answer as T.
        /// </summary>
        public static T RequestPcPosWebService<T>(string url, string jsonBody)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var answer = client.UploadString(url, "POST", jsonBody);
                return JsonConvert.DeserializeObject<T>(answer);
            }
        }

        public static bool ValidateIpAddress(string ipAddress)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(ipAddress) && ipAddress.Split('.').Length == 4 &&
                   IPAddress.TryParse(ipAddress, out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
