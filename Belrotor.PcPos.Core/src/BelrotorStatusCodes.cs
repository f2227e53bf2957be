namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Status codes a transaction puts in PcPosStatusCode, in the numbering of Utility.ErrorMessage.
    /// </summary>
    public enum BelrotorStatusCodes
    {
        NotConnected = 0,
        Succeeded = 4,
        ExceptionThrow = 5
    }
}
