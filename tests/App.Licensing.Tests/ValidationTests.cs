/*
 * Exercises ActivationClient with xUnit, checking how license codes are validated against an RSA
 * validation key, how settings combine into CheckKind flags, and how state moves between clients.
 * Most clients use the shared public-only key, so no test can produce a genuine signature. A
 * client built with an empty code stays modifiable, which lets tests set flags, serialize and
 * reload payloads, and compare the results. A non-empty code locks the settings. The other tests
 * trace derived values: validity days against the install date, machine id hashing, and parsing of
 * counts and key=value info.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace App.Licensing.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Built once for the class. Its private half is dropped, so a signature can only be
        /// forged.
        /// </summary>
        private static readonly string Key = TestKeys.NewValidationKey();

        /// <summary>
        /// Yields inputs that must all fail validation: a forged signature, a truncated code,
        /// non-base64 text, an empty string and null.
        /// </summary>
        public static IEnumerable<object[]> BadCodes()
        {
            byte[] payload = new ActivationClient(string.Empty, Key).Serialize();
            // 128 bytes is the signature length for the 1024-bit key that TestKeys creates (1024 /
            // 8). The fixed seed keeps the forged bytes the same on every run.
            byte[] signature = new byte[128];
            new Random(7).NextBytes(signature);
            byte[] forged = ArrayUtil.Concat(new byte[][] { payload, signature });
            yield return new object[] { Convert.ToBase64String(forged) };
            // Dropping the last 10 bytes cuts into the forged signature, so the code is
            // well-formed base64 but too short.
            yield return new object[] { Convert.ToBase64String(forged, 0, forged.Length - 10) };
            yield return new object[] { "not base64 at all!" };
            yield return new object[] { string.Empty };
            yield return new object[] { null };
        }

        [Theory]
        [MemberData(nameof(BadCodes))]
        public void ABadLicenseCodeFailsValidation(string code)
        {
            ActivationClient client = new ActivationClient(code, Key);

            Assert.Equal(LicenseState.ValidationFailed, client.Status);
            Assert.False(client.IsActivated());
            Assert.False(client.HasPremiumFeatures());
            // A failed validation must also record an error message under the ValidationFailed
            // state.
            Assert.NotNull(client.GetError(LicenseState.ValidationFailed));
        }

        [Fact]
        public void AValidationKeyIsRequired()
        {
            // An empty key gives an ArgumentException. Unreadable key text must throw exactly
            // Exception, because Assert.Throws does not accept derived exception types.
            Assert.Throws<ArgumentException>(() => new ActivationClient("code", string.Empty));
            Assert.Throws<Exception>(() => new ActivationClient("code", "not base64!"));
        }

        [Fact]
        public void SettingsComposeWithoutACode()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            AssemblyName name = new AssemblyName("Product, Version=1.2.3.4");

            client.AllowRead = true;
            client.AllowExport = true;
            client.IsActive = true;
            client.IsEnabled = true;
            client.AssemblyName = name;
            client.Value = "http://127.0.0.1:1/";
            // Clearing AllowExport after setting it checks that a setter removes only its own
            // flag.
            client.AllowExport = false;

            Assert.True(client.AllowRead);
            Assert.False(client.AllowExport);
            Assert.True(client.IsActive && client.IsEnabled && client.HasAssemblyName);
            Assert.Equal(CheckKind.Read | CheckKind.Active | CheckKind.Enabled | CheckKind.AssemblyNameSet | CheckKind.CustomServerAddress, client.Checks);
            Assert.Same(name, client.AssemblyName);

            // Setting the name and value to null clears AssemblyNameSet and CustomServerAddress.
            // Setting IsEnabled to false clears Enabled, leaving only Read and Active.
            client.AssemblyName = null;
            client.Value = null;
            client.IsEnabled = false;
            Assert.Equal(CheckKind.Read | CheckKind.Active, client.Checks);
            Assert.False(client.IsActivated());
        }

        [Fact]
        public void SettingsAreReadOnlyOnceACodeIsSet()
        {
            // Any non-empty code makes the client read-only, whether or not the code later
            // validates.
            ActivationClient client = new ActivationClient("c29tZSBjb2Rl", Key);

            Assert.False(client.CanModify);
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => client.AllowWrite = true);
            Assert.Equal(MessageCatalog.GetString(5155), error.Message);
            Assert.Throws<InvalidOperationException>(() => client.Value = "http://127.0.0.1:1/");
            Assert.Throws<InvalidOperationException>(() => client.KeyText = "AAAA");
            // No flags are set from a locked client's code.
            Assert.Equal(0, (int)client.Checks);
        }

        [Fact]
        public void UnprotectGivesTheCustomAddressOrNothingWithoutAKey()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            // With no custom address set, Unprotect returns an empty string rather than null.
            Assert.Equal(string.Empty, client.Unprotect());

            client.Value = "http://127.0.0.1:1/";
            Assert.Equal("http://127.0.0.1:1/", client.Unprotect());
        }

        [Fact]
        public void UnprotectEncodesTheStateWithTheServerKey()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            client.AllowRead = true;
            client.ServerResponse = new byte[] { 1, 2, 3 };

            // With ServerResponse set, Unprotect returns base64 ciphertext that CipherUtil.Decrypt
            // reverses using the same bytes as key.
            byte[] encoded = Convert.FromBase64String(client.Unprotect());
            byte[] state = CipherUtil.Decrypt(encoded, client.ServerResponse);

            Assert.Equal((int)CheckKind.AllowWrite, BitConverter.ToInt32(state, 0));
            // Unprotect only encodes the state and leaves Checks unchanged.
            Assert.Equal(CheckKind.AllowRead, client.Checks);
        }

        [Fact]
        public void AVerifiedPayloadLoadsEveryLicenseField()
        {
            ActivationClient source = new ActivationClient(string.Empty, Key);
            source.Checks = CheckKind.MachineBound | CheckKind.Expiration;
            source.ExpiresAt = new DateTime(2030, 1, 2);
            source.ExpectedId = new byte[] { 9, 8 };
            source.Edition = "user=Ann";
            source.CapacityValue = 60;
            source.AssemblyIdentity = new AssemblyName("Product");
            ActivationClient target = new ActivationClient(string.Empty, Key);

            // Deserialize loads the bytes without signature checking, so an unsigned payload from
            // another client can be used here.
            target.Deserialize(source.Serialize());

            // Serializing the target gives the same bytes as the source, so every field
            // round-trips.
            Assert.Equal(source.Serialize(), target.Serialize());
            Assert.Equal(source.ExpiresAt, target.ExpiresAt);
            Assert.Equal("Ann", target.GetLicenseInfo("user")["user"]);
            // ResetState must return the client to the serialized form of a freshly constructed
            // one.
            target.ResetState();
            Assert.Equal(new ActivationClient(string.Empty, Key).Serialize(), target.Serialize());
        }

        [Fact]
        public void TheValidityPeriodRestrictsAfterItsDays()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            client.InstallDate = DateTime.Now.AddDays(-31);
            // With no validity period set, an install 31 days ago is not restricted.
            Assert.False(client.CheckRestricted());

            client.ValidityPeriod = 30;
            // 31 days elapsed is more than a 30-day period, so the client is restricted; 32 days
            // covers it again.
            Assert.True(client.CheckRestricted());
            client.ValidityPeriod = 32;
            Assert.False(client.CheckRestricted());
        }

        [Fact]
        public void TheMachineIdIsBoundThroughKeyText()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            string plain = client.GetMachineId();
            client.HashEnabled = true;
            string hashed = client.GetMachineId();

            Assert.Equal(Environment.MachineName, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(plain)));
            // Plain mode base64-encodes the UTF-8 machine name, while hash mode yields 16 bytes.
            Assert.Equal(16, Convert.FromBase64String(hashed).Length);
            Assert.False(client.VerifyMachineName());
            Assert.NotNull(client.Errors[LicenseState.MachineMismatch]);

            // Binding succeeds only when KeyText matches the id in the current hash mode; the
            // plain id fails once hashing is on.
            client.KeyText = hashed;
            Assert.True(client.VerifyMachineName());
            client.KeyText = plain;
            Assert.False(client.VerifyMachineName());
        }

        [Fact]
        public void AssignFromCarriesTheState()
        {
            ActivationClient source = new ActivationClient(string.Empty, Key);
            source.AllowShare = true;
            source.Value = "http://127.0.0.1:1/";
            source.AssemblyName = new AssemblyName("Product");
            // The target has a different key, so state is carried between clients regardless of
            // their keys.
            ActivationClient target = new ActivationClient(string.Empty, TestKeys.NewValidationKey());

            target.AssignFrom(source);

            Assert.Equal(source.Checks, target.Checks);
            Assert.Equal(source.State, target.State);
            Assert.Equal("http://127.0.0.1:1/", target.Value);
            Assert.Equal("Product", target.AssemblyName.Name);
            // The assembly name is copied into a new object, not shared.
            Assert.NotSame(source.AssemblyName, target.AssemblyName);
        }

        [Fact]
        public void CountsAndInfoAreReadFromTheirText()
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            string separator = MessageCatalog.GetString(6916);

            // From the fields code, 3 and 7, the count is 7. With no separator, or empty text,
            // DefaultCount is used.
            Assert.Equal(7, client.FetchCount("code" + separator + "3" + separator + "7"));
            Assert.Equal(ActivationClient.DefaultCount, client.FetchCount("code"));
            Assert.Equal(ActivationClient.DefaultCount, client.FetchCount(string.Empty));
            Assert.Empty(client.GetLicenseInfo(null));

            // The field without '=' is skipped, leaving two entries. Passing a key returns only
            // that entry.
            Assert.Equal(2, ActivationClient.ParseLicenseInfo("user=Ann#seats=5#junk", null).Count);
            Assert.Equal("5", ActivationClient.ParseLicenseInfo("user=Ann#seats=5", "seats")["seats"]);
            Assert.Single(ActivationClient.ParseLicenseInfo("user=Ann#seats=5", "seats"));
        }
    }
}
