/*
 * Describes and runs a step that encrypts and signs files, with the same shape as the decrypt
 * step. Execute checks the key rings, lists the sources and builds an EncryptAndSignConstruct for
 * each pass. It also records a FileConstruct row with the recipient and signer key ids and hands
 * both the row and a callback to StepRun.File. With TAR the loop runs once over the source string
 * as entered. That pass carries every listed file in SourceFiles and writes to the destination
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMate.Common.Attributes;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Client;
using AutoMate.Plugins.Cryptography.Constructs;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Helpers;
using AutoMate.Resources.Plugins.Cryptography;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyEncryptAndSign",
        TitleResource = "ActivityTitleCryptographyEncryptAndSign",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyEncryptAndSign",
        HelpId = 1001606
    )]
    [Activity(Id = "encrypt_sign", BelongsTo = typeof(CryptographyAction), BinderType = typeof(EncryptAndSignBinder))]
    public class EncryptAndSignActivity : ActivityInfo
    {
        public override void DescribeStep(DescribeStepArgs args)
        {
            var binder = args.Binder as EncryptAndSignBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptAndSign, binder.Source, binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing, binder.SecretKeyRing);
            // Like the decrypt step, the dataset sentence is added only when a result dataset name
            // is set.
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptAndSignDataset, binder.ResultDataset);
        }

        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as EncryptAndSignBinder;
            string source = binder.RSource, destination = binder.RDestination;
            StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);
            var sources = StepFiles.Sources(source, StepFiles.Filter(binder));
            var recipients = binder.RecipientsCollection.Cast<LegacyKey>().ToList();
            // Signers are always taken from the binder here, whereas the decrypt step empties them
            // under AutoVerify.
            var signers = binder.SignersCollection.Cast<LegacyKey>().ToList();

            // Each source is encrypted on its own, except with TAR, where all of them go into the
            // one destination and give one row; an archive is compared with its newest source.
            var run = new StepRun();
            // Example: with TAR and three matched files, the loop runs once with file set to the
            // source string and gives one row; without TAR it runs three times and gives three
            // rows.
            foreach (var file in binder.TAR ? new List<string> { source } : sources)
            {
                var construct = new EncryptAndSignConstruct
                {
                    Source = file,
                    Destination = binder.TAR ? destination
                        : StepFiles.Destination(file, destination, sources.Count, binder.AppendExtension, null),
                    Armor = binder.Armor,
                    CompressionMode = binder.CompressionAlgorithm,
                    // Without a passphrase the client encrypts to the recipients' keys.
                    Passphrase = binder.UsePassphrase ? binder.Passphrase : null,
                    SymmetricKeyAlgorithm = binder.SymmetricAlgorithm,
                    HashAlgorithm = binder.HashAlgorithm,
                    ProtectionLevel = binder.ProtectionLevel,
                    PublicKeyRing = binder.PublicKeyRing,
                    SecretKeyRing = binder.SecretKeyRing,
                    TARArchive = binder.TAR,
                    SourceFiles = sources,
                    Recipients = recipients,
                    Signers = signers,
                    SelfExtract = binder.SelfExtractable,
                    TextCompatibilityMode = binder.TextCompatibilityMode,
                    UseNewFeatures = binder.UseNewFeatures,
                    UseOldPackets = binder.UseOldPackets,
                    InputText = binder.InputText
                };
                // With TAR the sources are sorted by UTC last write time and the newest is taken.
                // For files written at 09:00, 10:00 and 11:00, the 11:00 file is compared. With no
                // sources, Last throws InvalidOperationException.
                string compared = binder.TAR ? sources.OrderBy(File.GetLastWriteTimeUtc).Last() : file;
                // The row, not the construct, is what the run records. It lists key ids from
                // StepRun.KeyIds for recipients and signers.
                var row = new FileConstruct
                {
                    Source = construct.Source,
                    Destination = construct.Destination,
                    Recipient = StepRun.KeyIds(recipients),
                    Signer = StepRun.KeyIds(signers)
                };
                // Unlike Verify in the decrypt step, the callback returns nothing, and the result
                // is carried by the row built above.
                run.File(row, () =>
                {
                    // The destination is weighed against compared rather than construct.Source, so
                    // in TAR mode the archive is checked against its newest source.
                    StepFiles.CheckOverwrite(binder, compared, construct.Destination);
                    new OpenPgpClient().EncryptAndSign(construct);
                });
            }
            // Failures here map to the general CryptographyFailed error rather than an
            // encrypt-specific one.
            run.Finish(args.Context, binder.ResultDataset, StepRun.As(CryptographyErrors.CryptographyFailed));
        }
    }
}
