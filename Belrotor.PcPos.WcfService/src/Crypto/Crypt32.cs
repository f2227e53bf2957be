/*
 * Declares a P/Invoke binding to Win32 CryptEncodeObject, which encodes a
 * Wincrypt.CERT_ALT_NAME_INFO structure into a caller-supplied byte buffer.
 */
using System.Runtime.InteropServices;

namespace Belrotor.PcPos.WcfService.Crypto
{
    internal static class Crypt32
    {
        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncodeObject([In] uint CertEncodingType, [In] uint lpszStructType, [In, Out] ref Wincrypt.CERT_ALT_NAME_INFO pvStructInfo, [Out] byte[] pbEncoded, [In, Out] ref uint cbEncoded);
    }
}
