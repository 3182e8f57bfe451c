// Stand-in for the commercial OpenPGP library, written for this project over BouncyCastle:
// the writer that encrypts, signs, compresses and armors files, and makes self-extractors.
namespace SBPGP
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using SBPGPConstants;
    using SBPGPKeys;
    using SBPGPStreams;
    using SBStringList;

    /// <summary>Writes OpenPGP messages.</summary>
    public class TElPGPWriter : IDisposable
    {
        /// <summary>Ends a self-extractor: the message length (8 bytes, little-endian) and then this.</summary>
        public static readonly byte[] SfxMagic = Encoding.ASCII.GetBytes("SBPGPSFX");

        private static readonly SecureRandom Random = new SecureRandom();

        public TElPGPWriter()
        {
            this.ArmorHeaders = new TElStringList();
            this.Passphrases = new TElStringList();
        }

        public bool Armor { get; set; }

        public TElStringList ArmorHeaders { get; private set; }

        /// <summary>Kept only: the armor type follows the first packet, which gives PGP MESSAGE for messages.</summary>
        public string ArmorBoundary { get; set; }

        public bool Compress { get; set; }

        /// <summary>1 ZIP, 2 ZLIB, 3 BZip2.</summary>
        public int CompressionAlgorithm { get; set; }

        public TSBPGPEncryptionType EncryptionType { get; set; }

        public TElPGPKeyring EncryptingKeys { get; set; }

        public TElStringList Passphrases { get; private set; }

        public TElPGPKeyring SigningKeys { get; set; }

        /// <summary>OpenPGP cipher ID; 0 writes no encryption layer.</summary>
        public int SymmetricKeyAlgorithm { get; set; }

        /// <summary>OpenPGP hash ID; 0 means SHA-256.</summary>
        public int HashAlgorithm { get; set; }

        public DateTime Timestamp { get; set; }

        public string Filename { get; set; }

        public bool InputIsText { get; set; }

        /// <summary>Integrity-protected encrypted data (with MDC); off writes the old kind without it.</summary>
        public bool UseNewFeatures { get; set; }

        /// <summary>Old-format packet headers where the packet allows them.</summary>
        public bool UseOldPackets { get; set; }

        public TSBPGPProtectionType Protection { get; set; }

        public TSBPGPSignBufferingMethod SignBufferingMethod { get; set; }

        public bool TextCompatibilityMode { get; set; }

        public TSBPGPStubSource StubSource { get; set; }

        /// <summary>The self-extractor program that the message is appended to.</summary>
        public string StubName { get; set; }

        public bool SFXEnabled { get; set; }

        public string SFXTitle { get; set; }

        public string SFXCopyright { get; set; }

        private DateTime Stamp
        {
            get { return this.Timestamp.ToUniversalTime(); }
        }

        private HashAlgorithmTag Hash
        {
            get { return this.HashAlgorithm == 0 ? HashAlgorithmTag.Sha256 : (HashAlgorithmTag)this.HashAlgorithm; }
        }

        public void EncryptFile(string sourceFile, string destinationFile)
        {
            this.Run(sourceFile, destinationFile, true, false);
        }

        public void EncryptAndSignFile(string sourceFile, string destinationFile)
        {
            this.Run(sourceFile, destinationFile, true, true);
        }

        public void SignFile(string sourceFile, string destinationFile, bool detached)
        {
            if (!detached)
            {
                this.Run(sourceFile, destinationFile, false, true);
                return;
            }

            List<PgpSignatureGenerator> signers = this.Signers(this.InputIsText);
            using (FileStream input = File.OpenRead(sourceFile))
            {
                Copy(input, Stream.Null, signers, this.InputIsText);
            }

            using (FileStream output = File.Create(destinationFile))
            {
                Stream outer = this.Armor ? this.MakeArmor(output) : output;
                foreach (PgpSignatureGenerator signer in signers)
                {
                    signer.Generate().Encode(this.Packets(outer));
                }

                outer.Dispose();
            }
        }

        /// <summary>Writes the text with a cleartext signature (always armored).</summary>
        public void ClearTextSignFile(string sourceFile, string destinationFile)
        {
            List<PgpSignatureGenerator> signers = this.Signers(true);
            string[] lines = File.ReadAllText(sourceFile).Split('\n');
            int count = lines.Length > 1 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            using (FileStream output = File.Create(destinationFile))
            {
                ArmoredOutputStream armor = this.MakeArmor(output);
                armor.BeginClearText(this.Hash);
                for (int i = 0; i < count; i++)
                {
                    string line = lines[i].TrimEnd('\r');
                    byte[] signed = Encoding.UTF8.GetBytes((i > 0 ? "\r\n" : string.Empty) + line.TrimEnd(' ', '\t'));
                    signers.ForEach(s => s.Update(signed));
                    byte[] written = Encoding.UTF8.GetBytes(line + "\n");
                    armor.Write(written, 0, written.Length);
                }

                armor.EndClearText();
                foreach (PgpSignatureGenerator signer in signers)
                {
                    signer.Generate().Encode(new BcpgOutputStream(armor));
                }

                armor.Dispose();
            }
        }

        public void EncryptFiles(TElStringList names, ArrayList streams, string filename, Stream destination)
        {
            this.RunFiles(names, streams, filename, destination, true, false);
        }

        public void EncryptAndSignFiles(TElStringList names, ArrayList streams, string filename, Stream destination)
        {
            this.RunFiles(names, streams, filename, destination, true, true);
        }

        public void SignFiles(TElStringList names, ArrayList streams, string filename, Stream destination)
        {
            this.RunFiles(names, streams, filename, destination, false, true);
        }

        public void Dispose()
        {
        }

        /// <summary>Copies the input to the output and the signers, text with CR LF line ends as OpenPGP stores it;
        /// returns the number of bytes written.</summary>
        private static long Copy(Stream input, Stream output, List<PgpSignatureGenerator> signers, bool text)
        {
            long length = 0;
            bool cr = false;
            byte[] data = new byte[65536], lines = new byte[2 * data.Length];
            for (int read; (read = input.Read(data, 0, data.Length)) > 0; length += read)
            {
                byte[] chunk = text ? lines : data;
                if (text)
                {
                    int count = 0;
                    for (int i = 0; i < read; cr = data[i++] == '\r')
                    {
                        if (data[i] == '\n' && !cr)
                        {
                            lines[count++] = (byte)'\r';
                        }

                        lines[count++] = data[i];
                    }

                    read = count;
                }

                signers.ForEach(s => s.Update(chunk, 0, read));
                output.Write(chunk, 0, read);
            }

            return length;
        }

        private void Run(string sourceFile, string destinationFile, bool encrypt, bool sign)
        {
            using (FileStream input = File.OpenRead(sourceFile))
            using (FileStream output = File.Create(destinationFile))
            {
                string name = string.IsNullOrEmpty(this.Filename) ? Path.GetFileName(sourceFile) : this.Filename;
                this.Write(input, name, output, encrypt, sign, this.InputIsText);
            }
        }

        /// <summary>Puts a tar archive of the streams (named by names) in the message as binary data; closes the streams.</summary>
        private void RunFiles(TElStringList names, ArrayList streams, string filename, Stream destination, bool encrypt, bool sign)
        {
            try
            {
                string temp = Path.GetTempFileName();
                using (FileStream tar = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose))
                {
                    for (int i = 0; i < streams.Count; i++)
                    {
                        Tar.WriteEntry(tar, names[i], (Stream)streams[i], this.Stamp);
                    }

                    Tar.WriteEnd(tar);
                    tar.Position = 0;
                    this.Write(tar, filename, destination, encrypt, sign, false);
                }
            }
            finally
            {
                foreach (Stream stream in streams)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>Writes [stub] [armor [encryption [compression [one-pass signatures, literal data, signatures]]]] [SFX trailer].</summary>
        private void Write(Stream data, string name, Stream destination, bool encrypt, bool sign, bool text)
        {
            List<PgpSignatureGenerator> signers = sign ? this.Signers(text) : new List<PgpSignatureGenerator>();
            PgpEncryptedDataGenerator encryptor = encrypt && this.SymmetricKeyAlgorithm != 0 ? this.Encryptor() : null;
            long messageStart = 0;
            if (this.SFXEnabled)
            {
                using (FileStream stub = File.OpenRead(this.StubName))
                {
                    stub.CopyTo(destination);
                }

                messageStart = destination.Position;
            }

            Stream outer = this.Armor ? this.MakeArmor(destination) : destination;
            Stream stream = encryptor == null ? outer : encryptor.Open(outer, new byte[65536]);
            PgpCompressedDataGenerator compressor = null;
            if (this.Compress)
            {
                compressor = new PgpCompressedDataGenerator((CompressionAlgorithmTag)this.CompressionAlgorithm);
                stream = this.UseOldPackets ? compressor.Open(stream) : compressor.Open(stream, new byte[65536]);
            }

            for (int i = 0; i < signers.Count; i++)
            {
                signers[i].GenerateOnePassVersion(i < signers.Count - 1).Encode(this.Packets(stream));
            }

            long start = data.Position, length = text ? Copy(data, Stream.Null, new List<PgpSignatureGenerator>(), true) : data.Length - start;
            data.Position = start;
            PgpLiteralDataGenerator literal = new PgpLiteralDataGenerator(this.UseOldPackets);
            Copy(data, literal.Open(stream, text ? PgpLiteralData.Text : PgpLiteralData.Binary, name, length, this.Stamp), signers, text);
            literal.Close();
            for (int i = signers.Count - 1; i >= 0; i--)
            {
                signers[i].Generate().Encode(this.Packets(stream));
            }

            compressor?.Close();
            encryptor?.Close();
            if (outer != destination)
            {
                outer.Dispose();
            }

            if (this.SFXEnabled)
            {
                destination.Write(BitConverter.GetBytes(destination.Position - messageStart), 0, 8);
                destination.Write(SfxMagic, 0, SfxMagic.Length);
            }
        }

        private BcpgOutputStream Packets(Stream stream)
        {
            return new BcpgOutputStream(stream, !this.UseOldPackets);
        }

        private ArmoredOutputStream MakeArmor(Stream destination)
        {
            ArmoredOutputStream armor = new ArmoredOutputStream(destination, false);
            armor.SetHeader(ArmoredOutputStream.HeaderVersion, null);
            for (int i = 0; i < this.ArmorHeaders.Count; i++)
            {
                string header = this.ArmorHeaders[i] ?? string.Empty;
                int colon = header.IndexOf(':');
                if (colon > 0)
                {
                    armor.AddHeader(header.Substring(0, colon).Trim(), header.Substring(colon + 1).Trim());
                }
            }

            return armor;
        }

        /// <summary>One signature generator for each secret key in SigningKeys, unlocked with its passphrase.</summary>
        private List<PgpSignatureGenerator> Signers(bool text)
        {
            List<PgpSignatureGenerator> signers = new List<PgpSignatureGenerator>();
            foreach (TElPGPSecretKey secret in this.SigningKeys.SecretKeys)
            {
                TElPGPCustomSecretKey key = secret.SigningKey();
                PgpSignatureGenerator signer = new PgpSignatureGenerator(key.Key.PublicKey.Algorithm, this.Hash);
                signer.InitSign(text ? PgpSignature.CanonicalTextDocument : PgpSignature.BinaryDocument, key.Unlock(), Random);
                PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
                hashed.SetSignatureCreationTime(false, this.Stamp);
                hashed.SetIssuerFingerprint(false, key.Key);
                signer.SetHashedSubpackets(hashed.Generate());
                PgpSignatureSubpacketGenerator unhashed = new PgpSignatureSubpacketGenerator();
                unhashed.SetIssuerKeyID(false, key.Key.KeyId);
                signer.SetUnhashedSubpackets(unhashed.Generate());
                signers.Add(signer);
            }

            if (signers.Count == 0)
            {
                throw new EElPGPError("No signing key was given.");
            }

            return signers;
        }

        private PgpEncryptedDataGenerator Encryptor()
        {
            SymmetricKeyAlgorithmTag algorithm = (SymmetricKeyAlgorithmTag)this.SymmetricKeyAlgorithm;
            PgpEncryptedDataGenerator encryptor = this.UseNewFeatures
                ? new PgpEncryptedDataGenerator(algorithm, true, Random)
                : new PgpEncryptedDataGenerator(algorithm, Random, this.UseOldPackets);
            int methods = 0;
            if (this.EncryptionType != TSBPGPEncryptionType.etPassphrase)
            {
                foreach (TElPGPPublicKey key in this.EncryptingKeys.PublicKeys)
                {
                    encryptor.AddMethod(key.EncryptionKey());
                    methods++;
                }
            }

            if (this.EncryptionType != TSBPGPEncryptionType.etPublicKey)
            {
                for (int i = 0; i < Math.Max(this.Passphrases.Count, 1); i++)
                {
                    string passphrase = i < this.Passphrases.Count ? this.Passphrases[i] : null;
                    encryptor.AddMethodUtf8((passphrase ?? string.Empty).ToCharArray(), HashAlgorithmTag.Sha256);
                    methods++;
                }
            }

            if (methods == 0)
            {
                throw new EElPGPError("No recipient key was given to encrypt to.");
            }

            return encryptor;
        }
    }
}
