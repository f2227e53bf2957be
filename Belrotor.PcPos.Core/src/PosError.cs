namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Status codes in the numbering of Utility.ErrorMessage.
    /// </summary>
    public enum PosError
    {
        Error_005_Pcpos_Internal_Error = 5
    }
}
