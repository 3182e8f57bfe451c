/*
 * Signs files with OpenPGP through OpenPgpClient, building one SignConstruct per matched source,
 * or a single construct covering every source when a non-detached signature is archived with TAR.
 * The key rings and source list are settled before the loop, and the signer list is built once and
 * shared. Each output is handed to StepRun with a row holding its source, destination and signer
 * key ids. Finish receives the context, the result dataset name and the CryptographyFailed mapping
 * from StepRun.As.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
         LabelResource = "ActivityLabelCryptographySign",
         TitleResource = "ActivityTitleCryptographySign",
         CategoryResource = "CategoryGeneral",
         KeywordsResource = "ActivityKeywordsCryptographySign",
         HelpId = 1001608)]
    [Activity(
         Id = "sign",
         BelongsTo = typeof(CryptographyAction),
         BinderType = typeof(SignBinder))]
    [LegacyActivity(ActionTag = "AMSIGN")]
    public class SignActivity : ActivityInfo
    {
        public override void DescribeStep(DescribeStepArgs args)
        {
            var binder = args.Binder as SignBinder;

            // The step text uses Source and Destination from the binder, while Execute reads
            // RSource and RDestination.
            args.Builder.AppendFormat(R.ActivitySDCryptographySign, binder.Source, binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing, binder.SecretKeyRing);
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographySignDataset, binder.ResultDataset);
        }

        /// <summary>
        /// Signs each source into its destination, or all of them into the one destination with
        /// TAR, giving a row per signed output.
        /// </summary>
        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as SignBinder;
            string source = binder.RSource, destination = binder.RDestination;
            // Key rings are checked once, ahead of the source list and the loop.
            StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);
            var sources = StepFiles.Sources(source, StepFiles.Filter(binder));
            // Cast throws if the collection holds anything but LegacyKey; the one list is shared
            // by every construct and by each row's signer column.
            var signers = binder.SignersCollection.Cast<LegacyKey>().ToList();
            // The client archives only a non-detached signature; the other kinds sign each source.
            bool tar = binder.TAR && binder.SignType == SignType.NonDetached;

            // An archive is compared with its newest source.
            var run = new StepRun();
            // With TAR the loop runs once, with the source as given; otherwise it runs once per
            // matched file, so three matched files give three constructs, or one construct listing
            // all three in SourceFiles.
            foreach (var file in tar ? new List<string> { source } : sources)
            {
                var construct = new SignConstruct
                {
                    Source = file,
                    Destination = tar ? destination
                        : StepFiles.Destination(file, destination, sources.Count, binder.AppendExtension, null),
                    Armor = binder.Armor,
                    Compress = binder.CompressionAlgorithm != CompressionAlgo.None,
                    CompressionMode = binder.CompressionAlgorithm,
                    HashAlgorithm = binder.HashAlgorithm,
                    PublicKeyRing = binder.PublicKeyRing,
                    SecretKeyRing = binder.SecretKeyRing,
                    Signers = signers,
                    TARArchive = tar,
                    SourceFiles = sources,
                    SelfExtract = binder.SelfExtractable,
                    TextCompatibilityMode = binder.TextCompatibilityMode,
                    SignMode = binder.SignType,
                    UseNewFeatures = binder.UseNewFeatures,
                    UseOldPackets = binder.UseOldPackets
                };
                // OrderBy sorts oldest first, so Last picks the newest: of a file written at 10:00
                // and one written at 11:00, the 11:00 file is the one compared with the archive.
                string compared = tar ? sources.OrderBy(File.GetLastWriteTimeUtc).Last() : file;
                var row = new FileConstruct
                {
                    Source = construct.Source,
                    Destination = construct.Destination,
                    Signer = StepRun.KeyIds(signers)
                };
                // The overwrite check runs inside the action passed to StepRun, the same place a
                // signing failure is raised.
                run.File(row, () =>
                {
                    StepFiles.CheckOverwrite(binder, compared, construct.Destination);
                    new OpenPgpClient().Sign(construct);
                });
            }
            run.Finish(args.Context, binder.ResultDataset, StepRun.As(CryptographyErrors.CryptographyFailed));
        }

    }
}
