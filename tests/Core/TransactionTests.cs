/*
 * Runs Transaction against a ScriptedModem to check the request frame it sends for each
 * multi-account layout, the result of a NAK, and the input checks that CheckConfigPolicy makes
 * before anything is sent.
 */
using System.Collections.Generic;
using System.Text;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Tests.Helpers;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    public class TransactionTests
    {
        /// <summary>
        /// Runs a sale whose INM and request the terminal acknowledges and returns the request
        /// frame that went out.
        /// </summary>
        private static string SentRequest(Transaction transaction)
        {
            // The first ACK answers the INM and the second answers the request, so the request is
            // the second frame the modem recorded.
            var modem = new ScriptedModem(ScriptedModem.Frame(PacketType.ACK), ScriptedModem.Frame(PacketType.ACK));
            transaction.Modem = modem;
            transaction.Perform("", "42");
            return Encoding.ASCII.GetString(modem.Sent[1]);
        }

        /// <summary>
        /// Each field starts with its own length in three digits, then a layout digit and the row
        /// count "02". For example, PercentOld gives "202" + "0160" + "0240", which is 11
        /// characters and so "011".
        /// </summary>
        [Theory]
        [InlineData(MultiAccountMode.AmountOld, "031" + "302" + "01000000006000" + "02000000004000")]
        [InlineData(MultiAccountMode.PercentOld, "011" + "202" + "0160" + "0240")]
        [InlineData(MultiAccountMode.PercentNew, "019" + "402" + "10001060" + "10002040")]
        [InlineData(MultiAccountMode.AmountNew, "037" + "502" + "10001000000006000" + "10002000000004000")]
        public void Each_multi_account_mode_goes_out_in_its_own_layout(MultiAccountMode mode, string field)
        {
            // The percent modes split the amount 60/40. The amount modes split the 10000 as 6000
            // and 4000, which add up to the whole.
            var percent = mode == MultiAccountMode.PercentOld || mode == MultiAccountMode.PercentNew;
            var accounts = new List<MultiAccountPosDivider>
            {
                new MultiAccountPosDivider { Index = 1, Value = percent ? "60" : "6000" },
                new MultiAccountPosDivider { Index = 2, Value = percent ? "40" : "4000" }
            };
            var transaction = new Transaction(null, "5.1").SetAmount(10000).SetMultiAccount(accounts, mode);

            Assert.Contains(field, SentRequest(transaction));
        }

        [Fact]
        public void A_request_the_terminal_answers_with_NAK_ends_as_a_bad_packet()
        {
            // The INM is acknowledged but the request gets a NAK.
            var modem = new ScriptedModem(ScriptedModem.Frame(PacketType.ACK), ScriptedModem.Frame(PacketType.NAK));
            var transaction = new Transaction(modem, "5.1").SetAmount(25000).SetSaleId("", ProcessingCode.Normal);

            var result = transaction.Perform("", "42");

            // A NAK on the request becomes BadPacket, and the result still carries the amount that
            // was set.
            Assert.Equal((int)PcPosResultCodes.BadPacket, result.PcPosStatusCode);
            Assert.Equal("25000", result.Amount);
        }

        /// <summary>
        /// 999 falls below the smallest amount the policy accepts and one trillion is over its
        /// largest. The two cases throw different exception types, and both carry InvalidAmount.
        /// </summary>
        [Theory]
        [InlineData(999, typeof(MinimumValueException))]
        [InlineData(1000000000000, typeof(MaximumValueException))]
        public void An_amount_out_of_range_is_refused(long amount, System.Type exception)
        {
            var transaction = new Transaction(null, "5.1").SetAmount(amount).SetSaleId("", ProcessingCode.Normal);

            // Both exception types derive from BaseExceptions, so a single cast reads the response
            // code of either one.
            var error = (BaseExceptions)Assert.Throws(exception, () => transaction.CheckConfigPolicy());

            Assert.Equal(BelrotorErrorCodes.InvalidAmount, error.ResponseCode);
        }

        /// <summary>
        /// A missing id and one with a letter give the same code. The 41-digit id is one digit over
        /// the limit and gets its own code.
        /// </summary>
        [Theory]
        [InlineData(null, BelrotorErrorCodes.InvalidSaleOrInquiryId)]
        [InlineData("12A4", BelrotorErrorCodes.InvalidSaleOrInquiryId)]
        [InlineData("12345678901234567890123456789012345678901", BelrotorErrorCodes.SaleOrInquiryIdLengthMaxExceed)]
        public void An_identified_inquiry_needs_a_numeric_sale_id_of_at_most_40_digits(string saleId, BelrotorErrorCodes code)
        {
            var transaction = new Transaction(null, "5.1").SetAmount(5000).SetSaleId(saleId, ProcessingCode.Inquired);

            var error = Assert.Throws<PcPosBadInputException>(() => transaction.CheckConfigPolicy());

            Assert.Equal(code, error.ResponseCode);
        }

        [Fact]
        public void A_bill_payment_needs_a_numeric_bill_id()
        {
            // The bill id "12B" has a letter, while the pay id "345" is all digits.
            var transaction = new Transaction(null, "5.1").SetAmount(5000).SetBillInfo("12B", "345");

            var error = Assert.Throws<PcPosBadInputException>(() => transaction.CheckConfigPolicy());

            Assert.Equal(BelrotorErrorCodes.InvalidBillId, error.ResponseCode);
        }
    }
}
