/*
 * Decrypts the files of a step in its encryption type, and writes a text description of the step.
 * Execute resolves the source files through StepFiles, gathers the recipient keys, checks the key
 * rings and opens an RSA key before the loop. For each source it then builds a FileConstruct row
 * and hands run.File a callback that checks overwrite and calls Decrypt. Decrypt switches on the
 * type to the OpenPGP client, the PGP SDK through EncryptActivity.Pgp, the symmetric passphrase
 * code or AssemetricRSA. run.Finish receives the result dataset name and Translate, which maps
 * exceptions to error codes.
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
using SBPGP;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyDecrypt",
        TitleResource = "ActivityTitleCryptographyDecrypt",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyDecrypt",
        HelpId = 1001602)]
    [LegacyActivity(ActionTag="AMDECRYPT")]
    [Activity(Id = "decrypt",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(DecryptBinder))]
    public class DecryptActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the step for a given activity.
        /// </summary>
        /// <param name="args">Describe step arguments.</param>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // The binder is cast with as; the Activity attribute's BinderType makes DecryptBinder
            // the type expected here.
            DecryptBinder binder = args.Binder as DecryptBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyDecrypt, binder.Source,
                                      binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptType, binder.EncryptionType);
            // The dataset sentence is added only when a result dataset name is set.
            if (!String.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptDataset,
                                          binder.ResultDataset);
        }

        /// <summary>
        /// Decrypts each source into its destination in the step's encryption type.
        /// </summary>
        /// <param name="args">Execute arguments.</param>
        public override void Execute(ExecuteArgs args)
        {
            DecryptBinder binder = args.Binder as DecryptBinder;
            string source = binder.RSource, destination = binder.RDestination;
            // Sources expands the source against the binder's filter settings into a list of
            // files, and its Count is passed to StepFiles.Destination for every file.
            List<string> sources = StepFiles.Sources(source, StepFiles.Filter(binder));

            // Only the OpenPGP key type decrypts with the recipients' secret keys.
            List<LegacyKey> recipients = binder.EncryptionType == LegacyEncryptType.OpenPgpKey
                ? binder.RecipientsCollection.Cast<LegacyKey>().ToList() : new List<LegacyKey>();
            // Both key types check the rings up front with RPublicKeyRing and RSecretKeyRing,
            // while Decrypt passes PublicKeyRing and SecretKeyRing to the clients.
            if (binder.EncryptionType == LegacyEncryptType.OpenPgpKey || binder.EncryptionType == LegacyEncryptType.PgpKey)
                StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);

            // The key type's key is opened once for all sources; the key file is read per source.
            RSA key = null;
            if (binder.EncryptionType == LegacyEncryptType.Key)
            {
                // With a key container the RSA key is opened here. Otherwise the key file must
                // exist, and a missing file throws PrivateKeyFileNotExist with its path before any
                // row is recorded, which stops the whole step.
                if (binder.CryptMode == CryptMode.KeyContainer)
                    key = KeyContainers.Open(binder.KeyContainerName, binder.KeyContainerLevel, false);
                else if (!File.Exists(binder.PrivateKeyFile))
                    throw new ActivityException(CryptographyErrors.PrivateKeyFileNotExist, R.ErrorPrivateKeyFileNotExist_f,
                                                binder.PrivateKeyFile);
            }

            StepRun run = new StepRun();
            foreach (string file in sources)
            {
                // Decrypt passes RemoveExtension in the slot where EncryptActivity passes
                // AppendExtension, and null in the other slot.
                string output = StepFiles.Destination(file, destination, sources.Count, null, binder.RemoveExtension);
                // Recipient lists the key ids of the OpenPGP recipients; for every other type the
                // list is empty.
                FileConstruct row = new FileConstruct
                {
                    Source = file,
                    Destination = output,
                    Recipient = StepRun.KeyIds(recipients)
                };
                // The overwrite check runs inside the callback ahead of Decrypt, so its exception
                // reaches run.File for this one file, the same way a decryption failure does.
                run.File(row, () =>
                {
                    StepFiles.CheckOverwrite(binder, file, output);
                    Decrypt(binder, file, output, recipients, key);
                });
            }
            // Finish gets Translate, so library exceptions become the codes Translate picks.
            run.Finish(args.Context, binder.ResultDataset, Translate);
        }

        /// <summary>
        /// Decrypts one source in the step's encryption type.
        /// </summary>
        private static void Decrypt(DecryptBinder binder, string source, string destination,
                                    List<LegacyKey> recipients, RSA key)
        {
            switch (binder.EncryptionType)
            {
                case LegacyEncryptType.OpenPgpPassphrase:
                case LegacyEncryptType.OpenPgpKey:
                    // Both OpenPGP types share one call: the passphrase is set only for the
                    // passphrase type, and the recipients list is empty unless the type is
                    // OpenPgpKey.
                    new OpenPgpClient().Decrypt(new DecryptConstruct
                    {
                        Source = source,
                        Destination = destination,
                        Passphrase = binder.EncryptionType == LegacyEncryptType.OpenPgpPassphrase ? binder.Passphrase : null,
                        PublicKeyRing = binder.PublicKeyRing,
                        SecretKeyRing = binder.SecretKeyRing,
                        Recipients = recipients,
                        ExtractTar = binder.ExtractTARArchive,
                        UseNewFeatures = binder.UseNewFeatures,
                        UseOldPackets = binder.UseOldPackets
                    });
                    break;
                case LegacyEncryptType.PgpPassphrase:
                    // decryptC returns the SDK's status code, and Pgp turns a non-zero code into
                    // DecryptFailed with the SDK's message.
                    EncryptActivity.Pgp(() => PgpClient.decryptC(source, destination, binder.Passphrase),
                                        CryptographyErrors.DecryptFailed);
                    break;
                case LegacyEncryptType.PgpKey:
                    EncryptActivity.Pgp(() => PgpClient.decryptP(source, destination, binder.Email, binder.Passphrase,
                                                                 binder.PublicKeyRing, binder.SecretKeyRing),
                                        CryptographyErrors.DecryptFailed);
                    break;
                case LegacyEncryptType.Passphrase:
                    try
                    {
                        SymmetricPassphrase.DecryptFile(source, destination, binder.Passphrase,
                                                        binder.SymmetricAlgorithm.ToString());
                    }
                    catch (CryptographicException)
                    {
                        // A CryptographicException from the symmetric decrypt is given the
                        // passphrase code here, so it never falls through to Translate.
                        throw new ActivityException(CryptographyErrors.DecryptFailedPass, R.ErrorDecryptFailedPass);
                    }
                    break;
                default:
                    // The default branch serves the Key type: it uses the container key opened in
                    // Execute if there is one, and otherwise the private key file path.
                    if (key != null)
                        AssemetricRSA.DecryptFile(source, destination, key);
                    else
                        AssemetricRSA.DecryptFile(source, destination, binder.PrivateKeyFile);
                    break;
            }
        }

        /// <summary>
        /// The library's wrong passphrase and data that is not OpenPGP have codes of their own;
        /// any other failure is DecryptFailed.
        /// </summary>
        private static AutoMateException Translate(Exception e)
        {
            // The specific library errors are tested before the general fallback. StepRun.As
            // returns a mapping for DecryptFailed, which is then applied to e.
            if (e is EElPGPBadPassphraseError)
                return new ActivityException(CryptographyErrors.DecryptFailedPass, R.ErrorDecryptFailedPass);
            if (e is EElPGPInvalidDataError)
                return new ActivityException(CryptographyErrors.InvalidData, R.ErrorInvalidData);
            return StepRun.As(CryptographyErrors.DecryptFailed)(e);
        }
    }
}
