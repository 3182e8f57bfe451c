/*
 * Runs the create, delete and generate-key-files activities on an RSA key container named uniquely
 * per test instance, then checks the container's state through KeyContainers. Each step is built
 * as markup, loaded into its binder with a new StepContext, and executed. Dispose clears the
 * container at every KeyContainerLevel where it still exists and deletes the temp folder that
 * holds the generated key files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Activities.Cryptography;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Helpers;
using Xunit;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// The key container jobs: create, delete and generate key files, each on a container of its
    /// own that the test removes.
    /// </summary>
    public class KeyContainerStepTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps containers from other runs out of these checks.
        /// </summary>
        private readonly string name = "test-" + Guid.NewGuid().ToString("N");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "keycontainer-" + Guid.NewGuid().ToString("N"));

        public KeyContainerStepTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Every level is tried because a test may leave the container at the user level, the
            // machine level, or neither.
            foreach (KeyContainerLevel level in Enum.GetValues(typeof(KeyContainerLevel)))
            {
                if (!KeyContainers.Exists(name, level)) continue;
                var rsa = KeyContainers.Open(name, level, false);
                // Turning off persistence before Clear deletes the stored key instead of only
                // releasing the handle.
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A new context per step, so no state carries over between steps.
        /// </summary>
        private static void Run<TActivity, TBinder>(string xml) where TActivity : ActivityInfo, new() where TBinder : GenericBinder, new()
        {
            var context = new StepContext(new CryptographyAction());
            var binder = new TBinder();
            binder.Load(new AmlParam(XElement.Parse(xml)), context);
            new TActivity().Execute(new ExecuteArgs { Binder = binder, Context = context });
        }

        private void Create(string level)
        {
            // KEYSIZE is fixed at 1024, which CreateKeepsANewKeyOfTheSizeAtTheLevel reads back.
            Run<CreateActivity, CreateBinder>("<amcryptography ACTIVITY=\"create\" KEYCONTAINERNAME=\"" + name + "\" KEYCONTAINERLEVEL=\"" + level + "\" KEYSIZE=\"1024\" />");
        }

        private void Delete(string level)
        {
            Run<DeleteActivity, DeleteBinder>("<amcryptography ACTIVITY=\"delete\" KEYCONTAINERNAME=\"" + name + "\" KEYCONTAINERLEVEL=\"" + level + "\" />");
        }

        private void GenerateKeyFiles(string overwrite)
        {
            Run<GenerateKeyFilesActivity, GenerateKeyFilesBinder>("<amcryptography ACTIVITY=\"generate_key_files\" KEYCONTAINERNAME=\"" + name
                + "\" PRIKEYFILE=\"" + Path.Combine(folder, "pri.xml") + "\" PUBKEYFILE=\"" + Path.Combine(folder, "pub.xml") + "\" " + overwrite + " />");
        }

        [Theory]
        [InlineData("user", KeyContainerLevel.User)]
        [InlineData("machine", KeyContainerLevel.Machine)]
        public void CreateKeepsANewKeyOfTheSizeAtTheLevel(string markup, KeyContainerLevel level)
        {
            Create(markup);

            Assert.True(KeyContainers.Exists(name, level));
            // Creating at one level must not make the container visible at the other.
            Assert.False(KeyContainers.Exists(name, level == KeyContainerLevel.User ? KeyContainerLevel.Machine : KeyContainerLevel.User));
            using (var rsa = KeyContainers.Open(name, level, false))
                Assert.Equal(1024, rsa.KeySize);
        }

        [Fact]
        public void DeleteRemovesTheContainer()
        {
            Create("machine");

            Delete("machine");

            Assert.False(KeyContainers.Exists(name, KeyContainerLevel.Machine));
        }

        [Fact]
        public void GenerateKeyFilesWritesTheContainersKeyPair()
        {
            Create("user");

            GenerateKeyFiles("");

            using (var rsa = KeyContainers.Open(name, KeyContainerLevel.User, false))
            {
                // The private file must match the container's full key pair, and the public file
                // its public part.
                Assert.Equal(rsa.ToXmlString(true), File.ReadAllText(Path.Combine(folder, "pri.xml")));
                Assert.Equal(rsa.ToXmlString(false), File.ReadAllText(Path.Combine(folder, "pub.xml")));
            }
        }

        [Fact]
        public void ErrorsOfTheKeyContainerSteps()
        {
            Create("user");
            // A second create of the same name at the same level must refuse rather than replace
            // the key.
            var twice = Assert.Throws<ActivityException>(() => Create("user"));
            Assert.Equal((int)CryptographyErrors.KeyContainerAlreadyExist, twice.Code);

            // The container exists only at the user level, so a machine-level delete finds
            // nothing.
            var missing = Assert.Throws<ActivityException>(() => Delete("machine"));
            Assert.Equal((int)CryptographyErrors.KeyContainerNotExist, missing.Code);

            File.WriteAllText(Path.Combine(folder, "pub.xml"), "old");
            // Permission to overwrite the private file does not cover an existing public file, so
            // the step refuses, names pub.xml and leaves it unchanged.
            var exists = Assert.Throws<ActivityException>(() => GenerateKeyFiles("OVERWRITEPRIKEYFILE=\"yes\""));
            Assert.Equal((int)CryptographyErrors.FileAlreadyExist, exists.Code);
            Assert.Contains("pub.xml", exists.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "pub.xml")));

            // With OVERWRITEPUBKEYFILE set, the existing pub.xml is replaced.
            GenerateKeyFiles("OVERWRITEPUBKEYFILE=\"yes\"");
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(folder, "pub.xml")));
        }
    }
}
