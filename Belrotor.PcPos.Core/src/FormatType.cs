namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Format digit that leads the encoded sale-id rows.
    /// </summary>
    internal enum FormatType
    {
        Ascii = 1
    }
}
