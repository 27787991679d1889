/*
 * Checks configuration loading and the CryptographyHelper of the webcontrols assembly. A missing
 * web.config path throws, encryption round-trips only under the same key, and a value encoded by
 * one assembly decodes in the other. The hash and the salt have fixed shapes.
 */
extern alias webcontrols;
using System;
using System.Configuration;
using webcontrols::DalviVio.My.Web.UI.WebControls.Security;
using Xunit;

namespace DalviVio.My.Tests
{
    public class ConfigurationAndCryptographyTests
    {
        [Fact]
        public void MissingWebConfigurationFileIsRefused()
        {
            Assert.Throws<ConfigurationErrorsException>(() => DalviVio.My.Configuration.Configuration.GetWebConfiguration("/no/such/web.config"));
        }

        [Fact]
        public void EncryptedValueDecryptsOnlyWithItsKey()
        {
            var encrypted = CryptographyHelper.Encrypt("secret value", "key");

            Assert.NotEqual("secret value", encrypted);
            Assert.Equal("secret value", CryptographyHelper.Decrypt(encrypted, "key"));
            // A wrong key gives null rather than throwing, and so does CreateMask. With the right
            // key, CreateMask gives one mask character per plain-text character: 12 for "secret
            // value".
            Assert.Null(CryptographyHelper.Decrypt(encrypted, "other key"));
            Assert.Equal("************", CryptographyHelper.CreateMask(encrypted, "key", '*'));
            Assert.Null(CryptographyHelper.CreateMask(encrypted, "other key", '*'));
        }

        [Fact]
        public void EncodedValueDecodes()
        {
            // A null key is accepted by both Encode and Decode.
            var encoded = CryptographyHelper.Encode(@"C:\storage\1", null);

            Assert.Equal(@"C:\storage\1", CryptographyHelper.Decode(encoded, null));
            // This unaliased name resolves to the main assembly's class, so the encoded value
            // crosses assemblies.
            Assert.Equal(@"C:\storage\1", DalviVio.My.Web.UI.WebControls.Security.CryptographyHelper.Decode(encoded, null));
        }

        [Fact]
        public void HashAndSaltHaveTheirKnownForm()
        {
            // The digest comes back as 64 lowercase hex characters, so the text is hashed with no
            // key or salt.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", CryptographyHelper.EncryptSHA256("abc"));
            var salt = CryptographyHelper.CreateSalt32Bytes();
            // The salt is Base64 of 32 random bytes, and two calls differ.
            Assert.Equal(32, Convert.FromBase64String(salt).Length);
            Assert.NotEqual(salt, CryptographyHelper.CreateSalt32Bytes());
        }
    }
}
