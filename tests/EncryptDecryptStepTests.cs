/*
 * Encrypts and decrypts two files through the Encrypt and Decrypt activities and their binders,
 * then compares the output bytes with the input. Each test builds step markup as text and loads it
 * into a binder with one shared StepContext. That context also encrypts the passwords placed in
 * the markup, so the same context that encrypted them runs the step. The constructor writes the
 * input files, and Dispose removes the key container, if any, and the temp folder. The OpenPGP
 * outputs are also decrypted by gpg against the KeyRings home, and one test runs in a second
 * AppDomain to reach the missing-SDK error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Activities.Cryptography;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using Xunit;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// Encrypt then decrypt steps in each encryption type, on two files of a temp folder, back to
    /// the same bytes; then the steps' refusals.
    /// </summary>
    public class EncryptDecryptStepTests : IDisposable
    {
        /// <summary>
        /// Names[0] is text and Names[1] is 5000 random bytes, so both a text file and a binary
        /// file go through each round trip.
        /// </summary>
        private static readonly string[] Names = { "a.txt", "b.bin" };
        /// <summary>
        /// A fresh GUID per test instance keeps parallel or leftover runs from sharing files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "encdec-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The container name is unique per test instance so Dispose removes only the container
        /// this test made.
        /// </summary>
        private readonly string container = "test-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// A single context serves Secret and every Step, so passwords it encrypts are decrypted by
        /// the same instance.
        /// </summary>
        private readonly StepContext context = new StepContext(new CryptographyAction());

        public EncryptDecryptStepTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            File.WriteAllText(Path.Combine(folder, "in", Names[0]), "Hello, world.\n");
            var bytes = new byte[5000];
            // Seed 7 makes the binary file identical on every run.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, "in", Names[1]), bytes);
        }

        public void Dispose()
        {
            try
            {
                // UseExistingKey opens only a container that already exists; only the keycontainer
                // case makes one, so the other tests land in the empty catch.
                var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseExistingKey });
                // Turning off persistence before Clear removes the key from the store instead of
                // just releasing the handle.
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
            catch (CryptographicException)
            {
            }
            // Recursive delete removes in, enc, out and any key files or shadow copies the test
            // left there.
            Directory.Delete(folder, true);
        }

        private string Secret(string text)
        {
            // Password attributes carry this encrypted form, not the plain text.
            return context.Encrypt(text);
        }

        private void Step(string activity, string attributes, string children = "")
        {
            // "{dir}" in the attributes becomes the temp folder; children holds child elements
            // such as Recipient.
            var xml = XElement.Parse("<amcryptography ACTIVITY=\"" + activity + "\" " + attributes.Replace("{dir}", folder) + ">" + children + "</amcryptography>");
            // Any activity other than "encrypt" runs the decrypt activity and binder.
            ActivityInfo step = activity == "encrypt" ? new EncryptActivity() : (ActivityInfo)new DecryptActivity();
            GenericBinder binder = activity == "encrypt" ? new EncryptBinder() : (GenericBinder)new DecryptBinder();
            binder.Load(new AmlParam(xml), context);
            step.Execute(new ExecuteArgs { Binder = binder, Context = context });
        }

        /// <summary>Encrypts in/* into enc/ (adding .enc), then decrypts enc/*.enc into out/.</summary>
        private void RoundTrip(string encrypt, string decrypt, string decryptChildren = "")
        {
            // Output names gain the extension: in/a.txt becomes enc/a.txt.enc, which the decrypt
            // step writes back as out/a.txt.
            Step("encrypt", "INPUTFILE=\"{dir}/in/*\" OUTPUTFILE=\"{dir}/enc/\" APPENDEXTENSION=\"enc\" " + encrypt);
            Step("decrypt", "INPUTFILE=\"{dir}/enc/*.enc\" OUTPUTFILE=\"{dir}/out/\" REMOVEEXTENSION=\"enc\" " + decrypt, decryptChildren);
        }

        private void AssertSameFiles(string output)
        {
            foreach (var name in Names)
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "in", name)), File.ReadAllBytes(Path.Combine(folder, output, name)));
        }

        private static void AssertCode(CryptographyErrors code, Action step)
        {
            // Record.Exception returns null when the step does not throw, and IsAssignableFrom
            // then fails the test.
            Assert.Equal((int)code, Assert.IsAssignableFrom<AutoMateException>(Record.Exception(step)).Code);
        }

        /// <summary>
        /// The OpenPGP and PGP types, the OpenPGP output read by gpg as well: the passphrase types
        /// with the key rings' passphrase, the key types to Bob.
        /// </summary>
        [Theory]
        [InlineData("openpgppassphrase")]
        [InlineData("openpgpkey")]
        [InlineData("pgppassphrase")]
        [InlineData("pgpkey")]
        public void OpenPgpAndPgpTypesRoundTripAndGpgReadsThem(string type)
        {
            // The passphrase is the key rings' own, so the same value unlocks both a passphrase
            // message and Bob's secret key.
            string kind = "ENCRYPTTYPE=\"" + type + "\" ", pass = "PASSPHRASE=\"" + Secret(KeyRings.Passphrase) + "\" ";
            string rings = "PUBKEYRINGPATH=\"" + KeyRings.Public + "\" SECKEYRINGPATH=\"" + KeyRings.Secret + "\" ";
            switch (type)
            {
                case "openpgppassphrase":
                    RoundTrip(kind + pass + "ENCRYPTALGO=\"aes256\" ARMOR=\"yes\"", kind + pass);
                    break;
                case "openpgpkey":
                    // The openpgpkey decrypt takes Bob's key and password from a Recipient child
                    // element.
                    RoundTrip(kind + rings + "EMAIL=\"bob@example.com\"", kind + rings,
                              "<Recipient KeyId=\"bob@example.com\" Password=\"" + Secret(KeyRings.Passphrase) + "\" />");
                    break;
                case "pgppassphrase":
                    RoundTrip(kind + pass + "ENCRYPTALGO=\"aes128\" ARMOR=\"yes\" COMPRESS=\"no\"", kind + pass);
                    break;
                default:
                    // The pgpkey decrypt gets Bob through EMAIL and the key password through
                    // PASSPHRASE.
                    RoundTrip(kind + rings + "EMAIL=\"bob@example.com\"", kind + rings + pass + "EMAIL=\"bob@example.com\"");
                    break;
            }
            AssertSameFiles("out");
            // Only the OpenPGP outputs are passed to gpg; the PGP types stop after the byte
            // comparison.
            if (type.StartsWith("pgp"))
                return;

            string output, gpgOut = Path.Combine(folder, "gpg.bin");
            // gpg's home holds Bob's secret key under the same passphrase, so this one command
            // works for both the passphrase and the key-encrypted file.
            Assert.True(0 == KeyRings.Gpg(out output, "--passphrase", KeyRings.Passphrase, "-o", gpgOut, "-d", Path.Combine(folder, "enc", "b.bin.enc")), output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "in", "b.bin")), File.ReadAllBytes(gpgOut));
        }

        /// <summary>
        /// The older types: the passphrase cipher, the key file pair, and a key
        /// container made here (Dispose removes it).
        /// </summary>
        [Theory]
        [InlineData("rijndael")]
        [InlineData("keyfile")]
        [InlineData("keycontainer")]
        public void LegacyTypesRoundTrip(string kind)
        {
            if (kind == "keyfile")
            {
                using (var rsa = RSA.Create())
                {
                    // The public file holds only the public parameters; the private file holds the
                    // full pair.
                    File.WriteAllText(Path.Combine(folder, "public.xml"), rsa.ToXmlString(false));
                    File.WriteAllText(Path.Combine(folder, "private.xml"), rsa.ToXmlString(true));
                }
                RoundTrip("ENCRYPTTYPE=\"key\" CRYPTUSING=\"keyfile\" PUBKEYFILE=\"{dir}/public.xml\"",
                          "ENCRYPTTYPE=\"key\" DECRYPTUSING=\"keyfile\" PRIKEYFILE=\"{dir}/private.xml\"");
            }
            else if (kind == "keycontainer")
            {
                // Mono stores a container's key when it is first used.
                new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container }).ToXmlString(false);
                // Both steps name the container made just above; Dispose removes it.
                RoundTrip("ENCRYPTTYPE=\"key\" KEYCONTAINERNAME=\"" + container + "\"",
                          "ENCRYPTTYPE=\"key\" KEYCONTAINERNAME=\"" + container + "\"");
            }
            else
            {
                // The InlineData value "rijndael" is passed unchanged as ENCRYPTALGO.
                string pass = "ENCRYPTTYPE=\"passphrase\" ENCRYPTALGO=\"" + kind + "\" PASSPHRASE=\"" + Secret("legacy pass") + "\"";
                RoundTrip(pass, pass);
            }
            AssertSameFiles("out");
        }

        /// <summary>
        /// A wrong passphrase on the legacy cipher and on OpenPGP. The legacy cipher can't tell a
        /// wrong key that gives valid padding (1 in 256 a file); with two files, 1 in 65536.
        /// </summary>
        [Theory]
        [InlineData("passphrase")]
        [InlineData("openpgppassphrase")]
        public void WrongPassphraseIsDecryptFailedPass(string type)
        {
            // Encryption and decryption use the same type and differ only in the passphrase.
            string encrypt = "ENCRYPTTYPE=\"" + type + "\" PASSPHRASE=\"" + Secret("right") + "\"";
            string decrypt = "ENCRYPTTYPE=\"" + type + "\" PASSPHRASE=\"" + Secret("wrong") + "\"";
            // The encrypt step succeeds, so the code must come from the decrypt step.
            AssertCode(CryptographyErrors.DecryptFailedPass, () => RoundTrip(encrypt, decrypt));
        }

        /// <summary>
        /// Steps on the plain files that can't run: input that is not OpenPGP, absent key files,
        /// a key type without its key rings (a missing parameter).
        /// </summary>
        [Theory]
        [InlineData("decrypt", "", CryptographyErrors.InvalidData)]
        [InlineData("encrypt", "ENCRYPTTYPE=\"key\" CRYPTUSING=\"keyfile\" PUBKEYFILE=\"{dir}/none.xml\"", CryptographyErrors.PublicKeyFileNotExist)]
        [InlineData("decrypt", "ENCRYPTTYPE=\"key\" DECRYPTUSING=\"keyfile\" PRIKEYFILE=\"{dir}/none.xml\"", CryptographyErrors.PrivateKeyFileNotExist)]
        [InlineData("encrypt", "ENCRYPTTYPE=\"openpgpkey\" EMAIL=\"bob@example.com\"", (CryptographyErrors)1001)]
        [InlineData("decrypt", "ENCRYPTTYPE=\"pgpkey\" EMAIL=\"bob@example.com\"", (CryptographyErrors)1001)]
        public void StepsThatCannotRunRaiseTheirCodes(string activity, string attributes, CryptographyErrors code)
        {
            // The input is always the plain files from the constructor, so only the attributes
            // decide which refusal is expected.
            AssertCode(code, () => Step(activity, "INPUTFILE=\"{dir}/in/*\" OUTPUTFILE=\"{dir}/out/\" " + attributes));
        }

        /// <summary>
        /// Without the native SDK: in a domain that shadow-copies, the plug-in loads from a folder
        /// without libEncrypt.so, so the SDK's DllImport fails.
        /// </summary>
        [Fact]
        public void PgpTypeWithoutTheSdkIsPgpNotInstalled()
        {
            // With shadow copying on, assemblies load from copies under folder/shadow, so a native
            // library in the application folder is not found beside them.
            var domain = AppDomain.CreateDomain("no-sdk", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ShadowCopyFiles = "true",
                CachePath = Path.Combine(folder, "shadow")
            });
            try
            {
                // The other domain gets the folder through SetData, since it does not share this
                // instance.
                domain.SetData("folder", folder);
                // EncryptWithoutSdk is static, so DoCallBack does not need to move this test
                // instance into the other domain.
                domain.DoCallBack(EncryptWithoutSdk);
                // GetData returns the boxed int code, or null when no AutoMateException was
                // raised, which fails the comparison.
                Assert.Equal((int)CryptographyErrors.PGPNotInstalled, domain.GetData("code"));
            }
            finally
            {
                // Unloading in finally runs even when the assertion fails, and it releases the
                // domain's files under folder before Dispose deletes it.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the "no-sdk" domain: it builds its own context and binder there and passes
        /// back only the error code.
        /// </summary>
        private static void EncryptWithoutSdk()
        {
            var folder = (string)AppDomain.CurrentDomain.GetData("folder");
            var context = new StepContext(new CryptographyAction());
            var binder = new EncryptBinder();
            binder.Load(new AmlParam(XElement.Parse("<amcryptography ENCRYPTTYPE=\"pgppassphrase\" INPUTFILE=\"" + folder
                                                    + "/in/*\" OUTPUTFILE=\"" + folder + "/enc/\" />")), context);
            var e = Record.Exception(() => new EncryptActivity().Execute(new ExecuteArgs { Binder = binder, Context = context }));
            // The code goes back as domain data because the exception itself is not returned
            // across the call.
            AppDomain.CurrentDomain.SetData("code", (e as AutoMateException)?.Code);
        }
    }
}
