/*
 * Describes and runs a step that decrypts files and checks their signatures. DescribeStep builds
 * the step summary from the binder's Source, Destination and key ring fields as entered. Execute
 * works from the RSource and RDestination values. It checks the key rings, lists the source files
 * through the binder's filter, and builds one DecryptAndVerifyConstruct per file. Each construct
 * goes to StepRun.Verify inside a callback, and Finish then passes the collected outcome to the
 * context and result dataset.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMate.Common.Attributes;
using AutoMate.Common.ExtensionMethods;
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
        LabelResource = "ActivityLabelCryptographyDecryptAndVerify",
        TitleResource = "ActivityTitleCryptographyDecryptAndVerify",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyDecryptAndVerify",
        HelpId = 1001603
    )]
    [Activity(Id = "decrypt_verify", BelongsTo = typeof(CryptographyAction), BinderType = typeof(DecryptAndVerifyBinder))]
    public class DecryptAndVerifyActivity : ActivityInfo
    {
        public override void DescribeStep(DescribeStepArgs args)
        {
            var binder = args.Binder as DecryptAndVerifyBinder;
            // The summary uses Source and Destination rather than the RSource and RDestination
            // values that Execute reads.
            args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptAndVerify, binder.Source,
                                      binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing,
                                      binder.SecretKeyRing);
            // The dataset sentence is added only when a result dataset name is set; a null or
            // empty name adds nothing.
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptAndVerifyDataset, binder.ResultDataset);
        }

        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as DecryptAndVerifyBinder;
            string source = binder.RSource, destination = binder.RDestination;
            // The key rings are checked once, before any source is listed or any file is handled.
            StepFiles.CheckKeyRings(binder.RPublicKeyRing, binder.RSecretKeyRing);
            // The count of this list later feeds every destination path, so it must hold all
            // matched files.
            var sources = StepFiles.Sources(source, StepFiles.Filter(binder));
            // One list is built and shared by every construct rather than copied per file.
            var recipients = binder.RecipientsCollection.Cast<LegacyKey>().ToList();
            // With AutoVerify the listed signers are not part of the step.
            var signers = binder.AutoVerify ? new List<LegacyKey>() : binder.SignersCollection.Cast<LegacyKey>().ToList();

            // Each source is decrypted and checked on its own and gives the verify row the client
            // fills in.
            var run = new StepRun();
            foreach (var file in sources)
            {
                var construct = new DecryptAndVerifyConstruct
                {
                    Source = file,
                    Destination = StepFiles.Destination(file, destination, sources.Count, null, binder.RemoveExtension),
                    Passphrase = binder.Passphrase,
                    PublicKeyRing = binder.PublicKeyRing,
                    SecretKeyRing = binder.SecretKeyRing,
                    Recipients = recipients,
                    Signers = signers,
                    AutoVerify = binder.AutoVerify,
                    ExtractTar = binder.ExtractTARArchive,
                    UseNewFeatures = binder.UseNewFeatures,
                    UseOldPackets = binder.UseOldPackets
                };
                // The overwrite check sits inside the callback, so it runs per file for the same
                // source and destination pair given to Verify, and each file gets a new client.
                run.Verify(construct.Source, construct.Destination, () =>
                {
                    StepFiles.CheckOverwrite(binder, construct.Source, construct.Destination);
                    return new OpenPgpClient().DecryptAndVerify(construct);
                });
            }
            // Every file's outcome is handed over in one call, together with the error mapped to
            // DecryptAndVerifyFailed.
            run.Finish(args.Context, binder.ResultDataset, StepRun.As(CryptographyErrors.DecryptAndVerifyFailed));
        }
    }
}
