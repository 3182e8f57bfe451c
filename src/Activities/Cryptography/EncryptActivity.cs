/*
 * Encrypts the files of a step in its encryption type, and holds the PGP SDK wrapper that
 * DecryptActivity also calls. Execute resolves the sources, gathers recipients, checks the key
 * rings and opens an RSA key once. It then walks either every source or, for TAR in an OpenPGP
 * type, a single pass whose output is the whole destination. Each pass records a FileConstruct
 * row, and its run.File callback checks overwrite against a compared file before calling Encrypt.
 * Encrypt switches to the OpenPGP client, the PGP SDK, the symmetric passphrase code or
 * AssemetricRSA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Client;
using AutoMate.Plugins.Cryptography.Constructs;
using AutoMate.Plugins.Cryptography.Core;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Helpers;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    [Activity(Id = "encrypt",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(EncryptBinder))]
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyEncrypt",
        TitleResource = "ActivityTitleCryptographyEncrypt",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyEncrypt",
        HelpId = 1001605)]
    [LegacyActivity(ActionTag="AMENCRYPT")]
    public class EncryptActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the step for a given activity.
        /// </summary>
        /// <param name="args">Describe step arguments.</param>
        public override void DescribeStep(DescribeStepArgs args)
        {
            EncryptBinder binder = args.Binder as EncryptBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncrypt, binder.Source,
                                        binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptType, binder.EncryptionType);
            if (!String.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptDataset,
                                          binder.ResultDataset);
        }

        /// <summary>
        /// Encrypts each source into its destination in the step's encryption type, or, with TAR
        /// in the OpenPGP types, all of them into the one destination.
        /// </summary>
        /// <param name="args">Execute arguments.</param>
        public override void Execute(ExecuteArgs args)
        {
            EncryptBinder binder = args.Binder as EncryptBinder;
            string source = binder.RSource, destination = binder.RDestination;
            List<string> sources = StepFiles.Sources(source, StepFiles.Filter(binder));
            bool openPgp = binder.EncryptionType == LegacyEncryptType.OpenPgpPassphrase
                           || binder.EncryptionType == LegacyEncryptType.OpenPgpKey;
            // TAR counts only for the two OpenPGP types; for any other type the binder's TAR
            // setting is ignored and each source is encrypted on its own.
            bool tar = openPgp && binder.TAR;

            // Only the OpenPGP key type encrypts to recipients.
            List<LegacyKey> recipients = binder.EncryptionType == LegacyEncryptType.OpenPgpKey
                ? binder.RecipientsCollection.Cast<LegacyKey>().ToList() : new List<LegacyKey>();
            if (binder.EncryptionType == LegacyEncryptType.OpenPgpKey || binder.EncryptionType == LegacyEncryptType.PgpKey)
                StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);

            // The key type's key is opened once for all sources; the key file is read per source.
            RSA key = null;
            if (binder.EncryptionType == LegacyEncryptType.Key)
            {
                // With a key container the RSA key is opened once. Otherwise the public key file
                // must exist, and a missing file throws PublicKeyFileNotExist with its path before
                // any row is recorded.
                if (binder.CryptMode == CryptMode.KeyContainer)
                    key = KeyContainers.Open(binder.KeyContainerName, binder.KeyContainerLevel, false);
                else if (!File.Exists(binder.PublicKeyFile))
                    throw new ActivityException(CryptographyErrors.PublicKeyFileNotExist, R.ErrorPublicKeyFileNotExist_f,
                                                binder.PublicKeyFile);
            }

            // An archive is compared with its newest source.
            StepRun run = new StepRun();
            // With TAR the loop runs once over the raw source text, so the row's Source is the
            // text as entered, and Encrypt gets all the resolved files through SourceFiles.
            foreach (string file in tar ? new List<string> { source } : sources)
            {
                // A TAR archive goes straight to the destination. Otherwise StepFiles.Destination
                // derives each output, with AppendExtension passed and the other slot null.
                string output = tar ? destination
                    : StepFiles.Destination(file, destination, sources.Count, binder.AppendExtension, null);
                // The overwrite check uses the newest source by UTC last write time. For sources
                // written at 09:00, 10:00 and 11:00, the 11:00 file is the one compared with the
                // archive.
                string compared = tar ? sources.OrderBy(File.GetLastWriteTimeUtc).Last() : file;
                FileConstruct row = new FileConstruct
                {
                    Source = file,
                    Destination = output,
                    Recipient = StepRun.KeyIds(recipients)
                };
                run.File(row, () =>
                {
                    StepFiles.CheckOverwrite(binder, compared, output);
                    Encrypt(binder, file, output, sources, recipients, key);
                });
            }
            // Unlike decryption there is no special mapping: StepRun.As supplies EncryptFailed as
            // the code for the exceptions passed to it.
            run.Finish(args.Context, binder.ResultDataset, StepRun.As(CryptographyErrors.EncryptFailed));
        }

        /// <summary>
        /// Encrypts one source, or the sources into one archive, in the step's encryption type.
        /// </summary>
        private static void Encrypt(EncryptBinder binder, string source, string destination,
                                    List<string> sources, List<LegacyKey> recipients, RSA key)
        {
            switch (binder.EncryptionType)
            {
                case LegacyEncryptType.OpenPgpPassphrase:
                case LegacyEncryptType.OpenPgpKey:
                    // Encrypt reaches this branch only for the OpenPGP types, where tar equals
                    // binder.TAR, so TARArchive agrees with the loop in Execute; SourceFiles is
                    // always the full resolved list.
                    new OpenPgpClient().Encrypt(new EncryptConstruct
                    {
                        Source = source,
                        Destination = destination,
                        Armor = binder.Armor,
                        Compress = binder.Compress,
                        CompressionMode = binder.CompressionAlgorithm,
                        SelfExtract = binder.SelfExtractable,
                        Passphrase = binder.EncryptionType == LegacyEncryptType.OpenPgpPassphrase ? binder.Passphrase : null,
                        SymmetricKeyAlgorithm = binder.OpenPgpSymmetricAlgorithm,
                        PublicKeyRing = binder.PublicKeyRing,
                        SecretKeyRing = binder.SecretKeyRing,
                        Recipients = recipients,
                        TARArchive = binder.TAR,
                        SourceFiles = sources,
                        UseNewFeatures = binder.UseNewFeatures,
                        UseOldPackets = binder.UseOldPackets
                    });
                    break;
                case LegacyEncryptType.PgpPassphrase:
                    // The SDK takes integers: the algorithm enum is cast to its value, and armor
                    // and compression become 1 or 0.
                    Pgp(() => PgpClient.encryptC(source, destination, binder.Passphrase, (int)binder.PgpSymmetricAlgorithm,
                                                 binder.PgpArmor ? 1 : 0, binder.Compress ? 1 : 0),
                        CryptographyErrors.EncryptFailed);
                    break;
                case LegacyEncryptType.PgpKey:
                    // Encrypting to a key passes no passphrase, only the e-mail address and the
                    // two rings.
                    Pgp(() => PgpClient.encryptP(source, destination, binder.Email, binder.PublicKeyRing, binder.SecretKeyRing,
                                                 binder.PgpArmor ? 1 : 0, binder.Compress ? 1 : 0),
                        CryptographyErrors.EncryptFailed);
                    break;
                case LegacyEncryptType.Passphrase:
                    // Unlike DecryptActivity there is no catch here, so any exception from the
                    // symmetric code reaches run.File unchanged.
                    SymmetricPassphrase.EncryptFile(source, destination, binder.Passphrase, binder.SymmetricAlgorithm.ToString());
                    break;
                default:
                    // Default covers the Key type: it uses the container key if Execute opened
                    // one, and otherwise the public key file path.
                    if (key != null)
                        AssemetricRSA.EncryptFile(source, destination, key);
                    else
                        AssemetricRSA.EncryptFile(source, destination, binder.PublicKeyFile);
                    break;
            }
        }

        /// <summary>
        /// Makes one call into the PGP SDK between its start and its end. A non-zero result raises
        /// the failed code with the SDK's message; a missing SDK raises PGPNotInstalled. Decrypt
        /// calls it too.
        /// </summary>
        internal static void Pgp(Func<int> call, CryptographyErrors failed)
        {
            // initPGPSDK sits inside the outer try, so a native library that cannot be loaded on
            // this first call turns into PGPNotInstalled.
            try
            {
                PgpClient.initPGPSDK();
                try
                {
                    // getError is read while the throw is built, before the finally shuts the SDK
                    // down. The ActivityException passes through because only DllNotFoundException
                    // is caught.
                    if (call() != 0)
                        throw new ActivityException(failed, PgpClient.getError());
                }
                finally
                {
                    // Shutdown runs whether the call succeeds, returns non-zero or throws, but
                    // only after init has returned.
                    PgpClient.shutPGPSDK();
                }
            }
            catch (DllNotFoundException)
            {
                throw new ActivityException(CryptographyErrors.PGPNotInstalled, R.ErrorPGPNotInstalled);
            }
        }
    }
}
