/*
 * Account list result, which also carries the status code and text inherited from
 * IPcPosStatusResultBase.
 */
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("C71E0636-CB58-4B60-ACFB-2463DE46A904")]
    public interface IPcPosAccountsInfo : IPcPosStatusResultBase
    {
        [DispId(0x10000118)]
        [ComVisible(true)]
        PcPosAccount[] Accounts { get; set; }
    }
}
