/*
 * Describes one account entry, an IBAN string with its row number, exposed to COM clients under
 * fixed DispIds.
 */
#region

using System.Runtime.InteropServices;

#endregion

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [Guid("611E0681-AB5B-42BC-BAE5-351B100FCBB3")]
    public interface IPcPosAccount
    {
        [DispId(0x10000116)]
        [ComVisible(true)]
        string Iban { get; set; }

        [ComVisible(true)]
        [DispId(0x10000117)]
        int RowNo { get; set; }
    }
}
