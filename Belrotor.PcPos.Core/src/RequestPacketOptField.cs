/*
 * Pairs an optional field's length text with its data text.
 */
namespace Belrotor.PcPos.Core
{
    public struct RequestPacketOptField
    {
        public string Length;
        public string Data;
    }
}
