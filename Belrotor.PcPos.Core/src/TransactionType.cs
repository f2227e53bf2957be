namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Transaction type codes of report rows. A code with no member here is shown as it came.
    /// </summary>
    public enum TransactionType
    {
    }
}
