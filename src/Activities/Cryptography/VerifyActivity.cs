/*
 * Verifies OpenPGP signatures on each matched source through OpenPgpClient, writing the verified
 * data out only when a destination is set. Key rings, the signature file and the signer list are
 * settled once before the loop, and each source becomes a VerifyConstruct. StepRun.Verify records
 * each source and destination with the result the client returns. Finish receives the context, the
 * result dataset name and the CryptographyFailed mapping.
 */
using System.Collections.Generic;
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
        LabelResource = "ActivityLabelCryptographyVerify",
        TitleResource = "ActivityTitleCryptographyVerify",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyVerify",
        HelpId = 1001609)]
    [Activity(
        Id = "verify",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(VerifyBinder))]
    [LegacyActivity(ActionTag = "AMVERIFY")]
    public class VerifyActivity : ActivityInfo
    {
        public override void DescribeStep(DescribeStepArgs args)
        {
            var binder = args.Binder as VerifyBinder;

            args.Builder.AppendFormat(R.ActivitySDCryptographyVerify, binder.Source, binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing, binder.SecretKeyRing);
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyVerifyDataset, binder.ResultDataset);
        }

        /// <summary>
        /// Verifies each source, against the signature file when it is detached, writing its data
        /// out only when a destination is given; each gives a verify row.
        /// </summary>
        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as VerifyBinder;
            string source = binder.RSource;
            StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);
            // Only a detached signature reads RSignatureFile, and that one file is passed with
            // every source; for the other kinds the field stays null.
            string signatureFile = binder.SignType == SignType.Detached ? binder.RSignatureFile : null;
            var sources = StepFiles.Sources(source, StepFiles.Filter(binder));
            // With AutoVerify the listed signers are not part of the step.
            var signers = binder.AutoVerify ? new List<LegacyKey>() : binder.SignersCollection.Cast<LegacyKey>().ToList();

            var run = new StepRun();
            // Each matched file is verified separately; sources.Count goes to
            // StepFiles.Destination, which here gets RemoveExtension and a null in the append
            // slot, the reverse of signing.
            foreach (var file in sources)
            {
                // Each construct gets the same signers and key rings; a blank destination leaves
                // Destination null, and ExtractTar is asked for only when a destination is set.
                var construct = new VerifyConstruct
                {
                    Source = file,
                    Destination = string.IsNullOrWhiteSpace(binder.Destination) ? null
                        : StepFiles.Destination(file, binder.Destination, sources.Count, null, binder.RemoveExtension),
                    SignatureFile = signatureFile,
                    PublicKeyRing = binder.PublicKeyRing,
                    SecretKeyRing = binder.SecretKeyRing,
                    Signers = signers,
                    UseNewFeatures = binder.UseNewFeatures,
                    UseOldPackets = binder.UseOldPackets,
                    AutoVerify = binder.AutoVerify,
                    SignMode = binder.SignType,
                    ExtractTar = binder.ExtractTARArchive && !string.IsNullOrWhiteSpace(binder.Destination)
                };
                // Unlike File in signing, Verify takes the source, the destination and the
                // client's returned result rather than a prebuilt row.
                run.Verify(construct.Source, construct.Destination, () =>
                {
                    // With no destination nothing is written, so the overwrite check is skipped.
                    if (construct.Destination != null)
                        StepFiles.CheckOverwrite(binder, construct.Source, construct.Destination);
                    return new OpenPgpClient().Verify(construct);
                });
            }
            run.Finish(args.Context, binder.ResultDataset, StepRun.As(CryptographyErrors.CryptographyFailed));
        }

    }
}
