/*
 * Removes an RSA key container at the user or machine level by opening it and clearing the
 * provider once its key is set not to persist, and describes the step by the container's name and
 * level.
 */
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Helpers;
using AutoMate.Resources.Plugins.Cryptography;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyDelete",
        TitleResource = "ActivityTitleCryptographyDelete",
        CategoryResource = "CategoryKeyContainer",
        KeywordsResource = "ActivityKeywordsCryptographyDelete",
        HelpId = 1001604)]
    [Activity(
        Id = "delete",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(DeleteBinder))]
    [LegacyActivity(ActionTag="AMDELETEKEYCONTAINER")]
    public class DeleteActivity : ActivityInfo
    {
        /// <summary>
        /// The description shows the name and level as entered in the binder, while Execute reads
        /// the container name from RKeyContainerName.
        /// </summary>
        public override void DescribeStep(DescribeStepArgs args)
        {
            var binder = args.Binder as DeleteBinder;

            args.Builder.AppendFormat(R.ActivitySDCryptographyDelete, binder.KeyContainerName, binder.KeyContainerLevel);
        }

        /// <summary>
        /// Removes the container and its key.
        /// </summary>
        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as DeleteBinder;

            // Open gets false as its third argument here, where the key-files step passes true.
            var rsa = KeyContainers.Open(binder.RKeyContainerName, binder.KeyContainerLevel, false);
            // A key no longer persisted is removed from its container when the provider is cleared.
            rsa.PersistKeyInCsp = false;
            rsa.Clear();
        }

    }
}
