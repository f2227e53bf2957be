namespace Belrotor.PcPos.Core
{
    using Belrotor.PcPos.Core.MessageEngine;

    /// <summary>
    /// The link to a terminal that an activity sends its frames over: NetworkModem for the LAN,
    /// SerialModem for a serial port.
    /// </summary>
    internal interface IModem
    {
        bool HasTimeoutError { get; set; }

        void Connect();

        void Disconnect();

        byte[] Receive();

        byte[] Receive(int timeout);

        void Send(PcPosBaseMessage message);
    }
}
