using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Resources.Plugins.Cryptography;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    /// <summary>
    /// Generate key files step, listed in the key container category; the legacy tag is
    /// AMGENERATEKEYFILES.
    /// </summary>
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyGenerateKeyFiles",
        TitleResource = "ActivityTitleCryptographyGenerateKeyFiles",
        CategoryResource = "CategoryKeyContainer",
        KeywordsResource = "ActivityKeywordsCryptographyGenerateKeyFiles",
        HelpId = 1001607)]
    [Activity(
        Id = "generate_key_files",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(GenerateKeyFilesBinder))]
    [LegacyActivity(ActionTag = "AMGENERATEKEYFILES")]
    public class GenerateKeyFilesActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the source container and the two output key files.
        /// </summary>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // Gives null for a binder of any other type.
            var binder = args.Binder as GenerateKeyFilesBinder;

            // Argument order must match the resource string: container name, level, private key
            // file, then public key file.
            args.Builder.AppendFormat(R.ActivitySDCryptographyGenerateKeyFiles,
                binder.KeyContainerName, binder.KeyContainerLevel, binder.PrivateKeyFile, binder.PublicKeyFile);
        }

    }
}
