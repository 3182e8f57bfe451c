using System.IO;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Helpers;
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

        /// <summary>
        /// Writes the container's key pair to the private key file and its public key to the public
        /// key file, in the XML form of RSA.ToXmlString; a container holding no key gets a new one.
        /// </summary>
        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as GenerateKeyFilesBinder;
            // The files are checked before the container is opened, so a refused file leaves the
            // container as it was.
            var privateKeyFile = binder.RPrivateKeyFile;
            var publicKeyFile = binder.RPublicKeyFile;

            using (var rsa = KeyContainers.Open(binder.RKeyContainerName, binder.KeyContainerLevel, true))
            {
                File.WriteAllText(privateKeyFile, rsa.ToXmlString(true));
                File.WriteAllText(publicKeyFile, rsa.ToXmlString(false));
            }
        }

    }
}
