/*
 * Reply describing a terminal, filled from a PosDevice. The copying constructor takes seven
 * fields. DeviceType, OrderId, PcPosStatusCode and ResponseCode are not read from the device and
 * keep their defaults unless the caller sets them.
 */
using System.Runtime.Serialization;
using Belrotor.PcPos.Core;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// What the terminal reports about itself.
    /// </summary>
    [DataContract]
    public class PosDeviceInfoResponse : PcPosResponse
    {
        public PosDeviceInfoResponse()
        {
        }

        public PosDeviceInfoResponse(PosDevice device)
        {
            // A null device yields a reply with every field at its default instead of throwing.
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

        /// <summary>
        /// Set by neither constructor; only a caller fills it.
        /// </summary>
        [DataMember] public string DeviceType { get; set; }
        [DataMember] public string Header { get; set; }
        [DataMember] public string MerchantName { get; set; }
        [DataMember] public string IpAddress { get; set; }
        [DataMember] public string Port { get; set; }
        [DataMember] public string TerminalId { get; set; }
        [DataMember] public string MerchantId { get; set; }
        [DataMember] public string BrandModel { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public int PcPosStatusCode { get; set; }
    }
}
