/*
 * Requests device information with an empty payload and fills a PosDevice from the reply by
 * reflection. The reply is decoded as UTF-8: a four-character response code, a three-character
 * length, then colon-separated values. These values are assigned in order to the properties that
 * GetProperties returns; extra values are dropped, and every property filled must accept a string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Belrotor.PcPos.Core
{
    public class PosDeviceInfoReq : PcPosPacketV1Base<PosDevice>
    {
        public override string DataLength
        {
            get
            {
                // Always "000", since the request is only the function code and this length.
                return 0.ToString().PadLeft(3, '0');
            }
        }

        public PosDeviceInfoReq()
        {
            FunctionCode = FunctionCodeV1.PosDeviceInfoReq;
        }
        public override byte[] SerializeRequestData()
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

        public override PosDevice DeserializeResponseData(byte[] response)
        {
            try
            {
                PosDevice device = new PosDevice();
                List<char> chars = new List<char>();
                chars.AddRange(Encoding.UTF8.GetChars(response));
                int pos = 0;
                string respCode = new string(chars.GetRange(pos, 4).ToArray()).TrimEnd('\0');
                pos += 4;
                string respLen = new string(chars.GetRange(pos, 3).ToArray()).TrimEnd('\0');
                pos += 3;
                int respLength;
                // Non-numeric length text leaves respLength at 0, so the payload is empty and the
                // first property receives an empty string.
                Int32.TryParse(respLen, out respLength);

                int splitLength = respLength;
                for (int i = pos; i < pos + respLength; i++)
                {   
                    // Each character with a code above 256 inside the declared span shortens the
                    // slice by one; positions past the decoded text are ignored.
                    if(i<chars.Count && chars.GetRange(i,1)[0] > 256)
                        splitLength--;
                }
                var items = new string(chars.GetRange(pos, splitLength).ToArray()).TrimEnd('\0').Split(':').GetEnumerator();
                foreach (var item in device.GetType().GetProperties())
                {
                    if(!items.MoveNext())
                        break;
                    item.SetValue(device, items.Current ?? "127.0.0.1", null);
                }                

                return device;
            }
            catch (Exception)
            {

                throw;
            }



        }
    }
}
