namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Stop bits of a serial link.
    /// </summary>
    public enum BelrotorStopBits
    {
        One = 1,
        Two = 2
    }
}
