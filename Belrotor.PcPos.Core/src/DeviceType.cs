namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Terminal kinds, numbered as the pcPosDevices setting numbers them: 0 LAN, 1 Magic (a serial
    /// device), 2 serial keyboard terminal.
    /// </summary>
    public enum DeviceType
    {
        IpPayment = 0,
        Magic = 1,
        Keyboard = 2,
        Bitel = 3
    }
}
