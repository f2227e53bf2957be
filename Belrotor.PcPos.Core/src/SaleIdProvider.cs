/*
 * Builds the text form of per-row sale ids. Each SaleIdData row is a two-digit row type, then a
 * four-digit index or an IBAN, then the sale id with a two-digit length prefix, then the amount as
 * 12 digits with any fraction truncated. SaleIdProvider joins the rows after a two-digit row
 * count, and its BCD form adds a leading format-type digit before converting through Utility.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    public class SaleIdData
    {
        public RowType RowType { get; set; }
        public int Index { get; set; }
        public string IBAN { get; set; }
        public string SaleId { get; set; }
        public decimal Amount { get; set; }
        internal TLV SaleIdTlv { get; set; }


        public SaleIdData(int index, string iban, string saleId, decimal amount, RowType rowType = RowType.Private)
        {
            RowType = rowType;
            Index = index;
            IBAN = iban;
            SaleIdTlv = new TLV(saleId, "D2");
            SaleId = saleId;
            Amount = amount;
        }

        public override string ToString()
        {
            // Chooses the IBAN when it is non-empty, otherwise the index. Row type 1, index 3,
            // sale id "AB" and amount 1500.75 give "01" + "0003" + "02AB" + "000000001500".
            return string.IsNullOrEmpty(IBAN) ? (((int) this.RowType).ToString("D2") + Index.ToString("D4") + SaleIdTlv.Data + ((long)Amount).ToString("D12")) : (((int) this.RowType).ToString("D2") + IBAN + SaleIdTlv.Data + ((long)Amount).ToString("D12"));
        }

        public string ToBcdString()
        {
           // Selects by Index instead: any index of zero or less writes the IBAN, and a positive
           // index writes the index even when an IBAN is set.
           return Index <= 0 ? (((int) this.RowType).ToString("D2") + IBAN +
                       SaleIdTlv.ToBcdString() + ((long)Amount).ToString("D12")) : (((int) this.RowType).ToString("D2") + Index.ToString("D4") +
                      SaleIdTlv.ToBcdString() + ((long)Amount).ToString("D12"));
        }
    }

    public class SaleIdProvider
    {
        public SaleIdProvider()
        {
            FormatType = FormatType.Ascii;
        }

        public SaleIdProvider(List<SaleIdData> saleIds)
        {
            SaleIds = saleIds;
        }

        public List<SaleIdData> SaleIds { get; set; } = new List<SaleIdData>();
        internal FormatType FormatType { get; set; }

        internal int Count => SaleIds?.Count ?? 0;

        public override string ToString()
        {
            var sb = new StringBuilder();
            SaleIds.ForEach(s => sb.Append(s.ToString()));
            // A count above 99 formats as three digits and so widens the prefix.
            return Count.ToString("D2") + sb;
        }

        public string ToBcdString()
        {
            var sb = new StringBuilder();
            SaleIds.ForEach(s => sb.Append(s.ToBcdString()));
            // The format type's underlying enum number is written as the first character, before
            // the count.
            return $@"{(int) FormatType}{Count.ToString("D2")}{sb}";
        }

        public byte[] ToBcd()
        {
            return Utility.ConvertToBinaryCodedDecimal(false, ToBcdString());
        }
    }
}
