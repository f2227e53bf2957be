namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Whether a search blocks until it ends (Normal, also named Synchronous) or returns at once.
    /// </summary>
    public enum PcPosOperationMode
    {
        Normal = 0,
        Synchronous = Normal,
        Async = 1
    }
}
