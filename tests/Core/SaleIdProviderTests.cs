/*
 * Checks how SaleIdProvider writes its rows as a digit string and how it packs the same digits as
 * BCD, two digits to a byte.
 */
using System.Collections.Generic;
using Belrotor.PcPos.Core;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    public class SaleIdProviderTests
    {
        [Fact]
        public void Rows_are_written_by_index_or_by_IBAN_and_packed_as_BCD()
        {
            var provider = new SaleIdProvider(new List<SaleIdData>
            {
                new SaleIdData(3, "", "77", 1500.75m),
                new SaleIdData(0, "123456789012345678901234", "5", 200m, RowType.Debit)
            });

            // The plain string starts with the row count "02", and the amount 1500.75 is written
            // as the twelve digits 000000001500, without the fraction.
            Assert.Equal("02" + "0100030277000000001500" + "03123456789012345678901234015000000000200", provider.ToString());
            // The plain string has 65 digits: "02", 22 for the first row and 41 for the second.
            // The BCD string puts one more zero in front, making 66, an even count that fills
            // whole bytes.
            Assert.Equal("002" + "0100030277000000001500" + "03123456789012345678901234015000000000200", provider.ToBcdString());
            // The first twelve bytes are the digits "002010003027700000000150" taken in pairs, so
            // "00" becomes 0x00, "20" becomes 0x20 and so on.
            Assert.Equal(new byte[] { 0x00, 0x20, 0x10, 0x00, 0x30, 0x27, 0x70, 0x00, 0x00, 0x00, 0x01, 0x50 },
                new List<byte>(provider.ToBcd()).GetRange(0, 12).ToArray());
        }
    }
}
