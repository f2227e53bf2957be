namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Result of one exchange step; the values are the status codes that Utility.ErrorMessage
    /// describes.
    /// </summary>
    public enum FrameExchangeResponse
    {
        NoResponse = 0,
        MaxRetry = 1,
        CanceledByClient = 2,
        CanceledByRemote = 3,
        Success = 4
    }
}
