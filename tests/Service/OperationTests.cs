using System.IO.Ports;
using System.Linq;
using Belrotor.PcPos.Tests.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belrotor.PcPos.Tests.Service
{
    /// <summary>
    /// The REST operations that reach a terminal, through the started program and the terminal
    /// stand-in on 127.0.0.1.
    /// </summary>
    [Collection("StandIns")]
    public class OperationTests
    {
        private const string Lan = "\"ConnectionType\":\"Lan\",\"DeviceIp\":\"127.0.0.1\",\"DevicePort\":\"18888\"";

        private readonly StandIns _standIns;

        public OperationTests(StandIns standIns)
        {
            _standIns = standIns;
            _standIns.Terminal.AnswerDelay = 200;
        }

        /// <summary>
        /// Puts the LAN fields in front of the test's own fields and wraps them all in one JSON
        /// object.
        /// </summary>
        private static JToken Post(string path, string fields)
        {
            return ProgramHost.Post(path, "{" + Lan + "," + fields + "}");
        }

        /// <summary>
        /// Sent as text/plain, the way a browser page posts without a preflight.
        /// </summary>
        [Fact]
        public void DeviceInfo_reports_the_terminal()
        {
            // The body is JSON but is labelled text/plain, and the program still reads the device
            // fields from it.
            var device = ProgramHost.Send("POST", "api/DeviceInfo", "{" + Lan + "}", "text/plain").Item2;

            Assert.Equal("BELROTOR", (string)device["Header"]);
            Assert.Equal("12345678", (string)device["TerminalId"]);
            Assert.Equal("123456789012345", (string)device["MerchantId"]);
            Assert.Equal(4, (int)device["PcPosStatusCode"]);
        }

        [Fact]
        public void A_sale_answers_with_the_amount_order_id_and_sale_id_it_was_given()
        {
            var sale = Post("api/Sale", "\"Amount\":\"25000\",\"OrderId\":\"R-SALE\",\"SaleId\":\"987\"");

            Assert.Equal("00", (string)sale["ResponseCode"]);
            Assert.Equal("25000", (string)sale["Amount"]);
            Assert.Equal("R-SALE", (string)sale["OrderId"]);
            Assert.Equal("987", (string)sale["SaleId"]);
            Assert.Equal("603799******7890", (string)sale["CardNo"]);
            Assert.Equal(4, (int)sale["PcPosStatusCode"]);
        }

        /// <summary>
        /// DivideType n goes out with layout digit n+1, for example "1" as "202". The 11-character
        /// percent split is short enough to stay whole. The amount splits are cut at 30 characters,
        /// which drops the end of the second row: case "2" is 3 + 14 + 13 characters.
        /// </summary>
        [Theory]
        [InlineData("1", "1:60,2:40", "2020160" + "0240")]
        [InlineData("2", "1:20000,2:10000", "302" + "01000000020000" + "0200000001000")]
        [InlineData("3", "1:60,2:40", "402" + "10001060" + "10002040")]
        [InlineData("4", "1:20000,2:10000", "502" + "10001000000020000" + "1000200000")]
        public void A_sale_split_by_row_index_reaches_the_terminal_in_its_divide_type(string divideType, string accounts, string split)
        {
            // The stand-in shows the split it was given, cut to the 30 characters of the optional
            // field.
            var sale = Post("api/Sale", "\"Amount\":\"30000\",\"MultiAccount\":\"" + accounts + "\",\"DivideType\":\"" + divideType + "\"");

            Assert.Equal(split, (string)sale["OptionalField"]);
        }

        [Fact]
        public void A_sale_split_by_IBAN_takes_its_rows_from_the_web_service()
        {
            const string terminal = "\"TerminalId\":\"12345678\",\"MerchantId\":\"123456789012345\",\"DivideType\":\"1\",\"Amount\":\"30000\"";

            var sale = Post("api/Sale", terminal + ",\"MultiAccount\":\"IR340170000000110000000002:60,IR120170000000110000000001:40\"");
            var unknown = ProgramHost.Send("POST", "api/Sale", "{" + Lan + "," + terminal + ",\"MultiAccount\":\"IR990170000000110000000009:100\"}");

            // Each IBAN becomes the row number the web service has for it, in the order given: the
            // account ending in 2 is row 02 with 60, and the one ending in 1 is row 01 with 40.
            Assert.Equal("2020260" + "0140", (string)sale["OptionalField"]);
            Assert.Equal(400, unknown.Item1);
            // An IBAN the web service does not list makes the whole sale fail with 400 and code
            // 123.
            Assert.Equal("123", (string)unknown.Item2["ResponseCode"]);
        }

        [Fact]
        public void A_Magic_sale_goes_to_its_serial_port()
        {
            var ports = SerialPort.GetPortNames();
            // On a host with no serial ports, a port name that does not exist is used, so the test
            // follows the second branch.
            var port = ports.Length > 0 ? ports[0] : "/dev/ttyNONE";

            var sale = ProgramHost.Send("POST", "api/Sale", "{\"ConnectionType\":\"Serial\",\"SerialPort\":\"" + port +
                "\",\"DeviceType\":\"1\",\"MerchantId\":\"123456789012\",\"SaleId\":\"12345\",\"Amount\":\"30000\"}");

            if (ports.Length > 0)
            {
                // The port is listed but no Magic device can be used on it here: the answer
                // carries MagicBusiness's negative code.
                Assert.StartsWith("-", (string)sale.Item2["ResponseCode"]);
                Assert.Equal("001", (string)sale.Item2["TerminalId"]);
            }
            else
            {
                // A port that is not on the host's list is refused with 400 and code 104.
                Assert.Equal(400, sale.Item1);
                Assert.Equal("104", (string)sale.Item2["ResponseCode"]);
            }
        }

        [Fact]
        public void Bill_payment_and_identified_inquiries_carry_their_processing_codes()
        {
            var bill = Post("api/BillPayment", "\"BillId\":\"1234567890\",\"PayId\":\"4321\"");
            var inquiry = Post("api/IdentifiedInquiry", "\"InquiryId\":\"5555\"");
            var government = Post("api/GovernmentIdentifiedInquiry", "\"Amount\":\"30000\",\"InquiryId\":\"7777\"");
            // The list's top-level Amount of "1" is sent along with two rows of 10000 and 20000.
            var governmentList = Post("api/GovernmentIdentifiedInquiry", "\"Amount\":\"1\",\"InquiryIds\":[" +
                "{\"Index\":1,\"IBAN\":\"\",\"InquiryId\":\"11\",\"Amount\":10000}," +
                "{\"Index\":2,\"IBAN\":\"\",\"InquiryId\":\"22\",\"Amount\":20000}]");

            // Each kind of request carries its own processing code: 170000 for a bill, and 000001,
            // 000002 and 000003 for the three kinds of inquiry.
            Assert.Equal("170000", (string)bill["ProcessingCode"]);
            Assert.Equal("000001", (string)inquiry["ProcessingCode"]);
            Assert.Equal("5555", (string)inquiry["SaleId"]);
            Assert.Equal("000002", (string)government["ProcessingCode"]);
            Assert.Equal("7777", (string)government["SaleId"]);
            Assert.Equal("000003", (string)governmentList["ProcessingCode"]);
            // The list answer joins the row ids with a comma and gives the sum of the row amounts,
            // 30000, not the "1" that was sent.
            Assert.Equal("11,22", (string)governmentList["SaleId"]);
            Assert.Equal("30000", (string)governmentList["Amount"]);
        }

        [Fact]
        public void Commodity_basket_and_food_safety_reach_the_terminal_as_their_own_requests()
        {
            var commodity = Post("api/CommodityBasket", "\"Amount\":\"26000\"");
            // Each report is read right after its own request, so Count 1 returns that request's
            // row.
            var commodityRow = Post("api/TransactionReport", "\"Count\":1")["Items"][0];
            var food = Post("api/FoodSafety", "\"Amount\":\"27000\"");
            var foodRow = Post("api/TransactionReport", "\"Count\":1")["Items"][0];

            // These answers give the amount padded to twelve digits, unlike a sale, which echoes
            // "25000" unchanged.
            Assert.Equal("000000026000", (string)commodity["Amount"]);
            Assert.Equal("07", (string)commodityRow["TransactionType"]);
            Assert.Equal("000000027000", (string)food["Amount"]);
            Assert.Equal("09", (string)foodRow["TransactionType"]);
        }

        [Fact]
        public void Report_and_search_list_the_sales_made_before()
        {
            Post("api/Sale", "\"Amount\":\"41000\",\"OrderId\":\"R-FIRST\"");
            Post("api/Sale", "\"Amount\":\"42000\",\"OrderId\":\"R-SECOND\"");

            // Earlier tests in the collection also made sales, so Count 2 is expected to return
            // only the two sales just made, oldest first.
            var report = Post("api/TransactionReport", "\"Count\":2,\"TransactionType\":0");
            var search = Post("api/Search", "\"ParamOrderId\":\"R-FIRST\"");

            Assert.Equal(new[] { "41000", "42000" }, report["Items"].Select(i => (string)i["Amount"]).ToArray());
            // The order id R-FIRST is used nowhere else, so the search must find exactly one row.
            var found = Assert.Single(search["Items"]);
            Assert.Equal("41000", (string)found["Amount"]);
            Assert.Equal("R-FIRST", (string)found["OrderId"]);
        }

        [Fact]
        public void CardInfo_and_GetAccounts_answer_from_the_terminal_and_the_web_service()
        {
            var card = Post("api/CardInfo", "\"OrderId\":\"R-CARD\"");
            var accounts = ProgramHost.Post("api/GetAccounts", "{" + Lan + "}");

            // CardInfo masks the card as "603799**7890", with fewer stars than a sale's
            // "603799******7890".
            Assert.Equal("603799**7890", (string)card["CardNo"]);
            Assert.Equal(64, ((string)card["CardInfo"]).Length);
            Assert.Equal("R-CARD", (string)card["OrderId"]);
            Assert.Equal(new[] { 1, 2, 3 }, accounts["Accounts"].Select(a => (int)a["RowNo"]).ToArray());
        }

        /// <summary>
        /// Mono's WCF serves one HTTP request at a time, so here an abort can't reach a sale that
        /// is still running; PcPosBusinessTests aborts one through the same AbortPcPosOperation.
        /// </summary>
        [Fact]
        public void Abort_answers_for_the_device_session_and_needs_a_device()
        {
            // A finished sale leaves a device session behind for the abort to answer for.
            Post("api/Sale", "\"Amount\":\"25000\"");

            var abort = ProgramHost.Post("api/Abort", "{" + Lan + "}");
            // Without a device IP and port, an abort is refused with code 105.
            var noDevice = ProgramHost.Send("POST", "api/Abort", "{\"ConnectionType\":\"Lan\"}");

            Assert.Equal("0", (string)abort["ResponseCode"]);
            Assert.Equal(400, noDevice.Item1);
            Assert.Equal("105", (string)noDevice.Item2["ResponseCode"]);
        }

        [Fact]
        public void GetDevices_finds_the_terminal_announcing_itself()
        {
            _standIns.Terminal.Announce(18101);

            var devices = ProgramHost.Get("api/GetDevices/18101/2000");

            // Only the entry with ConnectionType 1 is checked. Its Port is the terminal's own
            // 18888, not the port it announced on.
            var device = Assert.Single(devices, d => (int)d["ConnectionType"] == 1);
            Assert.Equal("12345678", (string)device["TerminalId"]);
            Assert.Equal("18888", (string)device["Port"]);
        }

        /// <summary>
        /// Each body leaves out one field or sets it to a bad value: ConnectionType 101, DeviceIp
        /// 102, Amount 110, BillId 113, a Count of 0 127, TerminalId 130, RRN 132.
        /// </summary>
        [Theory]
        [InlineData("api/Sale", "{\"DeviceIp\":\"127.0.0.1\",\"DevicePort\":\"18888\",\"Amount\":\"1000\"}", "101")]
        [InlineData("api/Sale", "{\"ConnectionType\":\"Lan\",\"DevicePort\":\"18888\",\"Amount\":\"1000\"}", "102")]
        [InlineData("api/Sale", "{" + Lan + "}", "110")]
        [InlineData("api/BillPayment", "{" + Lan + ",\"PayId\":\"1\"}", "113")]
        [InlineData("api/TransactionReport", "{" + Lan + ",\"Count\":0}", "127")]
        [InlineData("api/MagicInquiry", "{\"SerialPort\":\"/dev/ttyS0\",\"MerchantId\":\"1\",\"RRN\":\"1\"}", "130")]
        [InlineData("api/MagicInquiry", "{\"SerialPort\":\"/dev/ttyS0\",\"TerminalId\":\"1\",\"MerchantId\":\"1\"}", "132")]
        public void A_missing_required_field_answers_400_with_its_code(string path, string body, string code)
        {
            var answer = ProgramHost.Send("POST", path, body);

            Assert.Equal(400, answer.Item1);
            Assert.Equal(code, (string)answer.Item2["ResponseCode"]);
        }
    }
}
