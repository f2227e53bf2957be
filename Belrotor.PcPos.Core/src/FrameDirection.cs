namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Communication frame direction
    /// </summary>
    public enum FrameDirection
    {
        /// <summary>
        /// Marks a frame as outgoing to the terminal or incoming.
        /// </summary>
        Send,
        Receive
    }
}
