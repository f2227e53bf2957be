namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Criteria a terminal search can be given.
    /// </summary>
    public enum SearchParam
    {
        OrderId,
        Rrn
    }
}
