using AutoMate.Common.Attributes;
using AutoMate.Common.Plugins.Activities;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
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
            // This relies on the binder matching EncryptAndSignBinder, as the BinderType in the
            // attribute declares. A mismatch yields null here.
            var binder = args.Binder as EncryptAndSignBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptAndSign, binder.Source, binder.Destination);
            // This shares the key-ring resource string with decrypt-and-verify, so editing it
            // changes both step descriptions.
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing, binder.SecretKeyRing);
            // The dataset sentence is appended only when a dataset name is set.
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptAndSignDataset, binder.ResultDataset);
        }
    }
}
