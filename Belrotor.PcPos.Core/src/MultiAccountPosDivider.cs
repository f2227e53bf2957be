/*
 * Two divider shapes implementing IMultiAccountProvider, one keyed by integer Index and one by
 * Iban, each paired with a string Value; IbanRowNumberRequest bundles two strings with an IBAN
 * array.
 */
namespace Belrotor.PcPos.Core
{
    public class MultiAccountPosDivider : IMultiAccountProvider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }

    public class MultiAccountPosDividerEx : IMultiAccountProvider
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }

    internal class IbanRowNumberRequest
    {
        public string inp_Acq { get; set; }
        public string inp_TerminalId { get; set; }
        public string[] ibans { get; set; }
    }
}
