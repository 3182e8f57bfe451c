using AutoMate.Common.Attributes;
using AutoMate.Common.ExtensionMethods;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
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
            // The "as" cast gives null when the binder is of another type, and the next line would
            // then throw. The Activity attribute's BinderType makes this binder the expected one.
            var binder = args.Binder as DecryptAndVerifyBinder;
            // The appends run in order, so the text reads source and destination, then key rings,
            // then dataset.
            args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptAndVerify, binder.Source,
                                      binder.Destination);
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing,
                                      binder.SecretKeyRing);
            // The dataset clause is left out when no result dataset is named, whether it is null
            // or empty. The description then ends with the key rings.
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptAndVerifyDataset, binder.ResultDataset);
        }
    }
}
