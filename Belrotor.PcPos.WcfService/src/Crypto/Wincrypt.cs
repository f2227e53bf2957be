using System;
using System.Runtime.InteropServices;

namespace Belrotor.PcPos.WcfService.Crypto
{
    /// <summary>
    /// The wincrypt.h declarations that Crypt32.CryptEncodeObject needs to encode a subject
    /// alternative name extension.
    /// </summary>
    internal static class Wincrypt
    {
        public const uint X509_ASN_ENCODING = 0x00000001;
        public const uint X509_ALTERNATE_NAME = 12;
        public const uint CERT_ALT_NAME_DNS_NAME = 3;

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_ALT_NAME_INFO
        {
            public uint cAltEntry;
            public IntPtr rgAltEntry;
        }

        /// <summary>
        /// The union after the choice is as wide as its largest member, a CERT_NAME_BLOB (a count
        /// and a pointer); a DNS name uses its first pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CERT_ALT_NAME_ENTRY
        {
            public uint dwAltNameChoice;
            public IntPtr pwszDNSName;
            public IntPtr pbUnused;
        }
    }
}
