/*
 * Calls OpenPgpClient directly with its construct objects, using the shared test key rings: Alice
 * signs, and Bob receives. Signatures are reported as a Validity and Signature pair taken from
 * each VerifyDataset, and errors come out as ActivityException codes, the library's own exception,
 * or IO exceptions. The tar tests write an archive by hand, including an entry with "../" in its
 * name, and check that extraction stays inside the destination folder and that a failed tar write
 * releases the sources it had opened. Each test gets its own folder with a.txt, b.txt and an out
 * folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Client;
using AutoMate.Plugins.Cryptography.Constructs;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Dataset;
using SBPGP;
using Xunit;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// OpenPgpClient on the test key rings: what it reports of signatures, the errors it raises,
    /// and tar messages, in a folder of its own.
    /// </summary>
    public class OpenPgpClientTests : IDisposable
    {
        private const string Alice = "Alice <alice@example.com>";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pgpclient-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A single client instance serves every call in a test.
        /// </summary>
        private readonly OpenPgpClient client = new OpenPgpClient();

        public OpenPgpClientTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            File.WriteAllText(In("a.txt"), "text of a.txt");
            File.WriteAllText(In("b.txt"), "text of b.txt");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Verify_DetachedSignature_IsValid_AndCorruptedOnceTheDataChanges()
        {
            // Writes an armored detached signature of a.txt by Alice to a.sig; SourceFiles is
            // empty because no tar archive is built.
            client.Sign(new SignConstruct
            {
                Source = In("a.txt"), Destination = In("a.sig"), SignMode = SignType.Detached, Armor = true,
                PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret, Signers = Keys("alice@example.com"),
                SourceFiles = new List<string>()
            });
            Assert.Equal(new[] { "Valid", Alice }, Result(VerifyDetached("a.txt", "a.sig")));

            // Adding one byte to the data leaves the signature file alone, so the signature no
            // longer matches.
            File.AppendAllText(In("a.txt"), ".");
            Assert.Equal(new[] { "Corrupted", Alice }, Result(VerifyDetached("a.txt", "a.sig")));
        }

        [Fact]
        public void DecryptAndVerify_SignerMissingFromVerifyingKeys_IsKeyNotFound()
        {
            EncryptAndSign(false, In("a.txt"));
            Assert.Equal(new[] { "Valid", Alice }, Result(client.DecryptAndVerify(DecryptAndVerify("alice@example.com"))));
            Assert.Equal("text of a.txt", File.ReadAllText(Out("a.txt")));

            // The message is signed by Alice, so naming only Bob as a verifying key leaves the
            // signer unknown.
            Assert.Equal(new[] { "KeyNotFound", "Unknown Key" }, Result(client.DecryptAndVerify(DecryptAndVerify("bob@example.com"))));
        }

        [Fact]
        public void Decrypt_WrongKeyPassword_RaisesBadPassphraseError()
        {
            EncryptAndSign(false, In("b.txt"));
            var badPassword = new List<LegacyKey> { new LegacyKey { KeyId = "bob@example.com", Password = "wrong" } };
            // A wrong key password is raised as the library's own exception, not as an
            // ActivityException.
            Assert.Throws<EElPGPBadPassphraseError>(() => client.Decrypt(Decrypt("a.pgp", null, badPassword)));
        }

        [Fact]
        public void UnknownRecipient_IsKeyNotFound_AndOneFileAsBothRings_IsWrongKey()
        {
            // carol is not in the rings, so encryption fails before anything is written.
            var e = Assert.Throws<ActivityException>(() => client.Encrypt(new EncryptConstruct
            {
                Source = In("a.txt"), Destination = In("a.pgp"), PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret,
                Recipients = Keys("carol@example.com"), SourceFiles = new List<string>()
            }));
            Assert.Equal((int)CryptographyErrors.KeyNotFound, e.Code);

            // The secret ring file passed as the public ring gives WrongKey.
            e = Assert.Throws<ActivityException>(() => client.Verify(new VerifyConstruct
            {
                Source = In("a.txt"), SignatureFile = In("a.sig"), SignMode = SignType.Detached,
                PublicKeyRing = KeyRings.Secret, SecretKeyRing = KeyRings.Secret, Signers = Keys("alice@example.com")
            }));
            Assert.Equal((int)CryptographyErrors.WrongKey, e.Code);
        }

        [Fact]
        public void Decrypt_TarMessage_EntriesComeOutIntoTheDestinationFolder()
        {
            EncryptAndSign(true, In("a.txt"), In("b.txt"));
            // With ExtractTar the entries land by name in the folder of Destination, not in the
            // file "x".
            client.Decrypt(Decrypt("a.pgp", null, Keys("bob@example.com"), true));
            Assert.Equal("text of a.txt", File.ReadAllText(Out("a.txt")));
            Assert.Equal("text of b.txt", File.ReadAllText(Out("b.txt")));
        }

        [Fact]
        public void Decrypt_TarEntryReachingOutsideTheDestination_IsRefused()
        {
            using (var tar = File.Create(In("evil.tar")))
            {
                // The first entry is harmless; the second climbs out of out/ to dir/evil.txt.
                TarEntry(tar, "good.txt", "fine");
                TarEntry(tar, "../evil.txt", "escaped");
                // Two zero-filled 512-byte blocks end the archive.
                tar.Write(new byte[1024], 0, 1024);
            }
            string output;
            // gpg encrypts the tar with the passphrase "pw", so decryption needs no key.
            Assert.True(KeyRings.Gpg(out output, "--passphrase", "pw", "--output", In("a.pgp"), "--symmetric", In("evil.tar")) == 0, output);

            // The escaping entry raises IOException; the entry before it has already been written,
            // and nothing appears at dir/evil.txt.
            Assert.Throws<IOException>(() => client.Decrypt(Decrypt("a.pgp", "pw", Keys(), true)));
            Assert.Equal("fine", File.ReadAllText(Out("good.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void TarWriters_SourceThatCannotOpen_LeaveTheOpenedSourcesFree()
        {
            // The second source does not exist, so each tar write fails after opening a.txt.
            var sources = new List<string> { In("a.txt"), In("missing.txt") };
            Assert.Throws<FileNotFoundException>(() => EncryptAndSign(true, sources.ToArray()));
            // Opening a.txt for append succeeds only if the failed call closed its handle on
            // a.txt; the same check follows each call.
            File.AppendAllText(In("a.txt"), "");
            Assert.Throws<FileNotFoundException>(() => client.Sign(new SignConstruct
            {
                Source = In("a.txt"), Destination = In("a.sig"), SignMode = SignType.NonDetached, TARArchive = true,
                SourceFiles = sources, Signers = Keys()
            }));
            File.AppendAllText(In("a.txt"), "");
            Assert.Throws<FileNotFoundException>(() => client.Encrypt(new EncryptConstruct
            {
                Source = In("a.txt"), Destination = In("a.pgp"), Passphrase = "pw", TARArchive = true,
                SourceFiles = sources, Recipients = Keys()
            }));
            File.AppendAllText(In("a.txt"), "");
        }

        private void EncryptAndSign(bool tar, params string[] sources)
        {
            client.EncryptAndSign(new EncryptAndSignConstruct
            {
                Source = sources[0], Destination = In("a.pgp"), TARArchive = tar, SourceFiles = sources.ToList(),
                PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret, UseNewFeatures = true,
                SymmetricKeyAlgorithm = SymmetricKeyAlgo.AES256, CompressionMode = CompressionAlgo.Zlib,
                Recipients = Keys("bob@example.com"), Signers = Keys("alice@example.com")
            });
        }

        private VerifyDataset VerifyDetached(string source, string signature)
        {
            return client.Verify(new VerifyConstruct
            {
                Source = In(source), SignatureFile = In(signature), SignMode = SignType.Detached,
                PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret, Signers = Keys("alice@example.com")
            });
        }

        private DecryptAndVerifyConstruct DecryptAndVerify(string signer)
        {
            return new DecryptAndVerifyConstruct
            {
                Source = In("a.pgp"), Destination = Out("a.txt"), PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret,
                Recipients = Keys("bob@example.com"), Signers = Keys(signer)
            };
        }

        /// <summary>
        /// Destination is always out/x; tar selects extraction, and passphrase may be null for
        /// key-only decryption.
        /// </summary>
        private DecryptConstruct Decrypt(string source, string passphrase, List<LegacyKey> recipients, bool tar = false)
        {
            return new DecryptConstruct
            {
                Source = In(source), Destination = Out("x"), Passphrase = passphrase, ExtractTar = tar,
                PublicKeyRing = KeyRings.Public, SecretKeyRing = KeyRings.Secret, Recipients = recipients
            };
        }

        private static List<LegacyKey> Keys(params string[] ids)
        {
            // Every key gets the rings' passphrase; with no ids the list is empty, not null.
            return ids.Select(id => new LegacyKey { KeyId = id, Password = KeyRings.Passphrase }).ToList();
        }

        private static string[] Result(VerifyDataset dataset)
        {
            return new[] { dataset.Validity, dataset.Signature };
        }

        /// <summary>Writes one ustar entry (header, then the text padded to 512 bytes).</summary>
        private static void TarEntry(Stream tar, string name, string text)
        {
            // Fields not written stay zero, which ustar readers take as empty.
            var header = new byte[512];
            var data = Encoding.ASCII.GetBytes(text);
            Action<string, int> put = (value, offset) => Encoding.ASCII.GetBytes(value).CopyTo(header, offset);
            put(name, 0);
            put("0000644", 100);
            // Size field: 11 octal digits, zero-padded; "fine" has 4 bytes and becomes
            // "00000000004".
            put(Convert.ToString(data.Length, 8).PadLeft(11, '0'), 124);
            put("00000000000", 136);
            // The checksum field holds eight spaces while the checksum is summed, as the format
            // requires.
            put("        ", 148);
            put("0", 156);
            put("ustar", 257);
            put("00", 263);
            // The sum of all 512 header bytes goes back into the checksum field as 6 octal digits,
            // a NUL and a space.
            put(Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0 ", 148);
            tar.Write(header, 0, 512);
            tar.Write(data, 0, data.Length);
            // Pads the data to one 512-byte block; text over 512 bytes would give a negative
            // length and throw.
            tar.Write(new byte[512 - data.Length], 0, 512 - data.Length);
        }

        private string In(string name)
        {
            return Path.Combine(dir, name);
        }

        private string Out(string name)
        {
            return Path.Combine(dir, "out", name);
        }
    }
}
