namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Kind of a transaction, sent as its number left-padded to six digits; 170000 is the bill
    /// payment code that TransactionMessage.SetBillInfo checks for.
    /// </summary>
    public enum ProcessingCode
    {
        Normal = 0,
        Inquired = 1,
        Government = 2,
        MultiSaleIdGovernment = 3,
        FixedDuty = 4,
        Bill = 170000
    }
}
