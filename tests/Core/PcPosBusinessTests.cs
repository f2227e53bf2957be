/*
 * Drives PcPosBusiness directly against the shared StandIns fixture. StandIns.Business() gives an
 * object aimed at the fixture's terminal, and StandIns.Business(18999) gives one on a port where
 * nothing answers. Each test sets the amount, ids or other data on the object, calls a Sync method
 * or an Async one with its event, and checks the status and response codes. It also checks the
 * fields echoed back in the result. The constructor resets the terminal's answer delay to 200
 * before every test, because the abort test raises it to 10000.
 */
using System.Collections.Generic;
using System.Threading;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Tests.Helpers;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    [Collection("StandIns")]
    public class PcPosBusinessTests
    {
        /// <summary>
        /// Shared fixture that xUnit injects for the StandIns collection.
        /// </summary>
        private readonly StandIns _standIns;

        public PcPosBusinessTests(StandIns standIns)
        {
            _standIns = standIns;
            // xUnit creates one instance per test, so this reset runs before each test in the
            // class.
            _standIns.Terminal.AnswerDelay = 200;
        }

        [Fact]
        public void A_sale_comes_back_with_the_amount_order_id_and_sale_id_it_was_given()
        {
            var business = StandIns.Business();
            business.Amount = "25000";
            business.SetOrderId("T-SALE");
            business.SetSaleId("1234");

            var result = business.SyncSaleTransaction();

            Assert.Equal(4, result.PcPosStatusCode);
            Assert.Equal("00", result.ResponseCode);
            Assert.Equal("25000", result.Amount);
            Assert.Equal("000000", result.ProcessingCode);
            Assert.Equal("T-SALE", result.OrderId);
            // The result echoes the amount, order id and sale id set before the call, along with
            // the masked card and the terminal id.
            Assert.Equal("1234", result.SaleId);
            Assert.Equal("603799******7890", result.CardNo);
            Assert.Equal("12345678", result.TerminalId);

            PosResult raised = null;
            var done = new ManualResetEvent(false);
            // The handler is attached before AsyncSaleTransaction starts, so the result cannot
            // arrive unobserved.
            business.OnSaleResult += (sender, e) => { raised = e; done.Set(); };
            business.AsyncSaleTransaction();
            Assert.True(done.WaitOne(10000));
            Assert.Equal("25000", raised.Amount);
        }

        [Fact]
        public void Bill_payment_and_identified_inquiry_carry_their_processing_codes()
        {
            var business = StandIns.Business();
            business.Amount = "40000";
            business.SetBillInfo("1234567890", "98765");
            var bill = business.SyncBillPaymentTransaction();
            business.SetSaleId("5555");
            // The sale id is set after the bill call and before the inquiry, which then echoes
            // 5555.
            var inquiry = business.SyncInquiriedIdentifiedTransaction();

            Assert.Equal("170000", bill.ProcessingCode);
            Assert.Equal("40000", bill.Amount);
            Assert.Equal("000001", inquiry.ProcessingCode);
            Assert.Equal("5555", inquiry.SaleId);
        }

        [Fact]
        public void A_government_inquiry_takes_one_sale_id_or_a_list_of_them()
        {
            var business = StandIns.Business();

            // The single form passes the sale id as the second argument and null for the provider.
            // The list form passes null there and a SaleIdProvider instead, whose ids come back
            // joined as "11,22" with code 000003. Its amount of 30000 is passed explicitly and
            // equals 10000 + 20000 from the rows.
            var single = business.SyncGovernmentInquiriedIdentifiedTransaction("30000", "7777", null, "T-GOV", "");
            var list = business.SyncGovernmentInquiriedIdentifiedTransaction("30000", null, new SaleIdProvider(
                new List<SaleIdData>
                {
                    new SaleIdData(1, "", "11", 10000, RowType.Inquiry),
                    new SaleIdData(2, "", "22", 20000, RowType.Inquiry)
                }), "T-GOV", "");

            Assert.Equal("000002", single.ProcessingCode);
            Assert.Equal("7777", single.SaleId);
            Assert.Equal("000003", list.ProcessingCode);
            Assert.Equal("11,22", list.SaleId);
            Assert.Equal("30000", list.Amount);
        }

        [Fact]
        public void A_fixed_duty_goes_out_by_sale_id_or_by_provider_service_and_count()
        {
            var business = StandIns.Business();
            business.Amount = "12000";
            business.SetSaleId("AB-12");

            // Without arguments, the fixed duty uses the amount and sale id set on the object. The
            // overload takes 12, 3456, a count of 2 and its own order id T-FD.
            var bySaleId = business.SyncFixedDutyTransaction();
            var byService = business.SyncFixedDutyTransaction(12, 3456, 2, "T-FD");

            Assert.Equal(4, bySaleId.PcPosStatusCode);
            Assert.Equal("000004", bySaleId.ProcessingCode);
            Assert.Equal("AB-12", bySaleId.SaleId);
            Assert.Equal("000004", byService.ProcessingCode);
            Assert.Equal("T-FD", byService.OrderId);
        }

        [Fact]
        public void Commodity_basket_and_food_safety_come_back_with_their_amount()
        {
            var business = StandIns.Business();
            business.Amount = "26000";
            business.SetOrderId("T-BASKET");

            var commodity = business.SyncCommodityBasket();
            var food = business.SyncFoodSafety();

            // The amount comes back zero-padded to 12 digits, while the order id is echoed as
            // given.
            Assert.Equal("000000026000", commodity.Amount);
            Assert.Equal("T-BASKET", commodity.OrderId);
            Assert.Equal(4, food.PcPosStatusCode);
            Assert.Equal("000000026000", food.Amount);
            Assert.Equal("T-BASKET", food.OrderId);
        }

        [Fact]
        public void Reports_and_search_list_the_sales_made_before()
        {
            var business = StandIns.Business();
            business.Amount = "31000";
            business.SetOrderId("T-REPORT");
            business.SyncSaleTransaction();
            // Report filter 1 with ReportTransactionType.All, and a search keyed by
            // SearchParam.OrderId; Assert.Single below requires exactly one row for the sale just
            // made.
            business.SetReportInfo(1, ReportTransactionType.All);
            business.SetSearchParam(new Dictionary<SearchParam, string> { { SearchParam.OrderId, "T-REPORT" } });

            var report = business.SyncTransactionReport();
            var reportV2 = business.SyncTransactionReportV2();
            var search = business.SyncSearch();

            Assert.Equal("31000", Assert.Single(report.Items).Amount);
            Assert.Equal("T-REPORT", Assert.Single(reportV2.Items).OrderId);
            var found = Assert.Single(search.Items);
            Assert.Equal("31000", found.Amount);
            Assert.Equal("12345678", found.TerminalId);
        }

        [Fact]
        public void Device_info_reads_the_terminal_and_accounts_come_from_the_web_service()
        {
            var business = StandIns.Business();

            var device = business.SyncGetPosDeviceInfo();
            var accounts = business.SyncGetAccounts();

            Assert.Equal("12345678", device.TerminalId);
            Assert.Equal("123456789012345", device.MerchantId);
            Assert.Equal("Shop", device.MerchantName);
            // The web service numbers its rows 1, 2 and 3, and the second row holds the IBAN
            // ending 0002.
            Assert.Equal(new[] { 1, 2, 3 }, accounts.Accounts.ConvertAll(a => a.RowNo));
            Assert.Equal("IR340170000000110000000002", accounts.Accounts[1].Iban);
        }

        [Fact]
        public void Card_info_is_read_once_or_until_stopped()
        {
            var business = StandIns.Business();

            var card = business.SyncCardInfo();
            var reads = 0;
            var twice = new ManualResetEvent(false);
            business.OnCardInfoResult += (sender, e) =>
            {
                // The wait handle is set on the second read; the count is then checked again after
                // the stop, as in the control test.
                if (Interlocked.Increment(ref reads) == 2) twice.Set();
            };
            business.StartGettingCardInfo();
            Assert.True(twice.WaitOne(10000));
            business.StopGettingCardInfo();
            Thread.Sleep(1000);
            var afterStop = reads;
            Thread.Sleep(1000);

            Assert.Equal(4, card.PcPosStatusCode);
            Assert.Equal("603799**7890", card.CardNo);
            Assert.Equal(64, card.CardInfo.Length);
            Assert.Equal("12345678", card.TerminalId);
            Assert.Equal(afterStop, reads);
        }

        [Fact]
        public void A_split_by_IBAN_gets_its_row_numbers_from_the_web_service()
        {
            var business = StandIns.Business();
            business.Amount = "50000";

            // The web service maps the IBAN ending 0002 to row 2 and the one ending 0001 to row 1.
            // The optional field therefore reads 2, the count 02, then 02 60 and 01 40, and the
            // error code is 0.
            var set = business.SetMultiAccountData("12345678", "123456789012345", new List<MultiAccountPosDividerEx>
            {
                new MultiAccountPosDividerEx { Iban = "IR340170000000110000000002", Value = "60" },
                new MultiAccountPosDividerEx { Iban = "IR120170000000110000000001", Value = "40" }
            }, MultiAccountMode.PercentOld, out var errorCode);
            var result = business.SyncSaleTransaction();
            // An IBAN the web service does not list makes the setter return false, with error code
            // 1.
            var unknown = business.SetMultiAccountData("12345678", "123456789012345", new List<MultiAccountPosDividerEx>
            {
                new MultiAccountPosDividerEx { Iban = "IR990170000000110000000009", Value = "100" }
            }, MultiAccountMode.PercentOld, out var unknownErrorCode);

            Assert.True(set);
            Assert.Equal(0, errorCode);
            Assert.Equal("2" + "02" + "0260" + "0140", result.OptionalField);
            Assert.False(unknown);
            Assert.Equal(1, unknownErrorCode);
        }

        [Fact]
        public void An_abort_during_a_sale_ends_it_as_cancelled_by_the_PC()
        {
            // The sale is run on its own thread because the terminal holds its answer for 10
            // seconds. The abort from the test thread must make it return within the 8000 ms join,
            // with status 2.
            _standIns.Terminal.AnswerDelay = 10000;
            var business = StandIns.Business();
            business.Amount = "25000";
            PosResult result = null;
            var sale = new Thread(() => result = business.SyncSaleTransaction());

            sale.Start();
            Thread.Sleep(1000);
            business.AbortPcPosOperation();

            Assert.True(sale.Join(8000));
            Assert.Equal(2, result.PcPosStatusCode);
        }

        [Fact]
        public void Bad_input_and_a_missing_terminal_come_back_as_codes()
        {
            var business = StandIns.Business();
            // An amount of 500 comes back as ExceptionThrow, with InvalidAmount as the response
            // code.
            business.Amount = "500";
            var small = business.SyncSaleTransaction();
            var nobody = StandIns.Business(18999);
            nobody.Amount = "25000";
            // Nothing answers on 18999, so the sale reports NotConnected with response 223, while
            // the card read reports CanceledByClient in its status.
            var notConnected = nobody.SyncSaleTransaction();
            var noCard = nobody.SyncCardInfo();

            Assert.Equal((int)BelrotorStatusCodes.ExceptionThrow, small.PcPosStatusCode);
            Assert.Equal(((int)BelrotorErrorCodes.InvalidAmount).ToString(), small.ResponseCode);
            Assert.Equal((int)BelrotorStatusCodes.NotConnected, notConnected.PcPosStatusCode);
            Assert.Equal("223", notConnected.ResponseCode);
            Assert.Equal((int)FrameExchangeResponse.CanceledByClient, noCard.PcPosStatusCode);
        }

        [Fact]
        public void The_Magic_device_answers_with_the_code_of_a_port_it_cannot_open()
        {
            // Set up inline with no fixture: a Magic device on a serial port name that cannot be
            // opened.
            var business = new PcPosBusiness
            {
                DeviceType = DeviceType.Magic,
                ComPortName = "/dev/ttyNONE",
                MagicData = new MagicData { TerminalId = "001", MerchantId = "123456789012", BillNo = "1234", Amount = "25000" }
            };

            var sale = business.SyncSaleTransaction();
            var inquiry = business.MagicInquiry("123456789012");

            // The sale and the inquiry both return -84, and the sale's status is NotConnected.
            Assert.Equal("-84", sale.ResponseCode);
            Assert.Equal((int)BelrotorStatusCodes.NotConnected, sale.PcPosStatusCode);
            Assert.Equal("-84", inquiry.ResponseCode);
        }
    }
}
