namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Whether a search blocks until it ends (Synchronous) or returns at once.
    /// </summary>
    public enum PcPosOperationMode
    {
        Synchronous = 0,
        Async = 1
    }
}
