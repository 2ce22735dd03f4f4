using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void StoredPasswordDecryptsToWhatWasEncrypted()
        {
            string stored = Crypto.Encrypt("P@ss wörd");
            Assert.NotEqual("P@ss wörd", stored);
            Assert.Equal("P@ss wörd", Crypto.Decrypt(stored));
        }
    }
}
