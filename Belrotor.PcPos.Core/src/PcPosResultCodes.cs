namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Status codes an activity puts in PcPosStatusCode, in the numbering of Utility.ErrorMessage.
    /// </summary>
    public enum PcPosResultCodes
    {
        FailOnConnect = 0,
        EotIsReady = 3,
        ResultIsReady = 4,
        BadPacket = 5
    }
}
