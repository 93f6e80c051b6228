/*
 * The test checks that OIDs.AlgorithmToString turns several algorithm codes into their display
 * names, and gives "Unknown algorithm" for code 0.
 */
using JalroBex;
using Xunit;

namespace GarriDex.Tests
{
    public class OIDsTests
    {
        [Fact]
        public void AlgorithmCodesHaveTheirNames()
        {
            Assert.Equal("RSA digital signature with SHA1 digest", OIDs.AlgorithmToString(3));
            Assert.Equal("DSA digital signature with SHA1 digest", OIDs.AlgorithmToString(5));
            Assert.Equal("RSA digital signature with SHA-256 digest", OIDs.AlgorithmToString(8));
            Assert.Equal("DSA digital signature with SHA-256 digest", OIDs.AlgorithmToString(11));
            Assert.Equal("RSA-PSS digital signature", OIDs.AlgorithmToString(13));
            // Code 0 is also what TElX509Certificate.SignatureAlgorithm returns for a signature
            // OID it does not map.
            Assert.Equal("Unknown algorithm", OIDs.AlgorithmToString(0));
        }
    }
}
