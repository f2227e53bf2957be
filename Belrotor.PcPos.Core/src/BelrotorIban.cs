/*
 * Holds an Iban string paired with a row number, both settable.
 */
namespace Belrotor.PcPos.Core
{
    public class BelrotorIban
    {
        public int RowNo { get; set; }
        public string Iban { get; set; }
    }
}
