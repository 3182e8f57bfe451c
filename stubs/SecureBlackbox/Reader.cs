// Stand-in for the commercial OpenPGP library, written for this project over BouncyCastle:
// the reader that decrypts and verifies messages, its errors and the signatures it reports.
namespace SBPGP
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using SBPGPConstants;
    using SBPGPKeys;
    using SBPGPStreams;

    public class EElPGPError : Exception
    {
        public EElPGPError(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>A passphrase (of the message or of a secret key) is wrong.</summary>
    public class EElPGPBadPassphraseError : EElPGPError
    {
        public EElPGPBadPassphraseError(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>No secret key that the message was encrypted to is at hand.</summary>
    public class EElPGPNoSecretKeyError : EElPGPError
    {
        public EElPGPNoSecretKeyError(string message) : base(message)
        {
        }
    }

    /// <summary>The input is not OpenPGP, or is damaged.</summary>
    public class EElPGPInvalidDataError : EElPGPError
    {
        public EElPGPInvalidDataError(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>A signature found in a message.</summary>
    public class TElPGPSignature
    {
        internal TElPGPSignature(PgpSignature signature)
        {
            this.Signature = signature;
        }

        internal PgpSignature Signature { get; private set; }

        /// <summary>The 8-byte ID of the key that made the signature.</summary>
        public byte[] SignerKeyID()
        {
            return KeyIds.ToBytes(this.Signature.KeyId);
        }
    }

    /// <summary>Reads OpenPGP messages: decrypts, verifies and writes out the literal data.</summary>
    public class TElPGPReader : IDisposable
    {
        private readonly List<Check> checks = new List<Check>();

        public event TSBPGPSignaturesEvent OnSignatures;

        /// <summary>Asked for a stream for each tar entry, or once for data that is no tar.</summary>
        public event TSBPGPCreateOutputStreamEvent OnCreateOutputStream;

        public string Passphrase { get; set; }

        public TElPGPKeyring DecryptingKeys { get; set; }

        public TElPGPKeyring VerifyingKeys { get; set; }

        public string OutputFile { get; set; }

        public TSBPGPMemoryConsumptionStrategy MemoryConsumptionStrategy { get; set; }

        public void DecryptAndVerifyFile(string sourceFile)
        {
            using (FileStream input = File.OpenRead(sourceFile))
            {
                this.DecryptAndVerify(input, 0);
            }
        }

        /// <summary>Reads a message of count bytes (0: up to the end) from the stream.</summary>
        public void DecryptAndVerify(Stream source, int count)
        {
            this.checks.Clear();
            Stream input = Guard(() => PgpUtilities.GetDecoderStream(new Feed(source, null, count > 0 ? count : long.MaxValue)));
            ArmoredInputStream armored = input as ArmoredInputStream;
            if (armored != null && armored.IsClearText())
            {
                this.ReadClearText(armored);
            }
            else
            {
                this.Read(input, true);
            }

            this.Report();
        }

        public void VerifyDetachedFile(string dataFile, string signatureFile)
        {
            this.checks.Clear();
            using (FileStream signatures = File.OpenRead(signatureFile))
            {
                PgpObjectFactory factory = new PgpObjectFactory(Guard(() => PgpUtilities.GetDecoderStream(signatures)));
                PgpObject item;
                while ((item = Guard(factory.NextPgpObject)) != null)
                {
                    PgpSignatureList list = item as PgpSignatureList;
                    for (int i = 0; list != null && i < list.Count; i++)
                    {
                        this.checks.Add(new Check(null, list[i], this.VerifyingKeys));
                    }
                }
            }

            if (this.checks.Count == 0)
            {
                throw new EElPGPInvalidDataError("The signature file holds no OpenPGP signature.");
            }

            using (FileStream data = File.OpenRead(dataFile))
            {
                CopyOut(null, new Feed(data, this.checks, long.MaxValue), Stream.Null, false);
            }

            this.Report();
        }

        public void Dispose()
        {
        }

        /// <summary>Runs a BouncyCastle step, turning its parse errors into EElPGPInvalidDataError.</summary>
        private static T Guard<T>(Func<T> step)
        {
            try
            {
                return step();
            }
            catch (Exception e) when (!(e is EElPGPError))
            {
                throw new EElPGPInvalidDataError("The data is not a valid OpenPGP message: " + e.Message, e);
            }
        }

        private void Read(Stream input, bool top)
        {
            PgpObjectFactory factory = new PgpObjectFactory(input);
            PgpObject item = Guard(factory.NextPgpObject);
            if (top && (item == null || item is PgpPublicKeyRing || item is PgpSecretKeyRing))
            {
                throw new EElPGPInvalidDataError("The data is not an OpenPGP message.");
            }

            for (; item != null; item = Guard(factory.NextPgpObject))
            {
                if (item is PgpEncryptedDataList)
                {
                    this.Decrypt((PgpEncryptedDataList)item);
                }
                else if (item is PgpCompressedData)
                {
                    this.Read(Guard(((PgpCompressedData)item).GetDataStream), false);
                }
                else if (item is PgpOnePassSignatureList)
                {
                    PgpOnePassSignatureList list = (PgpOnePassSignatureList)item;
                    for (int i = 0; i < list.Count; i++)
                    {
                        this.checks.Add(new Check(list[i], null, this.VerifyingKeys));
                    }
                }
                else if (item is PgpSignatureList)
                {
                    PgpSignatureList list = (PgpSignatureList)item;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Check pending = this.checks.LastOrDefault(c => c.OnePass != null && c.Signature == null && c.OnePass.KeyId == list[i].KeyId);
                        if (pending != null)
                        {
                            pending.Signature = list[i];
                        }
                        else
                        {
                            this.checks.Add(new Check(null, list[i], this.VerifyingKeys));
                        }
                    }
                }
                else if (item is PgpLiteralData)
                {
                    this.Output((PgpLiteralData)item);
                }
            }
        }

        /// <summary>Opens the encrypted data with a secret key from DecryptingKeys or with the passphrase, and reads it.</summary>
        private void Decrypt(PgpEncryptedDataList list)
        {
            List<PgpEncryptedData> items = list.GetEncryptedDataObjects().ToList();
            EElPGPError failure = null;
            Stream clear = null;
            PgpEncryptedData used = null;
            foreach (PgpPublicKeyEncryptedData item in items.OfType<PgpPublicKeyEncryptedData>())
            {
                TElPGPCustomSecretKey key = this.DecryptingKeys == null ? null : this.DecryptingKeys.FindSecret(item.KeyId);
                if (key != null && clear == null)
                {
                    try
                    {
                        PgpPrivateKey privateKey = key.Unlock();
                        clear = Guard(() => item.GetDataStream(privateKey));
                        used = item;
                    }
                    catch (EElPGPError e)
                    {
                        failure = e;
                    }
                }
            }

            bool hasKeyPackets = items.Any(i => i is PgpPublicKeyEncryptedData);
            foreach (PgpPbeEncryptedData item in items.OfType<PgpPbeEncryptedData>())
            {
                if (clear == null && (this.Passphrase != null || !hasKeyPackets))
                {
                    try
                    {
                        clear = item.GetDataStreamUtf8((this.Passphrase ?? string.Empty).ToCharArray());
                        used = item;
                    }
                    catch (Exception e) when (e is PgpException || e is IOException)
                    {
                        failure = new EElPGPBadPassphraseError("The passphrase is wrong.", e);
                    }
                }
            }

            if (clear == null)
            {
                throw failure ?? new EElPGPNoSecretKeyError("No secret key for this message was given.");
            }

            this.Read(clear, false);
            if (used.IsIntegrityProtected() && !Guard(used.Verify))
            {
                throw new EElPGPInvalidDataError("The message was modified: its integrity check failed.");
            }
        }

        /// <summary>Writes the literal data to OutputFile or, with OnCreateOutputStream hooked, to its streams.</summary>
        private void Output(PgpLiteralData literal)
        {
            Feed data = new Feed(Guard(literal.GetDataStream), this.checks.Where(c => c.Signature == null || c.OnePass == null).ToList(), long.MaxValue);
            bool text = (literal.Format == PgpLiteralData.Text || literal.Format == PgpLiteralData.Utf8) && Environment.NewLine == "\n";
            if (this.OnCreateOutputStream != null)
            {
                Func<string, DateTime, Stream> open = (name, time) =>
                {
                    Stream stream = null;
                    bool free = true;
                    this.OnCreateOutputStream(this, name, time, ref stream, ref free);
                    return stream;
                };
                // The stream is closed whatever the handler leaves in free. In SecureBlackbox, the
                // reader closes the stream only when freeOnExit is true, and leaves it open for
                // the handler when it is false.
                Action<Stream> done = stream => stream.Close();
                byte[] first = Tar.ReadBlock(data);
                if (first != null && Tar.IsHeader(first))
                {
                    Tar.Extract(first, data, open, done);
                }
                else
                {
                    Stream stream = open(literal.FileName, literal.ModificationTime);
                    CopyOut(first, data, stream, text);
                    done(stream);
                }
            }
            else if (!string.IsNullOrEmpty(this.OutputFile))
            {
                using (FileStream output = File.Create(this.OutputFile))
                {
                    CopyOut(null, data, output, text);
                }
            }
            else
            {
                CopyOut(null, data, Stream.Null, false);
            }
        }

        /// <summary>Copies head and then the rest of data to output; text gets this system's LF line ends, as gpg gives it.</summary>
        private static void CopyOut(byte[] head, Stream data, Stream output, bool text)
        {
            bool cr = false;
            byte[] buffer = new byte[65536];
            byte[] lines = new byte[buffer.Length + 1];
            for (int read = head == null ? 0 : head.Length; read > 0 || (read = data.Read(buffer, 0, buffer.Length)) > 0; read = 0)
            {
                byte[] chunk = head ?? buffer;
                head = null;
                if (!text)
                {
                    output.Write(chunk, 0, read);
                    continue;
                }

                int length = 0;
                for (int i = 0; i < read; i++)
                {
                    if (cr && chunk[i] != '\n')
                    {
                        lines[length++] = (byte)'\r';
                    }

                    cr = chunk[i] == '\r';
                    if (!cr)
                    {
                        lines[length++] = chunk[i];
                    }
                }

                output.Write(lines, 0, length);
            }

            if (cr)
            {
                output.WriteByte((byte)'\r');
            }
        }

        /// <summary>Reads a cleartext-signed message: the text, then its signatures.</summary>
        private void ReadClearText(ArmoredInputStream armored)
        {
            MemoryStream text = new MemoryStream();
            int ch;
            while ((ch = Guard(armored.ReadByte)) >= 0 && armored.IsClearText())
            {
                text.WriteByte((byte)ch);
            }

            PgpObjectFactory factory = new PgpObjectFactory(armored);
            PgpSignatureList list = Guard(factory.NextPgpObject) as PgpSignatureList;
            if (list == null)
            {
                throw new EElPGPInvalidDataError("The cleartext-signed message has no signature.");
            }

            for (int i = 0; i < list.Count; i++)
            {
                this.checks.Add(new Check(null, list[i], this.VerifyingKeys));
            }

            string[] lines = Encoding.UTF8.GetString(text.ToArray()).Split('\n');
            int count = lines.Length > 1 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            byte[] signed = Encoding.UTF8.GetBytes(string.Join("\r\n", lines.Take(count).Select(l => l.TrimEnd(' ', '\t', '\r'))));
            this.checks.ForEach(c => c.Update(signed, 0, signed.Length));
            if (!string.IsNullOrEmpty(this.OutputFile))
            {
                File.WriteAllBytes(this.OutputFile, text.ToArray());
            }
        }

        private void Report()
        {
            List<Check> done = this.checks.Where(c => c.Signature != null).ToList();
            if (done.Count > 0 && this.OnSignatures != null)
            {
                this.OnSignatures(this, done.Select(c => new TElPGPSignature(c.Signature)).ToArray(), done.Select(c => c.Validity()).ToArray());
            }
        }

        /// <summary>One signature being checked, with or without a one-pass signature before the data.</summary>
        private sealed class Check
        {
            internal readonly PgpOnePassSignature OnePass;
            internal PgpSignature Signature;
            private readonly TSBPGPSignatureValidity? failed;

            internal Check(PgpOnePassSignature onePass, PgpSignature signature, TElPGPKeyring keys)
            {
                this.OnePass = onePass;
                this.Signature = signature;
                PgpPublicKey key = keys == null ? null : keys.FindPublic(onePass != null ? onePass.KeyId : signature.KeyId);
                try
                {
                    if (onePass != null)
                    {
                        onePass.InitVerify(key);
                    }
                    else
                    {
                        signature.InitVerify(key);
                    }
                }
                catch (Exception)
                {
                    this.failed = key == null ? TSBPGPSignatureValidity.svNoKey : TSBPGPSignatureValidity.svUnknownAlgorithm;
                }
            }

            internal void Update(byte[] buffer, int offset, int count)
            {
                if (this.failed == null && this.OnePass != null)
                {
                    this.OnePass.Update(buffer, offset, count);
                }
                else if (this.failed == null)
                {
                    this.Signature.Update(buffer, offset, count);
                }
            }

            internal TSBPGPSignatureValidity Validity()
            {
                try
                {
                    bool valid = this.failed == null && (this.OnePass != null ? this.OnePass.Verify(this.Signature) : this.Signature.Verify());
                    return this.failed ?? (valid ? TSBPGPSignatureValidity.svValid : TSBPGPSignatureValidity.svCorrupted);
                }
                catch (Exception)
                {
                    return TSBPGPSignatureValidity.svCorrupted;
                }
            }
        }

        /// <summary>Reads at most a number of bytes from a stream, feeding them to signature checks,
        /// and reports read errors as EElPGPInvalidDataError.</summary>
        private sealed class Feed : Stream
        {
            private readonly Stream inner;
            private readonly List<Check> checks;
            private long left;

            internal Feed(Stream inner, List<Check> checks, long limit)
            {
                this.inner = inner;
                this.checks = checks ?? new List<Check>();
                this.left = limit;
            }

            public override bool CanRead => true;

            public override bool CanSeek => this.inner.CanSeek;

            public override bool CanWrite => false;

            public override long Length => this.inner.Length;

            /// <summary>Seeking (as BouncyCastle does to look at the first byte) moves the limit along.</summary>
            public override long Position
            {
                get
                {
                    return this.inner.Position;
                }

                set
                {
                    this.left += this.inner.Position - value;
                    this.inner.Position = value;
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = this.left <= 0 ? 0 : Guard(() => this.inner.Read(buffer, offset, (int)Math.Min(count, this.left)));
                this.left -= read;
                this.checks.ForEach(c => c.Update(buffer, offset, read));
                return read;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
