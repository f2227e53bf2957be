/*
 * Exercises PcPosActivexControl the way a COM host would. Each test builds a control through
 * Control(), pointed over the LAN link at the shared terminal in the StandIns collection. It then
 * calls Sync methods, which return their result directly, and Async methods, whose result arrives
 * through an event that Raised captures. The fixture is shared across the collection, and xUnit
 * builds a new instance of this class for each test. The constructor therefore resets the
 * terminal's answer delay to 200 before every test, so a longer delay set by one test does not
 * reach the next.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Belrotor.PcPos.Tests.Helpers;
using PcPosActivex;
using Xunit;

namespace Belrotor.PcPos.Tests.Activex
{
    /// <summary>
    /// The ActiveX control as a host drives it, against the terminal stand-in on 127.0.0.1.
    /// </summary>
    [Collection("StandIns")]
    public class ControlTests
    {
        /// <summary>
        /// Shared fixture that xUnit injects for the StandIns collection; its Terminal answers the
        /// frames the control sends.
        /// </summary>
        private readonly StandIns _standIns;

        public ControlTests(StandIns standIns)
        {
            _standIns = standIns;
            // Runs before each test because xUnit creates one instance per test; the abort test
            // raises this delay to 10000, and without this reset later tests in the collection
            // would wait that long.
            _standIns.Terminal.AnswerDelay = 200;
        }

        /// <summary>
        /// Builds a fresh control with NewPcPos called before any setting is made; the settings
        /// test shows the ConnectionType value is read back as set, and the three comma-separated
        /// parts of ResponseTimeout are each kept.
        /// </summary>
        private static PcPosActivexControl Control()
        {
            var control = new PcPosActivexControl();
            control.NewPcPos();
            control.ConnectionType = 1;
            control.Ip = "127.0.0.1";
            control.Port = StandIns.TerminalPort;
            control.ResponseTimeout = "15000,5000,5000";
            return control;
        }

        /// <summary>
        /// Runs an Async call and returns what its event handed over.
        /// </summary>
        private static T Raised<T>(Action<Action<T>> subscribe, Action start) where T : class
        {
            T raised = null;
            var done = new ManualResetEvent(false);
            // The handler is attached before start runs, so a result raised quickly, even before
            // start returns, is still captured.
            subscribe(result =>
            {
                raised = result;
                done.Set();
            });
            start();
            // WaitOne gives up after 15000 ms and the assertion fails instead of letting the test
            // hang; raised stays null until the event fires.
            Assert.True(done.WaitOne(15000));
            return raised;
        }

        [Fact]
        public void Connection_settings_map_onto_the_link_and_read_back()
        {
            var control = Control();

            // Switching to 0 and back to 1 shows the getter reflects each setter rather than a
            // fixed value.
            control.ConnectionType = 0;
            var serial = control.ConnectionType;
            control.ConnectionType = 1;
            control.RetryTimeOut = "4000,3000";
            // The part that is not a number reads back as 0 while the count of parts is kept:
            // "9000,oops" becomes "9000,0".
            control.ResponseTimeout = "9000,oops";

            Assert.Equal(0, serial);
            Assert.Equal(1, control.ConnectionType);
            Assert.Equal("4000,3000", control.RetryTimeOut);
            Assert.Equal("9000,0", control.ResponseTimeout);
        }

        [Fact]
        public void A_sale_comes_back_from_the_call_and_from_its_event()
        {
            var control = Control();
            control.Amount = "25000";
            control.SetOrderId("X-SALE");

            var sync = control.SyncSaleTransaction();
            // The async run reuses the same control, amount and order id, so its result must carry
            // the same amount as the sync one.
            var async = Raised<PcPosTransactionResult>(h => control.OnSaleResultEvent += r => h(r), control.AsyncSaleTransaction);

            Assert.Equal("25000", sync.Amount);
            Assert.Equal("X-SALE", sync.LogOrderId);
            Assert.Equal("603799******7890", sync.CardNo);
            // Status 4 is the value these tests assert for a completed sale.
            Assert.Equal(4, sync.PcPosStatusCode);
            Assert.Equal("25000", async.Amount);
        }

        [Fact]
        public void Bill_payment_and_identified_inquiries_carry_their_processing_codes()
        {
            var control = Control();
            control.Amount = "30000";
            control.SetBillInfo("1234567890", "4321");
            control.SetSaleId("5555");

            // SetBillInfo and SetSaleId stay on the control, so all six calls below reuse them,
            // yet each operation must still carry its own processing code.
            var bill = control.SyncBillPaymentTransaction();
            var billEvent = Raised<PcPosTransactionResult>(h => control.OnBillPaymentResultEvent += r => h(r), control.AsyncBillPaymentTransaction);
            var inquiry = control.SyncInquiriedIdentifiedTransaction();
            var inquiryEvent = Raised<PcPosTransactionResult>(h => control.OnInquiriedIdentifiedResultEvent += r => h(r), control.AsyncInquiriedIdentifiedTransaction);
            var government = control.SyncGovernmentInquiriedIdentifiedTransaction();
            var governmentEvent = Raised<PcPosTransactionResult>(h => control.OnGovernmentInquiriedIdentifiedResultEvent += r => h(r), control.AsyncGovernmentInquiriedIdentifiedTransaction);

            // 170000 for bill payment, 000001 for identified inquiry and 000002 for government
            // inquiry, the same for the sync call and for its event.
            Assert.Equal("170000", bill.ProcessingCode);
            Assert.Equal("170000", billEvent.ProcessingCode);
            Assert.Equal("000001", inquiry.ProcessingCode);
            Assert.Equal("000001", inquiryEvent.ProcessingCode);
            Assert.Equal("000002", government.ProcessingCode);
            Assert.Equal("000002", governmentEvent.ProcessingCode);
        }

        [Fact]
        public void A_government_inquiry_takes_one_sale_id_or_a_list_with_amounts()
        {
            var control = Control();

            // Entries are colon-separated triples with commas between them. With one entry the
            // code is 000002 and the amount 30000. With two entries the code is 000003 and the
            // amounts add up: 10000 + 20000 = 30000.
            var single = control.SyncGovernmentInquiriedIdentifiedTransaction("x:7777:30000", "X-GOV");
            var list = control.SyncGovernmentInquiriedIdentifiedTransaction("1:11:10000,2:22:20000", "X-GOV");
            var listEvent = Raised<PcPosTransactionResult>(h => control.OnGovernmentInquiriedIdentifiedResultEvent += r => h(r),
                () => control.AsyncGovernmentInquiriedIdentifiedTransaction("1:11:10000,2:22:20000", "X-GOV"));

            Assert.Equal("000002", single.ProcessingCode);
            Assert.Equal("30000", single.Amount);
            Assert.Equal("000003", list.ProcessingCode);
            Assert.Equal("30000", list.Amount);
            Assert.Equal("X-GOV", list.LogOrderId);
            Assert.Equal("000003", listEvent.ProcessingCode);
        }

        [Fact]
        public void A_fixed_duty_goes_out_by_sale_id_or_by_provider_service_and_count()
        {
            var control = Control();
            control.Amount = "12000";
            control.SetSaleId("AB-12");

            var bySaleId = control.SyncFixedDutyTransaction();
            // This overload takes service numbers 12 and 3456, a count of 2 and its own order id
            // X-FD; both forms send 000004, and the async result is raised on OnSaleResultEvent.
            var byService = control.SyncFixedDutyTransaction(12, 3456, 2, "X-FD");
            var byServiceEvent = Raised<PcPosTransactionResult>(h => control.OnSaleResultEvent += r => h(r),
                () => control.AsyncFixedDutyTransaction(12, 3456, 2, "X-FD"));

            Assert.Equal("000004", bySaleId.ProcessingCode);
            Assert.Equal("000004", byService.ProcessingCode);
            Assert.Equal("X-FD", byService.LogOrderId);
            Assert.Equal("X-FD", byServiceEvent.LogOrderId);
        }

        [Fact]
        public void Commodity_basket_and_food_safety_come_back_with_their_amount()
        {
            var control = Control();
            control.Amount = "26000";

            var commodity = control.SyncCommodityBasket();
            var food = control.SyncFoodSafety();
            var foodEvent = Raised<PcPosTransactionResult>(h => control.OnSaleResultEvent += r => h(r), control.AsyncFoodSafety);

            // These results return the amount zero-padded to 12 digits, so 26000 becomes
            // 000000026000, unlike sale results, which echo the string as given.
            Assert.Equal("000000026000", commodity.Amount);
            Assert.Equal("000000026000", food.Amount);
            Assert.Equal(4, foodEvent.PcPosStatusCode);
        }

        [Fact]
        public void Reports_and_search_list_the_sales_made_before()
        {
            var control = Control();
            control.Amount = "43000";
            control.SetOrderId("X-REPORT");
            control.SyncSaleTransaction();
            // The search parameter is a key:value pair; the same text with a dash instead of the
            // colon is refused at the end of the test.
            control.SetSearchParam("0:X-REPORT");

            // Assert.Single below requires exactly one row, the sale made just above, from each
            // report form and from the search.
            var report = control.SyncTransactionReport(1, 0);
            var reportV2 = control.SyncTransactionReportV2(1, 0);
            var reportEvent = Raised<PcPosReportResult>(h => control.OnReportResultEvent += r => h(r), () => control.AsyncTransactionReportV2(1, 0));
            var search = control.SyncSearch();

            Assert.Equal("43000", Assert.Single(report.TransactionReports).Amount);
            Assert.Equal("X-REPORT", Assert.Single(reportV2.TransactionReports).OrderId);
            Assert.Equal("X-REPORT", Assert.Single(reportEvent.TransactionReports).OrderId);
            Assert.Equal("43000", Assert.Single(search.TransactionReports).Amount);
            Assert.False(control.SetSearchParam("0-X-REPORT"));
        }

        [Fact]
        public void Device_info_and_accounts_come_from_the_terminal_and_the_web_service()
        {
            var control = Control();

            // Device info comes from a terminal frame and accounts from the fixture's web service,
            // which lists three accounts; the third one's IBAN is checked.
            var device = control.SyncGetPosDeviceInfo();
            var deviceEvent = Raised<PcPosDeviceInfo>(h => control.OnPosDeviceInfoResultEvent += r => h(r), control.AsyncGetPosDeviceInfo);
            var accounts = control.SyncGetAccounts();
            var accountsEvent = Raised<PcPosAccountsInfo>(h => control.OnAccountInfoResultEvent += r => h(r), control.AsyncGetAccounts);

            Assert.Equal("12345678", device.TerminalId);
            Assert.Equal("Shop", deviceEvent.MerchantName);
            Assert.Equal(3, accounts.Accounts.Length);
            Assert.Equal("IR560170000000110000000003", accounts.Accounts[2].Iban);
            Assert.Equal(3, accountsEvent.Accounts.Length);
        }

        [Fact]
        public void Card_info_is_read_once_on_call_on_event_and_until_stopped()
        {
            var control = Control();

            var card = control.SyncCardInfo();
            var cardEvent = Raised<PcPosCardInfo>(h => control.OnCardInfoResultEvent += r => h(r), control.AsyncCardInfo);
            var reads = 0;
            var thrice = new ManualResetEvent(false);
            control.OnCardInfoResultEvent += r =>
            {
                // Interlocked keeps the count correct when events arrive on a worker thread; the
                // wait handle is set exactly on the third read.
                if (Interlocked.Increment(ref reads) == 3) thrice.Set();
            };
            // A host handler that throws is logged; the reads go on.
            control.OnCardInfoResultEvent += r => throw new InvalidOperationException();
            control.StartGettingCardInfo();
            Assert.True(thrice.WaitOne(10000));
            // After the stop, one second lets any read already in flight land; the count taken
            // then must not change over the next second, which shows the reading loop has ended.
            control.StopGettingCardInfo();
            Thread.Sleep(1000);
            var afterStop = reads;
            Thread.Sleep(1000);

            Assert.Equal("603799**7890", card.CardNo);
            // Card info is returned as a 64-character string, while CardNo is masked.
            Assert.Equal(64, cardEvent.CardInfo.Length);
            Assert.Equal(afterStop, reads);
        }

        [Fact]
        public void Account_splits_by_index_or_IBAN_reach_the_terminal_and_malformed_ones_are_refused()
        {
            var control = Control();
            control.Amount = "30000";

            // Account 1 takes 60 and account 2 takes 40. The optional field sent with the sale
            // reads 2, then the count 02, then for each split a two-digit row and its value: 01 60
            // and 02 40.
            var byIndex = control.SetMultiAccountData("1:60,2:40", 2);
            var indexSale = control.SyncSaleTransaction();
            // Given by IBAN, the account ending 0002 takes 60 and the one ending 0001 takes 40, so
            // the rows appear as 02 60 then 01 40.
            var byIban = control.SetMultiAccountDataWithIban("12345678", "123456789012345",
                "IR340170000000110000000002:60,IR120170000000110000000001:40", 2);
            var ibanSale = control.SyncSaleTransaction();

            Assert.True(byIndex);
            Assert.Equal("2020160" + "0240", indexSale.OptionalField);
            Assert.True(byIban);
            Assert.Equal("2020260" + "0140", ibanSale.OptionalField);
            // "1-60" has a dash where the colon belongs and "IR34" is not a whole IBAN, so both
            // setters return false.
            Assert.False(control.SetMultiAccountData("1-60", 2));
            Assert.False(control.SetMultiAccountDataWithIban("12345678", "123456789012345", "IR34", 2));
        }

        [Fact]
        public void A_sale_carries_a_Persian_advertisement()
        {
            var control = Control();
            control.Amount = "25000";

            // A Persian string is accepted, and the sale still completes with status 4 and
            // response 00.
            var set = control.SetAdvertisementData("تخفیف ویژه");
            var sale = control.SyncSaleTransaction();

            Assert.True(set);
            Assert.Equal(4, sale.PcPosStatusCode);
            Assert.Equal("00", sale.ResponseCode);
        }

        [Fact]
        public void AbortOperation_ends_a_running_sale_as_cancelled_by_the_PC()
        {
            // The terminal holds its answer for 10 seconds, so the abort at about one second lands
            // while the sale is still waiting. Join(8000) shows it returned long before the
            // answer, and status 2 marks the cancellation as coming from the PC.
            _standIns.Terminal.AnswerDelay = 10000;
            var control = Control();
            control.Amount = "25000";
            PcPosTransactionResult result = null;
            var sale = new Thread(() => result = control.SyncSaleTransaction());

            sale.Start();
            Thread.Sleep(1000);
            control.AbortOperation();

            Assert.True(sale.Join(8000));
            Assert.Equal(2, result.PcPosStatusCode);
        }

        [Fact]
        public void The_Magic_device_is_driven_on_its_serial_port()
        {
            var control = Control();
            control.Amount = "25000";
            // This port name cannot be opened, so the Magic sale returns response -84. It still
            // keeps the amount and the order id X-MAGIC given to SetMagicData.
            control.ComPortName = "/dev/ttyNONE";
            control.SetMagicData("001", "123456789012", "1234", "X-MAGIC");

            var sale = Raised<PcPosTransactionResult>(h => control.OnSaleResultEvent += r => h(r), control.AsyncSaleTransactionMagic);
            // The inquiry runs on the same port after the sale; the test checks only that it
            // completes, then checks that DeviceType reads 1 after these Magic calls.
            control.InquiryTransactionMagic("001", "123456789012", "123456789012");

            Assert.Equal("-84", sale.ResponseCode);
            Assert.Equal("25000", sale.Amount);
            Assert.Equal("X-MAGIC", sale.LogOrderId);
            Assert.Equal(1, control.DeviceType);
        }

        [Fact]
        public void A_search_for_terminals_raises_the_announcement_as_JSON()
        {
            // The fixture announces on 18102, the same number the search is given below with 1500
            // as its second argument.
            _standIns.Terminal.Announce(18102);
            var control = Control();

            var found = Raised<string>(h => control.OnPosDiscoveryEvent += r => h(r), () => control.PcPosSearchPos(18102, 1500));

            // The event hands over a JSON array, and its first device reports terminal 12345678 on
            // port 18888.
            var devices = Newtonsoft.Json.Linq.JArray.Parse(found);
            Assert.Equal("12345678", (string)devices[0]["TerminalId"]);
            Assert.Equal("18888", (string)devices[0]["Port"]);
        }

        [Fact]
        public void Serial_ports_and_safety_options_answer_for_the_host()
        {
            var control = Control();
            // Guid.Empty is passed by ref as the interface id to both safety-option calls.
            var interfaceId = Guid.Empty;

            var ports = control.GetSerialPort();
            var result = control.GetInterfaceSafetyOptions(ref interfaceId, out var supported, out var enabled);
            var markedSafe = control.SetInterfaceSafetyOptions(ref interfaceId, 3, 3);

            // GetSerialPort joins the machine's port names with commas, so it must match the
            // framework's own list.
            Assert.Equal(string.Join(",", SerialPort.GetPortNames()), ports);
            Assert.Equal(0, result);
            Assert.Equal(0, supported);
            Assert.Equal(0, enabled);
            // The getter returns 0 and reports 0 for both supported and enabled options, while the
            // setter asked for 3 and 3 returns a nonzero value.
            Assert.NotEqual(0, markedSafe);
        }
    }
}
