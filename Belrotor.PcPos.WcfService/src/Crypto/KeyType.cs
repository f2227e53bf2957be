/*
 * Names the two key-pair kinds, exchange and signature, numbered from one.
 */
namespace Belrotor.PcPos.WcfService.Crypto
{
    public enum KeyType
    {
        Exchange = 1, // AT_KEYEXCHANGE
        Signature
    }
}
