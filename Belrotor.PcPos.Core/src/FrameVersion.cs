namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Frame version, written as three digits after the length field.
    /// </summary>
    public enum FrameVersion
    {
        BelrotorV2 = 0,
        Belrotor = 1,
        BelrotorEncryption = 2,
        Khadamat = 3
    }
}
