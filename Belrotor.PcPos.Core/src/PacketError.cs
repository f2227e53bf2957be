namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Outcome of checking a received frame in PcPosMessage.
    /// </summary>
    public enum PacketError
    {
        MsgSuccessError,
        MsgSyncError,
        MsgLenError,
        MsgFooterError,
        MsgLrcError
    }
}
