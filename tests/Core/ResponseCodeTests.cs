/*
 * Checks the message Utility.GetResponseCodeMessage gives for a response code, including an
 * unknown code such as "999", which falls through to the default text.
 */
using Belrotor.PcPos.Core.Common;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    public class ResponseCodeTests
    {
        [Theory]
        [InlineData("00", "موفق: تراکنش با موفقيت انجام شد.")]
        [InlineData("460", "موفق: تراکنش به درستي انجام شده است")]
        [InlineData("999", "خطا ناشناخته")]
        public void A_code_is_described_by_the_resources_then_the_table_then_the_default(string code, string message)
        {
            Assert.Equal(message, Utility.GetResponseCodeMessage(code));
        }
    }
}
