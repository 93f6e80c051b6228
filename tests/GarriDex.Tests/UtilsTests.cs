/*
 * Checks that Utils.ByteArrayToString writes bytes as space-separated decimals, with 5 written as
 * "05", and turns an empty array into an empty string.
 */
using Xunit;

namespace GarriDex.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void BytesAreWrittenAsDecimalNumbers()
        {
            Assert.Equal("05 255", Utils.ByteArrayToString(new byte[] { 5, 255 }));
            Assert.Equal(string.Empty, Utils.ByteArrayToString(new byte[0]));
        }
    }
}
