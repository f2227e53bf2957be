/*
 * Exposes to COM clients the identity a terminal reports about itself, copied from a PosDevice:
 * header, merchant name, IP address and port, terminal and merchant ids, and brand and model.
 * Unlike the other result classes, it has no status code or order id.
 */
#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;

#endregion

namespace PcPosActivex
{
    [ComVisible(true)]
    [Guid("462D209B-A033-4FF5-A6EF-4C4A1AA08F95")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosDeviceInfo")]
    public class PcPosDeviceInfo : IPcPosDeviceInfo
    {
        public string Header { get; set; }

        public string MerchantName { get; set; }

        public string IpAddress { get; set; }

        /// <summary>
        /// The port stays the string the device gave; it is not parsed to a number.
        /// </summary>
        public string Port { get; set; }

        public string TerminalId { get; set; }

        public string MerchantId { get; set; }

        public string BrandModel { get; set; }

        public PcPosDeviceInfo()
        {
        }

        /// <summary>
        /// A terminal that did not answer gives no device, and every field stays empty.
        /// </summary>
        public PcPosDeviceInfo(PosDevice device)
        {
            // The properties keep their default value of null, not empty strings.
            if (device == null)
            {
                return;
            }
            Header = device.Header;
            MerchantName = device.MerchantName;
            IpAddress = device.IpAddress;
            Port = device.Port;
            TerminalId = device.TerminalId;
            MerchantId = device.MerchantId;
            BrandModel = device.BrandModel;
        }
    }
}
