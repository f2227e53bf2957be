/*
 * Like the divider entry, but each string value is keyed by an IBAN instead of an index.
 */
namespace Belrotor.PcPos.Core
{
    public class MultiMerchantPosDeviderEx
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }
}
