/*
 * Codes for splitting a payment by amount or percent, in old or new style.
 */
namespace Belrotor.PcPos.Core
{
    public enum MultiAccountMode
    {
        None = 0,
        AmountOld = 0x3,
        PercentOld = 0x2,
        PercentNew = 0x4,
        AmountNew = 0x5

    }
}
