/*
 * Request fields for a device operation: address, connection, account split and amount. All are
 * strings except the integer DivideType and the boolean Async flag.
 */
namespace Belrotor.PcPos.Core
{
    public class PcPosRestRequest
    {
        public string DeviceIp { get; set; }
        public string DevicePort { get; set; }
        public string SerialPort { get; set; }
        public string ConnectionType { get; set; }
        public string SerialNo { get; set; }
        public string MultiAccount { get; set; }
        public int DivideType { get; set; }
        public string Amount { get; set; }

        public bool Async { get; set; }
    }
}
