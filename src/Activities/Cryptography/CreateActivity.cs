using System.Security.Cryptography;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Plugins.Cryptography.Helpers;
using AutoMate.Resources.Plugins.Cryptography;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    /// <summary>
    /// Create key container step, listed under the key container category; the legacy tag is
    /// AMCREATEKEYCONTAINER.
    /// </summary>
    [ActivityMetadata(
         ResourceClass = typeof(R),
         LabelResource = "ActivityLabelCryptographyCreate",
         TitleResource = "ActivityTitleCryptographyCreate",
         CategoryResource = "CategoryKeyContainer",
         KeywordsResource = "ActivityKeywordsCryptographyCreate",
         HelpId = 1001601)]
    [Activity(
         Id = "create",
         BelongsTo = typeof(CryptographyAction),
         BinderType = typeof(CreateBinder))]
    [LegacyActivity(ActionTag = "AMCREATEKEYCONTAINER")]
    public class CreateActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the container to be created: its name, its level and its key size.
        /// </summary>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // Gives null unless the binder is a CreateBinder.
            var binder = args.Binder as CreateBinder;

            // The key size is held as text in the binder but is shown as a number.
            int iKeySize;
            // The parse result is ignored; text that is not a number, or is empty or null, leaves
            // iKeySize at 0, so the summary shows 0.
            int.TryParse(binder.KeySize, out iKeySize);

            // Placeholders are filled in the order name, level, key size.
            args.Builder.AppendFormat(R.ActivitySDCryptographyCreate, binder.KeyContainerName, binder.KeyContainerLevel, iKeySize);
        }

        /// <summary>
        /// Creates the container with a new key of the key size and keeps the key in it; a
        /// container of that name already at the level is not replaced.
        /// </summary>
        public override void Execute(ExecuteArgs args)
        {
            var binder = args.Binder as CreateBinder;
            var name = binder.RKeyContainerName;

            if (KeyContainers.Exists(name, binder.KeyContainerLevel))
                throw new ActivityException(CryptographyErrors.KeyContainerAlreadyExist, R.ErrorKeyContainerAlreadyExist);

            // Persisting stores the new key in the container.
            var rsa = new RSACryptoServiceProvider(binder.RKeySize, KeyContainers.Parameters(name, binder.KeyContainerLevel));
            rsa.PersistKeyInCsp = true;
            rsa.Clear();
        }

    }
}
