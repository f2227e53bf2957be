namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Marks one share of a multi-account split, addressed by row index or by IBAN.
    /// </summary>
    public interface IMultiAccountProvider
    {
        string Value { get; set; }
    }
}
