namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Response codes that the PC side sets itself; 223 is the connection failure code that the
    /// activities report.
    /// </summary>
    public enum ErrorCodes
    {
        ConnectionFailed = 223
    }
}
