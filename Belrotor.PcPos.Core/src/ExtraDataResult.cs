/*
 * Carries an IBAN and an amount, both kept as plain strings with no checks.
 */
namespace Belrotor.PcPos.Core
{
    public class ExtraDataResult
    {
        public string IBAN { get; set; }
        public string Amount { get; set; }
    }
}
