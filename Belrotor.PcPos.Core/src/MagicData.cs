namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Input of a Magic device sale or inquiry.
    /// </summary>
    public class MagicData
    {
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string BillNo { get; set; }
        public string Amount { get; set; }
        public string RequestId { get; set; }
    }
}
