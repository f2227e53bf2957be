namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// How the terminal is reached: 0 for a serial port, 1 for the LAN.
    /// </summary>
    public enum PcPosConnectionType
    {
        Serial = 0,
        Lan = 1
    }
}
