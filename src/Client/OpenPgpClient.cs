namespace AutoMate.Plugins.Cryptography.Client
{
    #region Using Directives
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using AutoMate.Plugins.Cryptography.Actions;
    using AutoMate.Plugins.Cryptography.Constructs;
    using AutoMate.Plugins.Cryptography.Data;
    using AutoMate.Plugins.Cryptography.Dataset;
    using AutoMate.Resources.Plugins.Cryptography;
    using SBPGPKeys;
    using SBStringList;
    using SBPGP;
    using SBPGPConstants;
    using SBPGPStreams;
    #endregion

    /// <summary>
    /// Helper class to marshall the construct to the vendors encryption Api
    /// </summary>
    public class OpenPgpClient
    {
        /// <summary>
        /// The copyright message to embed in the .exe header.
        /// </summary>
        private const string COPYRIGHT = "AutoMate is copyright ©2016 by BrareRa, LLC. All rights reserved.";

        /// <summary>
        /// Keyring for verification.
        /// </summary>
        private TElPGPKeyring verifyKeyring = null;

        /// <summary>
        /// verify dataset intstance.
        /// </summary>
        private VerifyDataset verifyDataset = null;

        /// <summary>
        /// destination directory variable.
        /// </summary>
        private string destinationDirectory = string.Empty;

        #region Public Support Methods

        /// <summary>
        /// Method to run the decryption and verification of the declared file(s).
        /// </summary>
        /// <param name="construct">Construct of type <see cref="DecryptAndVerifyConstruct"/>.</param>
        /// <returns>verify dataset for post proccessing.</returns>
        public VerifyDataset DecryptAndVerify(DecryptAndVerifyConstruct construct)
        {
            // This dataset is shared with the event handlers and is replaced on every call.
            this.verifyDataset = new VerifyDataset();
            // Source is recorded up front so it is present even if the reader raises no events.
            this.verifyDataset.Source = construct.Source;
            // There is never a separate signature file in this mode.
            this.verifyDataset.SignatureFile = string.Empty;
            // Decryption always reports a non-detached signature with no separate signature file.
            this.verifyDataset.SignType = SignType.NonDetached.ToString();

            // Instantiate the keyrings
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // Matching secret keys are copied into their own keyring, so the reader decrypts only
            // with the recipients named in the construct.
            TElPGPKeyring decryptingKeyring = new TElPGPKeyring();
            // This keyring collects the signers' public keys. With AutoVerify it is replaced by
            // the whole loaded keyring.
            this.verifyKeyring = new TElPGPKeyring();

            // If neither keyring path is given, the input keyring stays empty. Any listed
            // recipient or signer then throws KeyNotFound.
            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Load the keyrings
                    inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                }

                // Iterate the recipents
                foreach (LegacyKey key in construct.Recipients)
                {
                    // Get the index of the key
                    int index = inputKeyring.FindSecretKeyByEmailAddress(key.KeyId, 0);

                    // Check if the key was found
                    if (index >= 0)
                    {
                        // Get the secret key
                        TElPGPSecretKey secKey = inputKeyring.get_SecretKeys(index);

                        // Check if a specific key password was specified
                        if (!string.IsNullOrEmpty(key.Password))
                        {
                            // Override the key passphrase
                            secKey.Passphrase = key.Password;

                            // Iterate the subkeys
                            for (int i = 0; i < secKey.SubkeyCount; i++)
                            {
                                // Override the subkey passphrase
                                secKey.get_Subkeys(i).Passphrase = key.Password;
                            }
                        }

                        // Add the secret key
                        decryptingKeyring.AddSecretKey(secKey);
                    }
                    else
                    {
                        // Error
                        throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                    }
                }

                // Iterate the Signers
                foreach (LegacyKey key in construct.Signers)
                {
                    // Get the index of the key
                    int index = inputKeyring.FindPublicKeyByEmailAddress(key.KeyId, 0);

                    // Check if the key was found
                    if (index >= 0)
                    {
                        // Add the key
                        this.verifyKeyring.AddPublicKey(inputKeyring.get_PublicKeys(index));
                    }
                    else
                    {
                        // Error
                        throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                    }
                }

                // Instantiate a PGP reader
                using (TElPGPReader pgpReader = new TElPGPReader())
                {
                    // Hook the signature event
                    pgpReader.OnSignatures += new TSBPGPSignaturesEvent(this.pgpReader_OnSignatures);

                    // Set the memory strategy
                    pgpReader.MemoryConsumptionStrategy = TSBPGPMemoryConsumptionStrategy.mcsMinimum;

                    // Set the passphrase
                    pgpReader.Passphrase = construct.Passphrase;

                    // Set the decrypting keyring
                    pgpReader.DecryptingKeys = decryptingKeyring;

                    // Check if AutoVerify was chosen
                    if (construct.AutoVerify)
                    {
                        // Set the signing keyring
                        pgpReader.VerifyingKeys = this.verifyKeyring = inputKeyring;
                    }
                    else
                    {
                        // Set the signing keyring
                        pgpReader.VerifyingKeys = this.verifyKeyring;
                    }

                    // Check if unpacking TAR
                    if (construct.ExtractTar)
                    {
                        // Hook the stream create event
                        pgpReader.OnCreateOutputStream += new TSBPGPCreateOutputStreamEvent(this.pgpReader_OnCreateOutputStream);

                        // Get the destination directory
                        this.destinationDirectory = Path.GetDirectoryName(construct.Destination);

                        // Load the source file stream
                        using (FileStream fileSource = new FileStream(construct.Source, FileMode.Open))
                        {
                            // Decrypt and verify
                            pgpReader.DecryptAndVerify(fileSource, 0);
                        }
                    }
                    else
                    {
                        // Set the destination file
                        pgpReader.OutputFile = construct.Destination;

                        // Set the destination file name
                        this.verifyDataset.Destination = construct.Destination;

                        // Decrypt and verify the file(s)
                        pgpReader.DecryptAndVerifyFile(construct.Source);
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // With AutoVerify, verifyKeyring refers to the same keyring as inputKeyring
                // when this cleanup runs.
                this.verifyKeyring.Dispose();
                // The keyrings are disposed even if a key lookup or the reader throws.
                decryptingKeyring.Dispose();
            }

            // Return the verify dataset
            return this.verifyDataset;
        }

        /// <summary>
        /// Method to run the encryption and signing of the declared file(s).
        /// </summary>
        /// <param name="construct">Construct of type <see cref="EncryptAndSignConstruct"/>.</param>
        public void EncryptAndSign(EncryptAndSignConstruct construct)
        {
            // Instantiate the keyrings
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // Only recipients found by email in the loaded keyring are copied in. An empty
            // recipient list leaves this keyring with no keys.
            TElPGPKeyring encryptionKeyring = new TElPGPKeyring();
            // Signer secret keys are collected here, with their passphrases overridden when a key
            // password is given.
            TElPGPKeyring signingKeyring = new TElPGPKeyring();

            // All three keyrings are released in finally whether or not encryption succeeds.
            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Load the keyrings
                    inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                }

                // Instantiate a writer
                using (TElPGPWriter pgpWriter = new TElPGPWriter())
                {
                    // Check if we're not self extracting
                    if (!construct.SelfExtract)
                    {
                        // Set the armor mode
                        pgpWriter.Armor = construct.Armor;

                        // Check if armor is checked
                        if (pgpWriter.Armor)
                        {
                            // Clear and set new armor headers
                            pgpWriter.ArmorHeaders.Clear();
                            // Armor headers are cleared first so only this Version header appears
                            // in the armored output.
                            pgpWriter.ArmorHeaders.Add("Version: AutoMate");
                            // The boundary name becomes the text between the BEGIN and END armor
                            // lines.
                            pgpWriter.ArmorBoundary = "PGP MESSAGE";
                        }
                    }
                    else
                    {
                        // Set the SFX props
                        pgpWriter.StubSource = TSBPGPStubSource.prgStub;
                        // SFX output needs the stub executable next to this assembly, and a
                        // missing stub surfaces when the writer builds the output. Armor is not
                        // applied in this branch.
                        pgpWriter.StubName = GetSFXStubName();
                        // SFX is enabled only in this branch, so armored output is never
                        // self-extracting.
                        pgpWriter.SFXEnabled = true;
                        pgpWriter.SFXTitle = "AutoMate";
                        pgpWriter.SFXCopyright = COPYRIGHT;
                    }

                    // Check if compressing the destination
                    if (construct.CompressionMode != CompressionAlgo.None)
                    {
                        // Set the compression mode
                        pgpWriter.Compress = true;
                        // The construct's compression value is cast straight to the library
                        // constant. None skips compression entirely and leaves the writer's
                        // default.
                        pgpWriter.CompressionAlgorithm = (int)construct.CompressionMode;
                    }

                    // Iterate the recipents keys
                    foreach (LegacyKey key in construct.Recipients)
                    {
                        // Get the index of the key
                        int index = inputKeyring.FindPublicKeyByEmailAddress(key.KeyId, 0);

                        // Check if the key was found
                        if (index >= 0)
                        {
                            // Add the key to the encryption keyring
                            encryptionKeyring.AddPublicKey(inputKeyring.get_PublicKeys(index));
                        }
                        else
                        {
                            // Error
                            throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                        }
                    }

                    // Iterate the signers keys
                    foreach (LegacyKey key in construct.Signers)
                    {
                        // Get the index of the key
                        int index = inputKeyring.FindSecretKeyByEmailAddress(key.KeyId, 0);

                        // Check if the key was found
                        if (index >= 0)
                        {
                            // Get the secret key
                            TElPGPSecretKey secKey = inputKeyring.get_SecretKeys(index);

                            // Check if a specific key password was specified
                            if (!string.IsNullOrEmpty(key.Password))
                            {
                                // Override the key passphrase
                                secKey.Passphrase = key.Password;

                                // Iterate the subkeys
                                for (int i = 0; i < secKey.SubkeyCount; i++)
                                {
                                    // Override the subkey passphrase
                                    secKey.get_Subkeys(i).Passphrase = key.Password;
                                }
                            }

                            // Add the secret key
                            signingKeyring.AddSecretKey(secKey);
                        }
                        else
                        {
                            // Error
                            throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                        }
                    }

                    // Set the encryption keyring
                    pgpWriter.EncryptingKeys = encryptionKeyring;

                    // Set the signing keyring
                    pgpWriter.SigningKeys = signingKeyring;

                    // Set the EncryptionType
                    if (construct.Passphrase != null && encryptionKeyring.PublicCount > 0)
                    {
                        // Here a passphrase counts as present whenever it is non-null. An empty
                        // string with recipients therefore still selects combined encryption,
                        // unlike Encrypt, which tests IsNullOrEmpty.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etBoth;
                    }
                    else if (construct.Passphrase != null && encryptionKeyring.PublicCount == 0)
                    {
                        // A non-null passphrase with no recipients gives symmetric-only output.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etPassphrase;
                    }
                    else
                    {
                        // A null passphrase always selects public-key encryption, even when no
                        // recipients were found.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etPublicKey;
                    }

                    // Clear passphrase records then add passphrase
                    pgpWriter.Passphrases.Clear();
                    // The passphrase is added even when null. Only the EncryptionType chosen above
                    // decides whether it is used.
                    pgpWriter.Passphrases.Add(construct.Passphrase);

                    // Set proctection level
                    if (construct.ProtectionLevel == ProtectionLevel.None)
                    {
                        // None writes the output with no integrity protection.
                        pgpWriter.Protection = TSBPGPProtectionType.ptNone;
                    }
                    else if (construct.ProtectionLevel == ProtectionLevel.Low)
                    {
                        // Low selects the library's low protection level.
                        pgpWriter.Protection = TSBPGPProtectionType.ptLow;
                    }
                    else if (construct.ProtectionLevel == ProtectionLevel.High)
                    {
                        // High selects the library's high protection level.
                        pgpWriter.Protection = TSBPGPProtectionType.ptHigh;
                    }
                    else
                    {
                        // Any ProtectionLevel not matched above falls back to normal protection.
                        pgpWriter.Protection = TSBPGPProtectionType.ptNormal;
                    }

                    // Set internal properties
                    pgpWriter.SignBufferingMethod = TSBPGPSignBufferingMethod.sbmBufferedSigning;
                    // The construct's enum and the library's algorithm constants diverge from
                    // index 5 upward, so values from 5 are shifted by two, as in Encrypt.
                    pgpWriter.SymmetricKeyAlgorithm = (int)construct.SymmetricKeyAlgorithm + (construct.SymmetricKeyAlgorithm >= SymmetricKeyAlgo.AES128 ? 2 : 0);

                    // Check if hash algorithm specified
                    if (construct.HashAlgorithm != HashAlgo.Auto)
                    {
                        // With Auto, HashAlgorithm is left unset so the writer chooses the hash
                        // itself.
                        pgpWriter.HashAlgorithm = (int)construct.HashAlgorithm;
                    }

                    // Local time is stamped into the output.
                    pgpWriter.Timestamp = DateTime.Now;
                    // The new-features flag comes straight from the construct.
                    pgpWriter.UseNewFeatures = construct.UseNewFeatures;
                    // The packet-format flags come straight from the construct.
                    pgpWriter.UseOldPackets = construct.UseOldPackets;
                    // Text compatibility is applied as chosen by the caller.
                    pgpWriter.TextCompatibilityMode = construct.TextCompatibilityMode;
                    // Text mode makes the writer treat the input as text rather than binary data.
                    pgpWriter.InputIsText = construct.InputText;

                    // Check if a single file or TAR
                    if (!construct.TARArchive)
                    {
                        // Set the filename
                        pgpWriter.Filename = Path.GetFileName(construct.Source);

                        // Encrypt and sign the file
                        pgpWriter.EncryptAndSignFile(construct.Source, construct.Destination);
                    }
                    else
                    {
                        // Instantiate TAR archive components
                        TElStringList sourceFiles = new TElStringList();
                        // The ArrayList holds one open FileStream per entry, in the same order as
                        // sourceFiles, because the writer pairs each name with the stream at the
                        // same index.
                        ArrayList sourceStreams = new ArrayList();

                        // Load the destination stream
                        using (FileStream destination = new FileStream(construct.Destination, FileMode.Create))
                        {
                            try
                            {
                                // Iterate the source files
                                for (int i = 0; i < construct.SourceFiles.Count; i++)
                                {
                                    // Get the file
                                    string file = construct.SourceFiles[i];

                                    // Load the source stream
                                    sourceStreams.Add(new FileStream(file, FileMode.Open));

                                    // Add the source file
                                    sourceFiles.Add(Path.GetFileName(file));
                                }

                                // Encrypt and sign the files
                                pgpWriter.EncryptAndSignFiles(sourceFiles, sourceStreams, Path.GetFileName(construct.Destination), destination);
                            }
                            finally
                            {
                                // Close the source streams, also when an open or the writer fails
                                foreach (FileStream source in sourceStreams)
                                {
                                    source.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // The writer has been disposed by this point, so the keyrings it referenced can be
                // released.
                encryptionKeyring.Dispose();
                // The signing keyring is released last, after the writer that used it.
                signingKeyring.Dispose();
            }
        }

        /// <summary>
        /// Method to run the signing of the declared file.
        /// </summary>
        /// <param name="construct">Construct of type <see cref="SignConstruct"/>.</param>
        public void Sign(SignConstruct construct)
        {
            // Instantiate the keyrings
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // Secret keys found by the signers' email are copied here. The per-key password
            // overrides the main key and every subkey.
            TElPGPKeyring signingKeyring = new TElPGPKeyring();

            // A missing keyring path leaves the input keyring empty, so any listed signer throws
            // KeyNotFound.
            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Load the keyrings
                    inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                }

                // Instantiate a writer
                using (TElPGPWriter pgpWriter = new TElPGPWriter())
                {
                    // Check if we're not self extracting
                    if (!construct.SelfExtract)
                    {
                        // Set the armor mode
                        pgpWriter.Armor = construct.Armor;

                        // Check if armor is checked
                        if (pgpWriter.Armor)
                        {
                            // Clear and set new armor headers
                            pgpWriter.ArmorHeaders.Clear();
                            // Only this Version header is written to the armored output.
                            pgpWriter.ArmorHeaders.Add("Version: AutoMate");
                            // The boundary name becomes the text on the armor's BEGIN and END
                            // lines.
                            pgpWriter.ArmorBoundary = "PGP MESSAGE";
                        }
                    }
                    else
                    {
                        // Set the SFX props
                        pgpWriter.StubSource = TSBPGPStubSource.prgStub;
                        // The stub must exist beside this assembly for self-extracting output.
                        pgpWriter.StubName = GetSFXStubName();
                        // SFX is enabled only here, and this branch never sets armor.
                        pgpWriter.SFXEnabled = true;
                        pgpWriter.SFXTitle = "AutoMate";
                        pgpWriter.SFXCopyright = COPYRIGHT;
                    }

                    // Check if compressing the destination
                    if (construct.CompressionMode != CompressionAlgo.None)
                    {
                        // Set the compression mode
                        pgpWriter.Compress = true;
                        // The compression value is cast straight to the library constant.
                        pgpWriter.CompressionAlgorithm = (int)construct.CompressionMode;
                    }

                    // Iterate the signers keys
                    foreach (LegacyKey key in construct.Signers)
                    {
                        // Get the index of the key
                        int index = inputKeyring.FindSecretKeyByEmailAddress(key.KeyId, 0);

                        // Check if the key was found
                        if (index >= 0)
                        {
                            // Get the secret key
                            TElPGPSecretKey secKey = inputKeyring.get_SecretKeys(index);

                            // Check if a specific key password was specified
                            if (!string.IsNullOrEmpty(key.Password))
                            {
                                // Override the key passphrase
                                secKey.Passphrase = key.Password;

                                // Iterate the subkeys
                                for (int i = 0; i < secKey.SubkeyCount; i++)
                                {
                                    // Override the subkey passphrase
                                    secKey.get_Subkeys(i).Passphrase = key.Password;
                                }
                            }

                            // Add the secret key
                            signingKeyring.AddSecretKey(secKey);
                        }
                        else
                        {
                            // Error
                            throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                        }
                    }

                    // Set the signing keyring
                    pgpWriter.SigningKeys = signingKeyring;

                    // Set internal properties
                    pgpWriter.SignBufferingMethod = TSBPGPSignBufferingMethod.sbmBufferedSigning;

                    // Check if hash algorithm specified
                    if (construct.HashAlgorithm != HashAlgo.Auto)
                    {
                        // With Auto, the writer's own hash choice is kept.
                        pgpWriter.HashAlgorithm = (int)construct.HashAlgorithm;
                    }

                    // Local time is stamped into the signature.
                    pgpWriter.Timestamp = DateTime.Now;
                    // The new-features flag comes straight from the construct.
                    pgpWriter.UseNewFeatures = construct.UseNewFeatures;
                    // The old-packets flag comes straight from the construct.
                    pgpWriter.UseOldPackets = construct.UseOldPackets;
                    // Text compatibility is applied as chosen by the caller.
                    pgpWriter.TextCompatibilityMode = construct.TextCompatibilityMode;

                    // Check if singing type is nondetached
                    if (construct.SignMode == SignType.NonDetached)
                    {
                        // Check if a single file or TAR
                        if (!construct.TARArchive)
                        {
                            // Set the filename
                            pgpWriter.Filename = Path.GetFileName(construct.Source);

                            // Create the signed output
                            pgpWriter.SignFile(construct.Source, construct.Destination, false);
                        }
                        else
                        {
                            // Instantiate TAR archive components
                            TElStringList sourceFiles = new TElStringList();
                            // Streams and names are paired by index in the writer call that
                            // follows.
                            ArrayList sourceStreams = new ArrayList();

                            // Load the destination stream
                            using (FileStream destination = new FileStream(construct.Destination, FileMode.Create))
                            {
                                try
                                {
                                    // Iterate the source files
                                    for (int i = 0; i < construct.SourceFiles.Count; i++)
                                    {
                                        // Get the file
                                        string file = construct.SourceFiles[i];

                                        // Load the source stream
                                        sourceStreams.Add(new FileStream(file, FileMode.Open));

                                        // Add the source file
                                        sourceFiles.Add(Path.GetFileName(file));
                                    }

                                    // Create the signed output
                                    pgpWriter.SignFiles(sourceFiles, sourceStreams, Path.GetFileName(construct.Destination), destination);
                                }
                                finally
                                {
                                    // Close the source streams, also when an open or the writer fails
                                    foreach (FileStream source in sourceStreams)
                                    {
                                        source.Dispose();
                                    }
                                }
                            }
                        }
                    }
                    else if (construct.SignMode == SignType.Detached)
                    {
                        // NOTE: only supports single file (it has no other signature options to choose from)
                        // Set the filename
                        pgpWriter.Filename = Path.GetFileName(construct.Source);

                        // Create the signed output
                        pgpWriter.SignFile(construct.Source, construct.Destination, true);
                    }
                    else
                    {
                        // Set input is text
                        pgpWriter.InputIsText = true;

                        // Set the filename
                        pgpWriter.Filename = Path.GetFileName(construct.Source);

                        // Create the signed output
                        pgpWriter.ClearTextSignFile(construct.Source, construct.Destination);
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // Both keyrings are released whether or not signing succeeds.
                signingKeyring.Dispose();
            }
        }

        /// <summary>
        /// Method to run the verification of the declared file and detached signature if applicapble.
        /// </summary>
        /// <param name="construct">Construct of type <see cref="VerifyConstruct"/>.</param>
        /// <returns>verify dataset for post proccessing.</returns>
        public VerifyDataset Verify(VerifyConstruct construct)
        {
            // The dataset is an instance field because the signature and stream events fill it in
            // while the reader runs. This client therefore must not run two operations at once.
            this.verifyDataset = new VerifyDataset();
            this.verifyDataset.Source = construct.Source;
            this.verifyDataset.SignatureFile = construct.SignatureFile;
            // The mode is stored as its enum name, for example "Detached".
            this.verifyDataset.SignType = construct.SignMode.ToString();

            // Instantiate the keyring
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // verifyKeyring is an instance field because the signature event reads it during
            // verification. It must be set before the reader runs.
            this.verifyKeyring = new TElPGPKeyring();

            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Check if signing against self.
                    if (construct.PublicKeyRing == construct.SecretKeyRing)
                    {
                        // A public and secret keyring pointing at the same file is rejected before
                        // anything is loaded.
                        throw new ActivityException(CryptographyErrors.WrongKey, R.ErrorWrongKey);
                    }
                    else
                    {
                        // Load the keyrings
                        inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                    }
                }

                // Iterate the Signers keys
                foreach (LegacyKey signer in construct.Signers)
                {
                    // Get the index of the key
                    int index = inputKeyring.FindPublicKeyByEmailAddress(signer.KeyId, 0);

                    // Check if the key was found
                    if (index >= 0)
                    {
                        // Add the key to the verifcation keyring
                        this.verifyKeyring.AddPublicKey(inputKeyring.get_PublicKeys(index));
                    }
                    else
                    {
                        // Error
                        throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                    }
                }

                // Instantiate the PGP Reader
                using (TElPGPReader pgpReader = new TElPGPReader())
                {
                    // Hook the events
                    pgpReader.OnSignatures += new TSBPGPSignaturesEvent(this.pgpReader_OnSignatures);

                    // Set reader internal properties
                    pgpReader.MemoryConsumptionStrategy = TSBPGPMemoryConsumptionStrategy.mcsMinimum;

                    // Check if unpacking TAR
                    if (construct.ExtractTar)
                    {
                        // Extracted entries are listed in Destination by the stream event, so it
                        // starts empty here and each entry is appended to it.
                        pgpReader.OnCreateOutputStream += new TSBPGPCreateOutputStreamEvent(this.pgpReader_OnCreateOutputStream);

                        // Deconstruct the filename
                        this.verifyDataset.Destination = string.Empty;
                    }

                    // Check if AutoVerify was chosen
                    if (construct.AutoVerify)
                    {
                        // Set the signing keyring
                        pgpReader.VerifyingKeys = this.verifyKeyring = inputKeyring;
                    }
                    else
                    {
                        // Set the signing keyring
                        pgpReader.VerifyingKeys = this.verifyKeyring;
                    }

                    // Check the operation mode for nondetached
                    if (construct.SignMode == SignType.NonDetached)
                    {
                        // Check if wanting output
                        if (!string.IsNullOrEmpty(construct.Destination))
                        {
                            // Check if not unpacking TAR
                            if (!construct.ExtractTar)
                            {
                                // Set the destination file
                                pgpReader.OutputFile = construct.Destination;

                                // Deconstruct the filename
                                this.verifyDataset.Destination = construct.Destination;
                            }
                            else
                            {
                                // Get the destination directory
                                this.destinationDirectory = Path.GetDirectoryName(construct.Destination);
                            }
                        }

                        // Configure the decrypting keyring
                        pgpReader.DecryptingKeys = this.verifyKeyring;

                        // Check if not unpacking TAR
                        if (!construct.ExtractTar)
                        {
                            // Decrypt and verify the file(s)
                            pgpReader.DecryptAndVerifyFile(construct.Source);
                        }
                        else
                        {
                            // Load the source file stream
                            using (FileStream fileSource = new FileStream(construct.Source, FileMode.Open))
                            {
                                // Decrypt and verify
                                pgpReader.DecryptAndVerify(fileSource, 0);
                            }
                        }
                    }
                    else if (construct.SignMode == SignType.Detached)
                    {
                        // Verify the file(s)
                        pgpReader.VerifyDetachedFile(construct.Source, construct.SignatureFile);
                    }
                    else
                    {
                        // Check if wanting output
                        if (!string.IsNullOrEmpty(construct.Destination))
                        {
                            // Set the destination file
                            pgpReader.OutputFile = construct.Destination;

                            // Deconstruct the filename
                            this.verifyDataset.Destination = construct.Destination;
                        }

                        // Configure the decrypting keyring
                        pgpReader.DecryptingKeys = this.verifyKeyring;

                        // Decrypt and verify the file(s)
                        pgpReader.DecryptAndVerifyFile(construct.Source);
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // The keyring held in verifyKeyring at this point is disposed. With AutoVerify,
                // that is the same object as inputKeyring.
                this.verifyKeyring.Dispose();
            }

            // Check if destination value was assigned
            if (!string.IsNullOrEmpty(this.verifyDataset.Destination))
            {
                // Trim extra whitespace
                this.verifyDataset.Destination = this.verifyDataset.Destination.TrimEnd();
            }

            // Return the verify dataset
            return this.verifyDataset;
        }

        /// <summary>
        /// Method to run the encryption of the declared file(s).
        /// </summary>
        /// <param name="construct">Construct of type <see cref="EncryptConstruct"/>.</param>
        public void Encrypt(EncryptConstruct construct)
        {
            // Instantiate the keyrings
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // Recipient public keys found by email are copied here.
            TElPGPKeyring recipientKeyring = new TElPGPKeyring();

            // Both keyrings are released in finally.
            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Load the keyrings
                    inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                }

                // Instantiate a writer
                using (TElPGPWriter pgpWriter = new TElPGPWriter())
                {
                    // Check if we're not self extracting
                    if (!construct.SelfExtract)
                    {
                        // Set the armor mode
                        pgpWriter.Armor = construct.Armor;

                        // Check if armor is checked
                        if (pgpWriter.Armor)
                        {
                            // Clear and set new armor headers
                            pgpWriter.ArmorHeaders.Clear();
                            // Headers are cleared first so that only this one is written.
                            pgpWriter.ArmorHeaders.Add("Version: AutoMate");
                            // The boundary name becomes the text on the armor's BEGIN and END
                            // lines.
                            pgpWriter.ArmorBoundary = "PGP MESSAGE";
                        }
                    }
                    else
                    {
                        // Set the SFX props
                        pgpWriter.StubSource = TSBPGPStubSource.prgStub;
                        // The stub is resolved next to the executing assembly.
                        pgpWriter.StubName = GetSFXStubName();
                        // SFX is enabled only here, and this branch never sets armor.
                        pgpWriter.SFXEnabled = true;
                        pgpWriter.SFXTitle = "AutoMate";
                        pgpWriter.SFXCopyright = COPYRIGHT;
                    }

                    // Check if compressing the destination
                    if (construct.CompressionMode != CompressionAlgo.None)
                    {
                        // Set the compression mode
                        pgpWriter.Compress = true;
                        // The compression value is cast straight to the library constant.
                        pgpWriter.CompressionAlgorithm = (int)construct.CompressionMode;
                    }

                    // Iterate the recipents keys
                    foreach (LegacyKey key in construct.Recipients)
                    {
                        // Get the index of the key
                        int index = inputKeyring.FindPublicKeyByEmailAddress(key.KeyId, 0);

                        // Check if the key was found
                        if (index >= 0)
                        {
                            // Add the key to the encryption keyring
                            recipientKeyring.AddPublicKey(inputKeyring.get_PublicKeys(index));
                        }
                        else
                        {
                            // Error
                            throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                        }
                    }

                    // Set the encryption keyring
                    pgpWriter.EncryptingKeys = recipientKeyring;

                    // Set the EncryptionType
                    if (!string.IsNullOrEmpty(construct.Passphrase) && recipientKeyring.PublicCount > 0)
                    {
                        // Both a non-empty passphrase and at least one recipient key allow either
                        // method to open the output.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etBoth;
                    }
                    else if (recipientKeyring.PublicCount > 0 && string.IsNullOrEmpty(construct.Passphrase))
                    {
                        // Recipients only, with no passphrase, means the output can be opened only
                        // with a recipient's secret key.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etPublicKey;
                    }
                    else
                    {
                        // This is reached when there are no recipient keys, whatever the
                        // passphrase. With an empty passphrase the output is protected by that
                        // empty value alone.
                        pgpWriter.EncryptionType = TSBPGPEncryptionType.etPassphrase;
                    }

                    // Clear passphrase records then add passphrase
                    pgpWriter.Passphrases.Clear();
                    // The passphrase list is cleared first so that only this call's passphrase is
                    // used. A null or empty passphrase is still added as an entry.
                    pgpWriter.Passphrases.Add(construct.Passphrase);

                    // Set internal properties
                    pgpWriter.Protection = TSBPGPProtectionType.ptNormal;
                    // Buffered signing lets the writer hash the whole input before emitting the
                    // signature.
                    pgpWriter.SignBufferingMethod = TSBPGPSignBufferingMethod.sbmBufferedSigning;
                    pgpWriter.SymmetricKeyAlgorithm = (int)construct.SymmetricKeyAlgorithm;

                    // Check the symKey enumerations to properly set SBPGP properties. (workaround for vendor API)
                    if (pgpWriter.SymmetricKeyAlgorithm >= (int)SymmetricKeyAlgo.AES128)
                    {
                        // The construct's enum and the library's algorithm constants diverge from
                        // index 5 upward. Values 0 to 4 pass through unchanged, while 5 becomes 7,
                        // 6 becomes 8, and so on. EncryptAndSign applies the same mapping.
                        pgpWriter.SymmetricKeyAlgorithm = pgpWriter.SymmetricKeyAlgorithm + 2;
                    }

                    // Local time is stamped into the output.
                    pgpWriter.Timestamp = DateTime.Now;
                    // The new-features flag comes straight from the construct.
                    pgpWriter.UseNewFeatures = construct.UseNewFeatures;
                    // The old-packets flag comes straight from the construct.
                    pgpWriter.UseOldPackets = construct.UseOldPackets;

                    // Check if a single file or TAR
                    if (!construct.TARArchive)
                    {
                        // Set the filename
                        pgpWriter.Filename = Path.GetFileName(construct.Source);

                        // Encrypt the file
                        pgpWriter.EncryptFile(construct.Source, construct.Destination);
                    }
                    else
                    {
                        // Instantiate TAR archive components
                        TElStringList sourceFiles = new TElStringList();
                        // The stream list and name list must stay the same length and order,
                        // because the writer matches them by index.
                        ArrayList sourceStreams = new ArrayList();

                        // Load the destination stream
                        using (FileStream destination = new FileStream(construct.Destination, FileMode.Create))
                        {
                            try
                            {
                                // Iterate the source files
                                for (int i = 0; i < construct.SourceFiles.Count; i++)
                                {
                                    // Get the file
                                    string file = construct.SourceFiles[i];

                                    // Load the source stream
                                    sourceStreams.Add(new FileStream(file, FileMode.Open));

                                    // Add the source file
                                    sourceFiles.Add(Path.GetFileName(file));
                                }

                                // Encrypt the files
                                pgpWriter.EncryptFiles(sourceFiles, sourceStreams, Path.GetFileName(construct.Destination), destination);
                            }
                            finally
                            {
                                // Close the source streams, also when an open or the writer fails
                                foreach (FileStream source in sourceStreams)
                                {
                                    source.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // The recipient keyring is released after the writer is disposed.
                recipientKeyring.Dispose();
            }
        }

        /// <summary>
        /// Method to run the decryption of the declared file.
        /// </summary>
        /// <param name="construct">Construct of type <see cref="DecryptConstruct"/>.</param>
        public void Decrypt(DecryptConstruct construct)
        {
            // Instantiate the keyrings
            TElPGPKeyring inputKeyring = new TElPGPKeyring();
            // Only recipients' secret keys found by email are placed here for decryption. Their
            // passwords override the main key and all subkeys.
            TElPGPKeyring decryptingKeyring = new TElPGPKeyring();

            // Without both keyring paths nothing is loaded, so any listed recipient throws
            // KeyNotFound.
            try
            {
                // Check if a PublicKeyRing and SecretKeyRing specified
                if (!string.IsNullOrEmpty(construct.PublicKeyRing) && !string.IsNullOrEmpty(construct.SecretKeyRing))
                {
                    // Load the keyrings
                    inputKeyring.Load(construct.PublicKeyRing, construct.SecretKeyRing, true);
                }

                // Iterate the recipents
                foreach (LegacyKey key in construct.Recipients)
                {
                    // Get the index of the key
                    int index = inputKeyring.FindSecretKeyByEmailAddress(key.KeyId, 0);

                    // Check if the key was found
                    if (index >= 0)
                    {
                        // Get the secret key
                        TElPGPSecretKey secKey = inputKeyring.get_SecretKeys(index);

                        // Check if a specific key password was specified
                        if (!string.IsNullOrEmpty(key.Password))
                        {
                            // Override the key passphrase
                            secKey.Passphrase = key.Password;

                            // Iterate the subkeys
                            for (int i = 0; i < secKey.SubkeyCount; i++)
                            {
                                // Override the subkey passphrase
                                secKey.get_Subkeys(i).Passphrase = key.Password;
                            }
                        }

                        // Add the secret key
                        decryptingKeyring.AddSecretKey(secKey);
                    }
                    else
                    {
                        // Error
                        throw new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound);
                    }
                }

                // Instantiate a PGP Reader
                using (TElPGPReader pgpReader = new TElPGPReader())
                {
                    // Check if the source extracts .tar
                    if (construct.ExtractTar)
                    {
                        // Hook the stream create event
                        pgpReader.OnCreateOutputStream += new TSBPGPCreateOutputStreamEvent(this.pgpReader_OnCreateOutputStream);

                        // Get the destination directory
                        this.destinationDirectory = Path.GetDirectoryName(construct.Destination);

                        // Set the passphrase
                        pgpReader.Passphrase = construct.Passphrase;

                        // Set the decrypting keyring
                        pgpReader.DecryptingKeys = decryptingKeyring;

                        // Load the source file stream
                        using (FileStream fileSource = new FileStream(construct.Source, FileMode.Open))
                        {
                            // Decrypt and verify
                            pgpReader.DecryptAndVerify(fileSource, 0);
                        }
                    }
                    else
                    {
                        // Set the destination file
                        pgpReader.OutputFile = construct.Destination;

                        // Set the passphrase
                        pgpReader.Passphrase = construct.Passphrase;

                        // Set the decrypting keyring
                        pgpReader.DecryptingKeys = decryptingKeyring;

                        // Decrypt and verify the file(s)
                        pgpReader.DecryptAndVerifyFile(construct.Source);     
                    }
                }
            }
            finally
            {
                // Clean up internal components
                inputKeyring.Dispose();
                // Both keyrings are released even if decryption throws.
                decryptingKeyring.Dispose();
            }
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Method to create the signatures based off the specified properties.
        /// </summary>
        /// <param name="Sender">Object triggering the method.</param>
        /// <param name="Signatures">Collection of <see cref="TElPGPSignature">TElPGPSignature</see> objects, associated with the document.</param>
        /// <param name="Validities">Collection of <see cref="TSBPGPSignatureValidity">TSBPGPSignatureValidity</see> objects, associated with the document.</param>
        private void pgpReader_OnSignatures(object Sender, TElPGPSignature[] Signatures, TSBPGPSignatureValidity[] Validities)
        {
            // The key is passed by ref into the lookup, which fills it in when the signer's key ID
            // is present in the verify keyring.
            TElPGPCustomPublicKey publicKey = null;
            TElPGPPublicKey primaryKey;

            // Iterate the signatures
            for (int i = 0; i < Signatures.Length; i++)
            {
                // Get the public key
                this.verifyKeyring.FindPublicKeyByID(Signatures[i].SignerKeyID(), ref publicKey, 0);

                // Check if the publickey exists
                if (publicKey != null)
                {
                    // Only a primary public key carries user IDs. Any other custom key type
                    // falls through to "Unknown Key".
                    primaryKey = publicKey as TElPGPPublicKey;

                    if (primaryKey != null)
                    {
                        // Check has userids
                        if (primaryKey.UserIDCount > 0)
                        {
                            // Set the name
                            this.verifyDataset.Signature = primaryKey.get_UserIDs(0).Name;
                        }
                        else
                        {
                            // Error
                            this.verifyDataset.Signature = "No name";
                        }
                    }
                    else
                    {
                        // Error
                        this.verifyDataset.Signature = "Unknown Key";
                    }
                }
                else
                {
                    // Error
                    this.verifyDataset.Signature = "Unknown Key";
                }

                // Assign the validation status
                switch (Validities[i])
                {
                    // Each signature overwrites Signature and Validity. When a file carries
                    // several signatures, the dataset reports only the last one processed.
                    case TSBPGPSignatureValidity.svCorrupted:
                        this.verifyDataset.Validity = "Corrupted";
                        break;
                    case TSBPGPSignatureValidity.svNoKey:
                        this.verifyDataset.Validity = "KeyNotFound";
                        break;
                    case TSBPGPSignatureValidity.svUnknown:
                        this.verifyDataset.Validity = "Unknown";
                        break;
                    case TSBPGPSignatureValidity.svUnknownAlgorithm:
                        this.verifyDataset.Validity = "UnknownAlgorithm";
                        break;
                    case TSBPGPSignatureValidity.svValid:
                        this.verifyDataset.Validity = "Valid";
                        break;
                    default:
                        // Any validity value not listed above, including future library values, is
                        // reported as "InValid".
                        this.verifyDataset.Validity = "InValid";
                        break;
                }
            }
        }

        /// <summary>
        /// Creates a new output stream.
        /// </summary>
        /// <param name="Sender">Object triggering the method.</param>
        /// <param name="Filename">Name of the file compressed in the archive.</param>
        /// <param name="TimeStamp">Timestamp for the file to be created.</param>
        /// <param name="Stream">Stream created for the file.</param>
        /// <param name="FreeOnExit">Flag to free the created stream when done.</param>
        private void pgpReader_OnCreateOutputStream(object Sender, string Filename, DateTime TimeStamp, ref Stream Stream, ref bool FreeOnExit)
        {
            // The archive entry name is joined to the directory recorded earlier by the caller, so
            // destinationDirectory must be set before the reader starts extracting. If it were
            // left empty, entries would resolve against the process working directory.
            string filename = this.destinationDirectory + Path.DirectorySeparatorChar + Filename;

            // Make sure the archive entry stays inside the destination directory
            string basePath = Path.GetFullPath(this.destinationDirectory + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(filename);
            // GetFullPath resolves ".." segments first. An entry such as "..\..\x.dll" therefore
            // expands to a path outside the base, and it is rejected before any file is created.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                // Throwing from inside the event aborts the whole extraction. Entries already
                // written before this one stay on disk.
                throw new IOException(string.Format("Archive entry '{0}' resolves outside the destination directory.", Filename));
            }

            // Check if logging the destination
            if (this.verifyDataset != null)
            {
                // Each extracted file is appended with a trailing newline. Destination ends up as
                // a newline-separated list, one line per archive entry.
                this.verifyDataset.Destination += filename + Environment.NewLine;
            }

            // Assign the stream
            Stream = new FileStream(filename, FileMode.Create);
            // The reader owns the stream and closes it after writing the entry. This handler must
            // not dispose it itself.
            FreeOnExit = true;
        }
        #endregion

        /// <summary>
        /// Gets the sfx stub executable.
        /// </summary>
        /// <returns>The directory the executable is located.</returns>
        public static string GetSFXStubName()
        {
            // The stub is resolved beside the executing assembly. For an assembly loaded from
            // "C:\app\x.dll" this gives "C:\app\sbconstb.exe".
            return String.Format("{0}{1}sbconstb.exe", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.DirectorySeparatorChar);
        }
    }
}
