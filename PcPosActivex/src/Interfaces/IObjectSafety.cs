/*
 * Declares the standard COM IObjectSafety interface, through which a host queries and sets
 * scripting and initialization options per interface id.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace PcPosActivex.Interfaces
{
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IObjectSafety
    {
        /// <summary>
        /// With PreserveSig, the HRESULT comes back as this int and is not turned into a thrown
        /// exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
