/*
 * Runs the OpenPGP activities (encrypt and sign, decrypt and verify, sign, verify) through their
 * binders on files in a per-test folder, with the KeyRings rings added to each step. gpg checks
 * what the steps write, and the steps read what gpg writes. Each run fills a StepContext dataset
 * whose rows carry results such as Result, Source, Destination, Signer, Validity and Signature.
 * Signer and Recipient children carry the ring passphrase encrypted once by a separate
 * StepContext, and the contexts that Run makes accept it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Activities.Cryptography;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using Xunit;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// The OpenPGP steps run through their activities on files in a folder of their own; what they
    /// write is read back by gpg, and what gpg writes is read by them.
    /// </summary>
    public class OpenPgpStepTests : IDisposable
    {
        /// <summary>
        /// Made once for the class; each test's contexts read this same encrypted text.
        /// </summary>
        private static readonly string Secret = new StepContext(new CryptographyAction()).Encrypt(KeyRings.Passphrase);
        /// <summary>
        /// Alice signs and Bob receives; both use the same ring passphrase.
        /// </summary>
        private static readonly string Alice = "<Signer KeyId=\"alice@example.com\" Password=\"" + Secret + "\"/>";
        private static readonly string Bob = "<Recipient KeyId=\"bob@example.com\" Password=\"" + Secret + "\"/>";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pgpsteps-" + Guid.NewGuid().ToString("N"));

        public OpenPgpStepTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "in"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EncryptAndSign_WildcardArmored_AndTar_GpgDecryptsAndVerifies()
        {
            // c.log is left out by the *.txt wildcard, so only two rows are expected.
            Files("a.txt", "b.txt", "c.log");
            var rows = Rows(Run<EncryptAndSignBinder>(new EncryptAndSignActivity(),
                "INPUTFILE=\"~/in/*.txt\" OUTPUTFILE=\"~/out/\" APPENDEXTENSION=\"pgp\" ARMOR=\"yes\" RESULTDATASET=\"r\"", Bob + Alice));
            // Rows follow the file order a.txt, b.txt.
            Assert.Equal(new[] { "a.txt", "b.txt" }, rows.Select(r => Path.GetFileName(r["Source"])));
            Assert.All(rows, r => Assert.Equal(new[] { "True", "bob@example.com", "alice@example.com" },
                                               new[] { r["Result"], r["Recipient"], r["Signer"] }));
            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", File.ReadAllText(Out("a.txt.pgp")));
            // gpg prints the plain text and its signature check, and the Gpg helper joins both
            // into one string.
            var output = Gpg("--passphrase", KeyRings.Passphrase, "--decrypt", Out("b.txt.pgp"));
            Assert.Contains("text of b.txt", output);
            Assert.Contains("Good signature from \"Alice", output);

            // With TAR the two files go into one archive at the given destination, so there is a
            // single row.
            var tar = Rows(Run<EncryptAndSignBinder>(new EncryptAndSignActivity(),
                "INPUTFILE=\"~/in/*.txt\" OUTPUTFILE=\"~/out/all.tar.pgp\" TAR=\"yes\" RESULTDATASET=\"r\"", Bob + Alice)).Single();
            Assert.Equal(new[] { "True", Out("all.tar.pgp") }, new[] { tar["Result"], tar["Destination"] });
            output = Gpg("--passphrase", KeyRings.Passphrase, "--decrypt", Out("all.tar.pgp"));
            Assert.Contains("text of a.txt", output);
            Assert.Contains("text of b.txt", output);
            Assert.Contains("Good signature from \"Alice", output);
        }

        [Fact]
        public void EncryptAndSign_Aes256_IsCipher9()
        {
            Files("a.txt");
            // A passphrase with no Recipient child: the message is encrypted with the passphrase
            // and signed by Alice.
            Run<EncryptAndSignBinder>(new EncryptAndSignActivity(),
                "INPUTFILE=\"~/in/a.txt\" OUTPUTFILE=\"~/a.pgp\" PASSPHRASE=\"" + Secret + "\" SYMMETRICALGO=\"aes256\"", Alice);
            string output;
            // The exit code is not checked; the test only reads the packet listing.
            KeyRings.Gpg(out output, "--passphrase", KeyRings.Passphrase, "--list-packets", Path.Combine(dir, "a.pgp"));
            Assert.Contains("cipher 9", output);
        }

        [Fact]
        public void DecryptAndVerify_GpgFilesArmoredAndNot_DecryptedAndVerified()
        {
            Files("a.txt", "b.txt");
            // One armored file and one binary file, both signed by Alice and encrypted to Bob.
            Gpg("--passphrase", KeyRings.Passphrase, "-u", "alice@example.com", "-r", "bob@example.com", "--armor",
                "--output", In("a.txt.gpg"), "--sign", "--encrypt", In("a.txt"));
            Gpg("--passphrase", KeyRings.Passphrase, "-u", "alice@example.com", "-r", "bob@example.com",
                "--output", In("b.txt.gpg"), "--sign", "--encrypt", In("b.txt"));
            // REMOVEEXTENSION turns a.txt.gpg into out/a.txt.
            var rows = Rows(Run<DecryptAndVerifyBinder>(new DecryptAndVerifyActivity(),
                "INPUTFILE=\"~/in/*.gpg\" OUTPUTFILE=\"~/out/\" REMOVEEXTENSION=\"gpg\" RESULTDATASET=\"r\"", Bob));
            Assert.Equal(new[] { Out("a.txt"), Out("b.txt") }, rows.Select(r => r["Destination"]));
            Assert.All(rows, r => Assert.Equal(new[] { "Valid", "Alice <alice@example.com>" }, new[] { r["Validity"], r["Signature"] }));
            Assert.Equal("text of a.txt", File.ReadAllText(Out("a.txt")));
            Assert.Equal("text of b.txt", File.ReadAllText(Out("b.txt")));
        }

        [Theory]
        [InlineData("non_detached", "no")]
        [InlineData("detached", "yes")]
        [InlineData("clear_text", "no")]
        public void Sign_EachSignType_GpgVerifies(string signType, string armor)
        {
            Files("a.txt");
            // Tar is on with one input, and each sign type writes a.sig.
            var row = Rows(Run<SignBinder>(new SignActivity(),
                "INPUTFILE=\"~/in/*.txt\" TAR=\"yes\" OUTPUTFILE=\"~/a.sig\" SIGNTYPE=\"" + signType + "\" ARMOR=\"" + armor + "\" RESULTDATASET=\"r\"", Alice)).Single();
            Assert.Equal(new[] { "True", "alice@example.com" }, new[] { row["Result"], row["Signer"] });
            var signature = Path.Combine(dir, "a.sig");
            // A detached signature needs the data file for gpg to verify; the other types hold
            // their data.
            Assert.Contains("Good signature from \"Alice", signType == "detached" ? Gpg("--verify", signature, In("a.txt")) : Gpg("--verify", signature));
        }

        [Theory]
        [InlineData("non_detached")]
        [InlineData("detached")]
        public void Verify_GpgSignature_IsValid(string signType)
        {
            Files("a.txt");
            bool detached = signType == "detached";
            var signature = Path.Combine(dir, "a.txt.sig");
            Gpg("--passphrase", KeyRings.Passphrase, "-u", "alice@example.com", "--output", signature,
                detached ? "--detach-sign" : "--sign", In("a.txt"));
            // The detached case verifies in place; the other case also writes the signed content
            // to out/a.txt by dropping ".sig".
            var row = Rows(Run<VerifyBinder>(new VerifyActivity(), detached
                ? "INPUTFILE=\"~/in/a.txt\" SIGNTYPE=\"detached\" SIGNATUREFILE=\"~/a.txt.sig\" RESULTDATASET=\"r\""
                : "INPUTFILE=\"~/a.txt.sig\" OUTPUTFILE=\"~/out/\" REMOVEEXTENSION=\"sig\" RESULTDATASET=\"r\"")).Single();
            Assert.Equal(new[] { "Valid", "Alice <alice@example.com>" }, new[] { row["Validity"], row["Signature"] });
            if (!detached)
                Assert.Equal("text of a.txt", File.ReadAllText(Out("a.txt")));
        }

        [Fact]
        public void Sign_Filter_LeavesFilesOut_AndNoneLeftIsFilesNotFound()
        {
            Files("a.txt", "b.txt");
            // EXCLUDE removes b.txt from the wildcard match, leaving one row.
            var rows = Rows(Run<SignBinder>(new SignActivity(),
                "INPUTFILE=\"~/in/*.txt\" OUTPUTFILE=\"~/out/\" EXCLUDE=\"b*\" RESULTDATASET=\"r\"", Alice));
            Assert.Equal(In("a.txt"), rows.Single()["Source"]);
            // When the filter excludes every match, the step fails with FilesNotFound instead of
            // finishing with no rows.
            var e = Assert.Throws<ActivityException>(() => Run<SignBinder>(new SignActivity(),
                "INPUTFILE=\"~/in/*.txt\" OUTPUTFILE=\"~/out/\" EXCLUDE=\"*.txt\"", Alice));
            Assert.Equal((int)CryptographyErrors.FilesNotFound, e.Code);
        }

        [Fact]
        public void Sign_ExistingDestination_FailsItsRow_AndIsRaisedAfterEveryFile()
        {
            Files("a.txt", "b.txt");
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            File.WriteAllText(Out("a.txt.sig"), "old");
            // The context is made here so the rows written before the exception can still be read.
            var context = new StepContext(new CryptographyAction());
            var e = Assert.Throws<ActivityException>(() => Run<SignBinder>(new SignActivity(),
                "INPUTFILE=\"~/in/*.txt\" OUTPUTFILE=\"~/out/\" APPENDEXTENSION=\"sig\" RESULTDATASET=\"r\"", Alice, context));
            Assert.Equal((int)CryptographyErrors.FileAlreadyExist, e.Code);
            var rows = Rows(context);
            // The failed file does not stop the step: a.txt fails its row, b.txt is still signed,
            // and the error is raised at the end.
            Assert.Equal(new[] { "False", "True" }, rows.Select(r => r["Result"]));
            // The failed row's Error holds the raised message; a successful row has an empty
            // string.
            Assert.Equal(new[] { e.Message, "" }, rows.Select(r => r["Error"]));
            Assert.Equal("old", File.ReadAllText(Out("a.txt.sig")));
            Assert.True(File.Exists(Out("b.txt.sig")));
        }

        /// <summary>
        /// Loads the step (its attributes, "~" standing for the folder, with the test key rings)
        /// into a binder and runs the activity on it.
        /// </summary>
        private StepContext Run<TBinder>(ActivityInfo activity, string attributes, string keys = "", StepContext context = null)
            where TBinder : GenericBinder, new()
        {
            // A caller's context keeps the dataset readable after the step throws.
            context = context ?? new StepContext(new CryptographyAction());
            // "~" is replaced only in attributes; keys holds the Signer or Recipient children.
            var step = XElement.Parse(string.Format("<amcryptography PUBKEYRINGPATH=\"{0}\" SECKEYRINGPATH=\"{1}\" {2}>{3}</amcryptography>",
                                                    KeyRings.Public, KeyRings.Secret, attributes.Replace("~", dir), keys));
            var binder = new TBinder();
            binder.Load(new AmlParam(step), context);
            activity.Execute(new ExecuteArgs { Binder = binder, Context = context });
            return context;
        }

        private static List<Dictionary<string, string>> Rows(StepContext context)
        {
            // Single requires the step to have made exactly one dataset; its value is the list of
            // rows.
            return context.Datasets.Single().Value;
        }

        private static string Gpg(params string[] args)
        {
            string output;
            // A gpg failure fails the test with gpg's output as the message.
            Assert.True(KeyRings.Gpg(out output, args) == 0, output);
            return output;
        }

        private void Files(params string[] names)
        {
            foreach (var name in names)
                File.WriteAllText(In(name), "text of " + name);
        }

        private string In(string name)
        {
            return Path.Combine(dir, "in", name);
        }

        private string Out(string name)
        {
            return Path.Combine(dir, "out", name);
        }
    }
}
