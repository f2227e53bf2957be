namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// How the terminal is reached. The spellings used across the callers are aliases of the two
    /// kinds: 0 for a serial port, 1 for the LAN.
    /// </summary>
    public enum PcPosConnectionType
    {
        Serial = 0,
        SerialPort = Serial,
        Lan = 1,
        LAN = Lan,
        Ethernet = Lan
    }
}
