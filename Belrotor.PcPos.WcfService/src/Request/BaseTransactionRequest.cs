using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    /// <summary>
    /// The fields every operation's JSON body may carry: how to reach the terminal and the inputs
    /// all operations share.
    /// </summary>
    [DataContract]
    public class BaseTransactionRequest
    {
        [DataMember]
        public string DeviceIp { get; set; }

        [DataMember]
        public string DevicePort { get; set; }

        [DataMember]
        public string SerialPort { get; set; }

        /// <summary>
        /// "Lan" or "Serial".
        /// </summary>
        [DataMember]
        public string ConnectionType { get; set; }

        [DataMember]
        public string SerialNo { get; set; }

        [DataMember]
        public string DeviceType { get; set; }

        [DataMember]
        public string OrderId { get; set; }

        /// <summary>
        /// Comma-separated milliseconds, e.g. "5000,5000,5000".
        /// </summary>
        [DataMember]
        public string RetryTimeOut { get; set; }

        /// <summary>
        /// Comma-separated milliseconds, e.g. "180000,5000,5000".
        /// </summary>
        [DataMember]
        public string ResponseTimeout { get; set; }

        [DataMember]
        public string TerminalId { get; set; }

        [DataMember]
        public string MerchantId { get; set; }

        [DataMember]
        public string AdvertisementData { get; set; }

        [DataMember]
        public int AppCode { get; set; }
    }
}
