namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Which transactions a report asks for; the number is sent as one digit.
    /// </summary>
    public enum ReportTransactionType
    {
        All = 0,
        Sale = 1,
        Success = 2
    }
}
