namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Kind of a sale-id row, sent as two digits at the start of the row.
    /// </summary>
    public enum RowType
    {
        Private = 1,
        Inquiry = 2,
        Debit = 3,
        PlainIban = 4
    }
}
