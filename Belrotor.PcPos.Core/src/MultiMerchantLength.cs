/*
 * Named lengths for multi-merchant fields; the old and new formats differ in percent and sequence
 * width.
 */
namespace Belrotor.PcPos.Core
{
    internal enum MultiMerchantLength
    {
        MaxFieldNumber = 7,
        Price = 12,
        Percent = 2,
        PercentNew =3,
        SequenceOld = 2,
        SequenceNew = 4,
        SequenceType = 1,
        Counter = 2,
        Mode = 1

    }
}
