/*
 * Tests the client's service calls against a LicenseServer on a free loopback port, which refuses
 * every request. xUnit builds a new instance for each test and disposes it afterwards, so each
 * test has its own server. Refusals are expected as ServerException errors stored under a
 * LicenseState key. The remaining tests cover paths that send no request: key checks, a missing
 * address, and encryption round trips.
 */
using System;
using App.Licensing.Stubs;
using Xunit;

namespace App.Licensing.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Twenty-four capital letters; tests 904 and 905 show that a 25th character, or a digit,
        /// is rejected.
        /// </summary>
        private const string WellFormedKey = "ABCDEFGHIJKLMNOPQRSTUVWX";
        private static readonly string Key = TestKeys.NewValidationKey();
        /// <summary>
        /// Port 0 makes Start pick a free port, so parallel runs do not collide.
        /// </summary>
        private readonly LicenseServer server = LicenseServer.Start(0);
        private readonly ActivationClient client;

        public ServiceTests()
        {
            client = new ActivationClient(string.Empty, Key);
            // Value holds the service address the client posts to.
            client.Value = server.Address;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private static void AssertRefused(Exception error, int action)
        {
            Assert.IsType<ServerException>(error);
            // MessageCatalog gives each id as decimal text, so an action appears in the message
            // as, for example, 7088.
            Assert.StartsWith("refused " + MessageCatalog.GetString(action), error.Message);
        }

        [Fact]
        public void TheServiceRefusesAnActivation()
        {
            Assert.Equal(ActivationResult.Failed, client.Fetch(WellFormedKey, "user"));
            AssertRefused(client.GetError(LicenseState.ErrorState), 7088);
            // The server echoes the machine field, which the test expects to be the Base64 of the
            // machine name bytes.
            Assert.EndsWith(Convert.ToBase64String(client.GetMachineNameBytes()), client.GetError(LicenseState.ErrorState).Message);

            // Clearing the errors ensures the next assertion sees only the error from Activate.
            client.Errors.Clear();
            Assert.False(client.Activate(WellFormedKey, "user"));
            AssertRefused(client.GetError(LicenseState.ErrorState), 7088);
            // A refused activation must leave the client open to changes.
            Assert.True(client.CanModify);
        }

        [Fact]
        public void TheServiceRefusesRequestsAndUpdates()
        {
            // Requests and updates store their errors under Pending rather than ErrorState.
            Assert.False(client.RequestActivation("code", null));
            AssertRefused(client.GetError(LicenseState.Pending), 9108);

            Assert.Null(client.FetchServerData("code"));
            AssertRefused(client.GetError(LicenseState.Pending), 9151);

            Assert.False(client.UpdateLicense("edition"));
            AssertRefused(client.GetError(LicenseState.Pending), 9217);
        }

        [Fact]
        public void AMalformedKeyIsRefusedWithoutARequest()
        {
            // Without an address, the three-letter key fails its format check before any request,
            // so no error is stored.
            client.Value = null;

            Assert.Equal(ActivationResult.InvalidKey, client.Fetch("ABC"));
            Assert.Null(client.GetError(LicenseState.ErrorState));
        }

        [Fact]
        public void NoServerAddressIsReportedAsAnError()
        {
            client.Value = null;

            Assert.Equal(ActivationResult.Failed, client.Fetch(WellFormedKey));
            // With a well-formed key but no address, the error text is the message with id 7117.
            Assert.Equal(MessageCatalog.GetString(7117), client.GetError(LicenseState.ErrorState).Message);
        }

        [Fact]
        public void EncryptThenDecryptReturnsTheText()
        {
            // Every ValidationMode, None included, must round-trip text with a non-ASCII character
            // and leave empty text empty.
            foreach (ValidationMode mode in Enum.GetValues(typeof(ValidationMode)))
            {
                client.EncryptionMode = mode;
                Assert.Equal("seats=5 é", client.Decrypt(client.Encrypt("seats=5 é")));
                Assert.Equal(string.Empty, client.Encrypt(string.Empty));
            }

            client.EncryptionMode = ValidationMode.Default;
            byte[] sealedText = Convert.FromBase64String(client.Encrypt("seats=5"));
            // Flipping one bit of the first byte of the output must make Decrypt return null
            // rather than throw.
            sealedText[0] ^= 1;
            Assert.Null(client.Decrypt(Convert.ToBase64String(sealedText)));
            // Two encryptions of the same text must differ, so the output carries fresh randomness
            // each time.
            Assert.NotEqual(client.Encrypt("seats=5"), client.Encrypt("seats=5"));
        }

        [Fact]
        public void KeysAreCheckedForLengthAndAlphabet()
        {
            Assert.True(ActivationClient.IsValidKey(WellFormedKey));
            Assert.False(ActivationClient.IsValidKey(WellFormedKey + "Y"));
            Assert.False(ActivationClient.IsValidKey("ABCDEFGHIJKLMNOPQRSTUVW1"));
            Assert.False(ActivationClient.IsValidKey(null));

            string base64 = client.TryEncodeText(WellFormedKey);
            // Fifteen bytes for 24 characters is 120 bits, or 5 bits for each character.
            Assert.Equal(15, Convert.FromBase64String(base64).Length);
            Assert.Equal(WellFormedKey, client.TryDecodeText(base64));
            // Text that fails the key format gives null instead of an encoding.
            Assert.Null(client.TryEncodeText("abc"));
        }
    }
}
