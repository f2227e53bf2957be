namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Old and new modes carry distinct codes; None is zero. ModeB to ModeE are the same modes
    /// under the numbers the callers' divide types give them.
    /// </summary>
    public enum MultiAccountMode
    {
        None = 0,
        AmountOld = 0x3,
        PercentOld = 0x2,
        PercentNew = 0x4,
        AmountNew = 0x5,
        ModeB = PercentOld,
        ModeC = AmountOld,
        ModeD = PercentNew,
        ModeE = AmountNew

    }
}
