/*
 * Checks that EncryptionHandler.EncryptString changes its input and that DecryptString restores
 * it, and that DecryptString returns an empty string for input that is not base64 or that
 * EncryptString did not produce.
 */
using JetLoginTool.Engine;
using Xunit;

namespace JetLoginTool.Tests
{
    public class EncryptionHandlerTests
    {
        [Fact]
        public void ProtectedStringsReadBackAndBadInputReadsEmpty()
        {
            string protectedText = EncryptionHandler.EncryptString("p4ss word");
            Assert.NotEqual("p4ss word", protectedText);
            Assert.Equal("p4ss word", EncryptionHandler.DecryptString(protectedText));
            Assert.Equal("", EncryptionHandler.DecryptString("not base64!"));
            Assert.Equal("", EncryptionHandler.DecryptString("AAAA"));
        }
    }
}
