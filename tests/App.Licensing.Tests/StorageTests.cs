/*
 * Saves, loads and deletes a license code through each LicenseKind store. Files are named by
 * ProductKey, registry values by TrialKey, and assembly resources by SubscriptionKey together with
 * OwnerAssembly. Failures are expected to be stored as errors under LicenseState.Pending rather
 * than thrown. Each file or registry test uses a fresh temporary path or a GUID key, so runs never
 * see each other's data.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace App.Licensing.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Codes are compared only as strings; the tests never read their content.
        /// </summary>
        private const string Code = "c3RvcmVkIGNvZGU=";
        private static readonly string Key = TestKeys.NewValidationKey();

        private static ActivationClient NewClient(LicenseKind kind, string code)
        {
            // The constructor's code is what TrySave writes; readers start with an empty code and
            // get theirs from TryLoad.
            ActivationClient client = new ActivationClient(code, Key);
            client.Kind = kind;
            return client;
        }

        [Fact]
        public void ACodeIsSavedLoadedAndDeletedThroughAFile()
        {
            string path = TestKeys.TempPath();
            ActivationClient writer = NewClient(LicenseKind.File, Code);
            writer.ProductKey = path;
            Assert.True(writer.TrySave());

            ActivationClient reader = NewClient(LicenseKind.File, string.Empty);
            reader.ProductKey = path;
            Assert.True(reader.TryLoad());
            Assert.Equal(Code, reader.LicenseKey);
            // Status validates the loaded code against Key, and the test expects exactly
            // ValidationFailed.
            Assert.Equal(LicenseState.ValidationFailed, reader.Status);

            Assert.True(reader.TryDelete());
            Assert.False(File.Exists(path));
            // The second delete finds no file and returns false instead of throwing.
            Assert.False(reader.TryDelete());
        }

        [Fact]
        public void AChangedLicenseFileIsLoadedAgain()
        {
            string path = TestKeys.TempPath();
            File.WriteAllText(path, "Zmlyc3Q=");
            ActivationClient client = NewClient(LicenseKind.File, string.Empty);
            client.ProductKey = path;
            Assert.True(client.TryLoad());

            // The test relies on Reporter.Update to start watching the file before it is
            // rewritten.
            client.Reporter.Update();
            File.WriteAllText(path, Code);

            // The change is loaded on the watcher's own thread, so the test polls for up to 10
            // seconds instead of reading once.
            Assert.True(SpinWait.SpinUntil(() => client.LicenseKey == Code, 10000));

            string moved = TestKeys.TempPath();
            // Changing ProductKey alone does not move the watch; Update must run again for the new
            // path to be watched.
            client.ProductKey = moved;
            client.Reporter.Update();
            File.WriteAllText(moved, "bW92ZWQ=");
            Assert.True(SpinWait.SpinUntil(() => client.LicenseKey == "bW92ZWQ=", 10000));
            client.ClearCache();

            ActivationClient unsaved = NewClient(LicenseKind.File, string.Empty);
            // TempPath gives a path that does not exist, so this parent folder is missing and
            // Update is expected to return without throwing.
            unsaved.ProductKey = Path.Combine(TestKeys.TempPath(), "license");
            Assert.Null(Record.Exception(() => unsaved.Reporter.Update()));
        }

        [Fact]
        public void ACodeIsSavedLoadedAndDeletedThroughTheRegistry()
        {
            // The part after '@' names the registry value, and the GUID gives each run its own
            // subkey.
            string keyPath = MessageCatalog.GetString(8447) + @"\Software\AppLicensingTests\" + Guid.NewGuid().ToString("N") + "@Code";
            ActivationClient writer = NewClient(LicenseKind.Registry, Code);
            writer.TrialKey = keyPath;
            Assert.True(writer.TrySave());

            ActivationClient reader = NewClient(LicenseKind.Registry, string.Empty);
            reader.TrialKey = keyPath;
            Assert.True(reader.TryLoad());
            Assert.Equal(Code, reader.LicenseKey);

            Assert.True(reader.TryDelete());
            // Once the value is deleted, loading fails and leaves an error under Pending.
            Assert.False(reader.TryLoad());
            Assert.NotNull(reader.GetError(LicenseState.Pending));
        }

        /// <summary>
        /// One resource name is plain and the other carries a comma; each is expected to yield its
        /// own code.
        /// </summary>
        [Theory]
        [InlineData("license.txt", "bWFuaWZlc3QgY29kZQ==")]
        [InlineData("App.Licensing.Tests.Codes,Code", "cmVzb3VyY2UgY29kZQ==")]
        public void ACodeIsLoadedFromAResource(string resource, string expected)
        {
            ActivationClient client = NewClient(LicenseKind.Resource, string.Empty);
            // Resources are looked up in OwnerAssembly, which here is the test assembly.
            client.OwnerAssembly = typeof(StorageTests).Assembly;
            client.SubscriptionKey = resource;

            Assert.True(client.TryLoad());
            Assert.Equal(expected, client.LicenseKey);
        }

        [Fact]
        public void SavingToAResourceFails()
        {
            ActivationClient client = NewClient(LicenseKind.Resource, Code);
            client.SubscriptionKey = "license.txt";

            // A resource cannot be written, so saving fails and stores an
            // InvalidOperationException instead of throwing.
            Assert.False(client.TrySave());
            Assert.IsType<InvalidOperationException>(client.GetError(LicenseState.Pending));
        }

        [Fact]
        public void AMissingFileOrKeyIsReportedAsAnError()
        {
            ActivationClient file = NewClient(LicenseKind.File, string.Empty);
            file.ProductKey = TestKeys.TempPath();
            Assert.False(file.TryLoad());
            // Each store reports missing input its own way: the file as a FileNotFoundException,
            // and the registry and resource as catalog messages 8695 and 7766.
            Assert.IsType<FileNotFoundException>(file.GetError(LicenseState.Pending));

            ActivationClient registry = NewClient(LicenseKind.Registry, string.Empty);
            registry.TrialKey = MessageCatalog.GetString(8447) + @"\Software\AppLicensingTests\Missing@Code";
            Assert.False(registry.TryLoad());
            Assert.Equal(MessageCatalog.GetString(8695), registry.GetError(LicenseState.Pending).Message);

            ActivationClient resource = NewClient(LicenseKind.Resource, string.Empty);
            resource.OwnerAssembly = typeof(StorageTests).Assembly;
            resource.SubscriptionKey = "missing.txt";
            Assert.False(resource.TryLoad());
            Assert.Equal(MessageCatalog.GetString(7766), resource.GetError(LicenseState.Pending).Message);
        }
    }
}
