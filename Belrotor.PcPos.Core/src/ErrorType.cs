namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Outcomes that Utility.ErrorMessage(ErrorType) describes. TransactionFailed is status 4: the
    /// terminal answered, and its response code tells whether the transaction went through.
    /// </summary>
    public enum ErrorType
    {
        TransactionFailed = 4
    }
}
