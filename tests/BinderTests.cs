/*
 * Checks the cryptography step binders against their stored XML. Each binder is built by
 * reflection and loaded from a parsed element through AmlParam, then saved into a fresh element,
 * and the two are compared in a canonical text form. Further tests cover the following behaviour:
 * default values are left out and come back on load; passphrases and key passwords are stored only
 * in a form that the shared Context decrypts; older AMENCRYPT steps are rewritten in the current
 * attributes; and each activity builds its step description from a binder's values through the
 * resource strings.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Activities.Cryptography;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Data;
using Xunit;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// The step-settings job (each binder's Save read back by Load through AmlParam) and the
    /// step-description job.
    /// </summary>
    public class BinderTests
    {
        /// <summary>
        /// Shared by every test, so a value encrypted with Context.Encrypt in one step is decrypted
        /// by the same instance in another.
        /// </summary>
        private static readonly StepContext Context = new StepContext(new CryptographyAction());

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on the binder type.
        /// The root element's name is not checked here, which is why the inline XML can use a bare
        /// "s".
        /// </summary>
        private static GenericBinder Load(Type binderType, string xml)
        {
            var binder = (GenericBinder)Activator.CreateInstance(binderType);
            binder.Load(new AmlParam(XElement.Parse(xml)), Context);
            return binder;
        }

        private static XElement Save(GenericBinder binder)
        {
            // Save always writes into an element named amcryptography, whatever the loaded root
            // was called; Canonical ignores element names, so this does not affect the
            // comparisons.
            var p = new AmlParam("amcryptography");
            binder.Save(p, Context);
            return p.Element;
        }

        /// <summary>
        /// Attributes become name=value pairs sorted ordinally and joined by spaces, so their order
        /// in the XML does not matter; child elements are then appended unformatted in document
        /// order, so their order and content still count. Example: &lt;s B='2' A='1'/&gt; gives
        /// "A=1 B=2", and an element with no attributes or children gives "".
        /// </summary>
        private static string Canonical(XElement step)
        {
            return string.Join(" ", step.Attributes().Select(a => a.Name + "=" + a.Value).OrderBy(s => s, StringComparer.Ordinal))
                   + string.Concat(step.Elements().Select(e => e.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>
        /// Every row sets values that differ from the binder's defaults, since Save leaves defaults
        /// out, as the next test shows. A default here would not be written back, and the strings
        /// would differ. Any attribute Load ignores, or Save adds, also makes the row fail.
        /// </summary>
        [Theory]
        [InlineData(typeof(EncryptAndSignBinder), "<s INPUTFILE='in' OUTPUTFILE='out' RESULTDATASET='r' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' SYMMETRICALGO='aes256' HASHALGO='sha512' PROTECTION='high' COMPRESSIONALGO='zlib' USENEWFEATURES='no' USEOLDPACKETS='yes' ARMOR='yes' TEXTLEGACYMODE='no' TAR='yes' SELFEXTRACT='yes' INPUTTEXT='yes' APPENDEXTENSION='.pgp' OVERWRITE='yes' EXCLUDE='*.tmp' SUBFOLDERS='yes'><Recipient KeyId='bob@example.com' /></s>")]
        [InlineData(typeof(DecryptAndVerifyBinder), "<s INPUTFILE='in' OUTPUTFILE='out' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' USENEWFEATURES='no' USEOLDPACKETS='yes' TAR='yes' AUTOVERIFY='no' REMOVEEXTENSION='.pgp' ONLYIFNEWER='yes'><Signer KeyId='alice@example.com' /></s>")]
        [InlineData(typeof(EncryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='openpgpkey' ENCRYPTALGO='twofish256' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' USEOLDPACKETS='yes' SELFEXTRACT='yes' TAR='yes' ARMOR='yes' COMPRESSIONALGO='bzip2' APPENDEXTENSION='.gpg'><Recipient KeyId='bob@example.com' /></s>")]
        [InlineData(typeof(EncryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='pgpkey' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' EMAIL='bob@example.com' ARMOR='yes' COMPRESS='no' />")]
        [InlineData(typeof(EncryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='key' CRYPTUSING='keyfile' PUBKEYFILE='pub.xml' />")]
        [InlineData(typeof(EncryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='key' KEYCONTAINERNAME='c' KEYCONTAINERLEVEL='machine' />")]
        [InlineData(typeof(DecryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='openpgpkey' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' USENEWFEATURES='no' TAR='yes'><Recipient KeyId='bob@example.com' /></s>")]
        [InlineData(typeof(DecryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='pgpkey' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' EMAIL='bob@example.com' REMOVEEXTENSION='.pgp' />")]
        [InlineData(typeof(DecryptBinder), "<s INPUTFILE='in' OUTPUTFILE='out' ENCRYPTTYPE='key' DECRYPTUSING='keyfile' PRIKEYFILE='pri.xml' />")]
        [InlineData(typeof(SignBinder), "<s INPUTFILE='in' OUTPUTFILE='out' RESULTDATASET='r' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' HASHALGO='sha256' COMPRESSIONALGO='zip' ARMOR='yes' TEXTLEGACYMODE='no' TAR='yes' SELFEXTRACT='yes' SIGNTYPE='detached' USENEWFEATURES='no' USEOLDPACKETS='yes' APPENDEXTENSION='.sig'><Signer KeyId='alice@example.com' /></s>")]
        [InlineData(typeof(VerifyBinder), "<s INPUTFILE='in' OUTPUTFILE='out' RESULTDATASET='r' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' SIGNATUREFILE='in.sig' SIGNTYPE='clear_text' AUTOVERIFY='no' TAR='yes' USENEWFEATURES='no' USEOLDPACKETS='yes' REMOVEEXTENSION='.sig'><Signer KeyId='alice@example.com' /></s>")]
        [InlineData(typeof(CreateBinder), "<s KEYCONTAINERNAME='c' KEYCONTAINERLEVEL='machine' KEYSIZE='4096' />")]
        [InlineData(typeof(DeleteBinder), "<s KEYCONTAINERNAME='c' KEYCONTAINERLEVEL='machine' />")]
        [InlineData(typeof(GenerateKeyFilesBinder), "<s KEYCONTAINERNAME='c' KEYCONTAINERLEVEL='machine' PUBKEYFILE='pub.xml' OVERWRITEPUBKEYFILE='yes' PRIKEYFILE='pri.xml' OVERWRITEPRIKEYFILE='yes' />")]
        public void SaveWritesBackWhatLoadRead(Type binderType, string xml)
        {
            // The expected side is the input XML itself, so a pass means Save wrote exactly what
            // Load read, child Recipient or Signer elements included.
            Assert.Equal(Canonical(XElement.Parse(xml)), Canonical(Save(Load(binderType, xml))));
        }

        [Fact]
        public void DefaultsAreLeftOutAndComeBack()
        {
            // A step with only INPUTFILE loads with the default values checked below, and saving
            // it writes back only INPUTFILE.
            var binder = (EncryptAndSignBinder)Load(typeof(EncryptAndSignBinder), "<s INPUTFILE='in' />");
            Assert.Equal(SymmetricKeyAlgo.CAST5, binder.SymmetricAlgorithm);
            Assert.True(binder.UseNewFeatures);
            Assert.True(binder.TextCompatibilityMode);
            Assert.Equal("INPUTFILE=in", Canonical(Save(binder)));
            // KEYSIZE is read as the string "2048". Because that equals the default, Save writes
            // no attribute and the canonical form is the empty string.
            Assert.Equal("2048", ((CreateBinder)Load(typeof(CreateBinder), "<s KEYSIZE='2048' />")).KeySize);
            Assert.Equal("", Canonical(Save(Load(typeof(CreateBinder), "<s KEYSIZE='2048' />"))));
        }

        [Fact]
        public void PasswordsAreStoredOnlyEncrypted()
        {
            // The stored PASSPHRASE must not be the plain text and must decrypt to it through
            // Context. The signer's key password must not appear anywhere in the saved XML text.
            var binder = new EncryptAndSignBinder { UsePassphrase = true, Passphrase = "secret" };
            binder.SignersCollection.Add(new Signer { KeyId = "alice@example.com", Password = "key-pw" });
            var step = Save(binder);
            var stored = step.Attribute("PASSPHRASE").Value;
            Assert.NotEqual("secret", stored);
            Assert.Equal("secret", Context.Decrypt(stored));
            Assert.DoesNotContain("key-pw", step.ToString());

            // Loading the saved step must give back the plain passphrase and key password, so Load
            // decrypts what Save encrypted.
            var loaded = (EncryptAndSignBinder)Load(typeof(EncryptAndSignBinder), step.ToString());
            Assert.True(loaded.UsePassphrase);
            Assert.Equal("secret", loaded.Passphrase);
            Assert.Equal("key-pw", loaded.SignersCollection.Single().Password);

            // The same rule holds for a recipient's key password in DecryptAndVerifyBinder.
            var verify = new DecryptAndVerifyBinder();
            verify.RecipientsCollection.Add(new Recipient { KeyId = "bob@example.com", Password = "bob-pw" });
            var verifyStep = Save(verify);
            Assert.DoesNotContain("bob-pw", verifyStep.ToString());
            Assert.Equal("bob-pw", ((DecryptAndVerifyBinder)Load(typeof(DecryptAndVerifyBinder), verifyStep.ToString())).RecipientsCollection.Single().Password);
        }

        [Theory]
        [InlineData(typeof(EncryptAndSignBinder), "<s><Signer KeyId='alice@example.com' Password='{0}' /></s>")]
        [InlineData(typeof(DecryptAndVerifyBinder), "<s><Recipient KeyId='bob@example.com' Password='{0}' /></s>")]
        [InlineData(typeof(DecryptBinder), "<s ENCRYPTTYPE='openpgpkey'><Recipient KeyId='bob@example.com' Password='{0}' /></s>")]
        [InlineData(typeof(SignBinder), "<s><Signer KeyId='alice@example.com' Password='{0}' /></s>")]
        public void SavingTwiceStoresTheKeyPasswordOnce(Type binderType, string xml)
        {
            // The Password attribute is filled with text already encrypted by Context, as a saved
            // step would hold it. Saving twice and then decrypting once must give the plain
            // password. If the second Save encrypted the stored value again, Decrypt would return
            // the first ciphertext instead. Single() also requires exactly one child element.
            var binder = Load(binderType, string.Format(xml, Context.Encrypt("key-pw")));
            Save(binder);
            Assert.Equal("key-pw", Context.Decrypt(Save(binder).Elements().Single().Attribute("Password").Value));
        }

        [Theory]
        [InlineData(typeof(EncryptBinder))]
        [InlineData(typeof(DecryptBinder))]
        public void OlderStepLoadsAndSavesInTheCurrentForm(Type binderType)
        {
            // Older form: root AMENCRYPT with KEYRINGPATH and PASSWORD and no ENCRYPTTYPE.
            var xml = "<AMENCRYPT INPUTFILE='in' OUTPUTFILE='out' KEYRINGPATH='/keys' PASSWORD='" + Context.Encrypt("old-pw") + "' />";
            // After one load and save, the old attributes are gone and the password moves to
            // PASSPHRASE, still decryptable. No ENCRYPTTYPE is written, because the loaded type is
            // OpenPgpPassphrase and Save leaves that value out.
            var step = Save(Load(binderType, xml));
            Assert.Null(step.Attribute("PASSWORD"));
            Assert.Null(step.Attribute("KEYRINGPATH"));
            Assert.Null(step.Attribute("ENCRYPTTYPE"));
            Assert.Equal("old-pw", Context.Decrypt(step.Attribute("PASSPHRASE").Value));

            var binder = Load(binderType, xml);
            // Properties are read by name through reflection, so one body serves both binder
            // types. GetProperty gives null for a missing name, which would end in a
            // NullReferenceException.
            Func<string, object> get = name => binderType.GetProperty(name).GetValue(binder, null);
            Assert.Equal(LegacyEncryptType.OpenPgpPassphrase, get("EncryptionType"));
            // The key ring paths are built from the folder with a backslash and fixed file names,
            // whatever separator the folder uses. Example: KEYRINGPATH '/keys' gives
            // '/keys\pubring.pkr' and '/keys\secring.skr'.
            Assert.Equal("/keys\\pubring.pkr", get("PublicKeyRing"));
            Assert.Equal("/keys\\secring.skr", get("SecretKeyRing"));
        }

        [Fact]
        public void EachActivityDescribesItsStepFromItsBinder()
        {
            // Each case is an activity type, a binder type, and the expected description. The
            // expected text is formatted from the same resource strings the activity uses, with
            // the values the step below supplies. Example: EncryptActivity gets "in" and "out",
            // then LegacyEncryptType.PgpKey from ENCRYPTTYPE='pgpkey', then "r".
            Func<string, object[], string> f = string.Format;
            var cases = new[]
            {
                Tuple.Create(typeof(EncryptAndSignActivity), typeof(EncryptAndSignBinder), f(R.ActivitySDCryptographyEncryptAndSign, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyKeyRings, new object[] { "p", "s" }) + f(R.ActivitySDCryptographyEncryptAndSignDataset, new object[] { "r" })),
                Tuple.Create(typeof(DecryptAndVerifyActivity), typeof(DecryptAndVerifyBinder), f(R.ActivitySDCryptographyDecryptAndVerify, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyKeyRings, new object[] { "p", "s" }) + f(R.ActivitySDCryptographyDecryptAndVerifyDataset, new object[] { "r" })),
                Tuple.Create(typeof(EncryptActivity), typeof(EncryptBinder), f(R.ActivitySDCryptographyEncrypt, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyEncryptType, new object[] { LegacyEncryptType.PgpKey }) + f(R.ActivitySDCryptographyEncryptDataset, new object[] { "r" })),
                Tuple.Create(typeof(DecryptActivity), typeof(DecryptBinder), f(R.ActivitySDCryptographyDecrypt, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyEncryptType, new object[] { LegacyEncryptType.PgpKey }) + f(R.ActivitySDCryptographyDecryptDataset, new object[] { "r" })),
                Tuple.Create(typeof(SignActivity), typeof(SignBinder), f(R.ActivitySDCryptographySign, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyKeyRings, new object[] { "p", "s" }) + f(R.ActivitySDCryptographySignDataset, new object[] { "r" })),
                Tuple.Create(typeof(VerifyActivity), typeof(VerifyBinder), f(R.ActivitySDCryptographyVerify, new object[] { "in", "out" }) + f(R.ActivitySDCryptographyKeyRings, new object[] { "p", "s" }) + f(R.ActivitySDCryptographyVerifyDataset, new object[] { "r" })),
                Tuple.Create(typeof(CreateActivity), typeof(CreateBinder), f(R.ActivitySDCryptographyCreate, new object[] { "c", KeyContainerLevel.Machine, 4096 })),
                Tuple.Create(typeof(DeleteActivity), typeof(DeleteBinder), f(R.ActivitySDCryptographyDelete, new object[] { "c", KeyContainerLevel.Machine })),
                Tuple.Create(typeof(GenerateKeyFilesActivity), typeof(GenerateKeyFilesBinder), f(R.ActivitySDCryptographyGenerateKeyFiles, new object[] { "c", KeyContainerLevel.Machine, "pri.xml", "pub.xml" }))
            };
            // One step carries every attribute any of these binders reads. Each binder type takes
            // its own attributes from it and ignores the rest.
            const string step = "<s INPUTFILE='in' OUTPUTFILE='out' RESULTDATASET='r' PUBKEYRINGPATH='p' SECKEYRINGPATH='s' ENCRYPTTYPE='pgpkey' KEYCONTAINERNAME='c' KEYCONTAINERLEVEL='machine' KEYSIZE='4096' PRIKEYFILE='pri.xml' PUBKEYFILE='pub.xml' />";
            foreach (var c in cases)
            {
                var args = new DescribeStepArgs { Binder = Load(c.Item2, step), Builder = new StringBuilder() };
                ((ActivityInfo)Activator.CreateInstance(c.Item1)).DescribeStep(args);
                // The description must equal the expected concatenation exactly, with the parts in
                // this order.
                Assert.Equal(c.Item3, args.Builder.ToString());
                // No brace may be left in the text, so no placeholder goes unfilled in the written
                // description.
                Assert.DoesNotContain("{", args.Builder.ToString());
            }
        }
    }
}
