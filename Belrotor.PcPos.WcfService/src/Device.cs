/*
 * Describes one point-of-sale device as a plain data object. It holds how to reach the device
 * (address, port, serial port), its merchant and terminal identifiers, and numeric connection and
 * device type codes, with read-only names derived from enums. Equality and hashing use the same
 * six string fields.
 */
using Belrotor.PcPos.Core;
using System;

namespace Belrotor.PcPos.WcfService
{
    public class Device : IEquatable<Device>
    {
        public string Header { get; set; } = null;
        public string MerchantName { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string ComPort { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public int ConnectionType { get; set; }
        public string ConnectionTypeName
        {
            // Enum.GetName returns null when the code matches no member. The setter does nothing,
            // so the name always follows ConnectionType and any value written here is discarded.
            get { return System.Enum.GetName(typeof(PcPosConnectionType), ConnectionType); }
            set { }
        }

        public int DeviceType { get; set; }
        public string DeviceTypeName
        {
            // Works like ConnectionTypeName: the name follows DeviceType, and writes are ignored.
            get { return System.Enum.GetName(typeof(DeviceType), DeviceType); }
            set { }
        }

        /// <summary>
        /// Strings compare with ordinal ==, so a difference in case makes records unequal. ComPort,
        /// ConnectionType and DeviceType are not compared, so records differing only in those count
        /// as equal.
        /// </summary>
        public bool Equals(Device other)
        {
            return Header == other.Header
                    && MerchantName == other.MerchantName
                    && IpAddress == other.IpAddress
                    && Port == other.Port
                    && TerminalId == other.TerminalId
                    && MerchantId == other.MerchantId;
        }

        /// <summary>
        /// XOR of the same fields Equals compares, with null counting as 0, so equal records hash
        /// alike. Equal values in two fields cancel: identical TerminalId and MerchantId together
        /// add 0.
        /// </summary>
        public override int GetHashCode()
        {
            return (Header?.GetHashCode() ?? 0)
                    ^ (MerchantName?.GetHashCode() ?? 0)
                    ^ (IpAddress?.GetHashCode() ?? 0)
                    ^ (Port?.GetHashCode() ?? 0)
                    ^ (TerminalId?.GetHashCode() ?? 0)
                    ^ (MerchantId?.GetHashCode() ?? 0);
        }
    }
}
