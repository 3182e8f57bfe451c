using System;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    /// <summary>
    /// The LegacyActivity tag maps steps saved under the older action tag onto this activity.
    /// </summary>
    [Activity(Id = "encrypt",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(EncryptBinder))]
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyEncrypt",
        TitleResource = "ActivityTitleCryptographyEncrypt",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyEncrypt",
        HelpId = 1001605)]
    [LegacyActivity(ActionTag="AMENCRYPT")]
    public class EncryptActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the step for a given activity.
        /// </summary>
        /// <param name="args">Describe step arguments.</param>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // The binder is cast with as, so a binder of another type would lead to a null
            // reference on the next line.
            EncryptBinder binder = args.Binder as EncryptBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncrypt, binder.Source,
                                        binder.Destination);
            // The encryption type is shown with the same resource string that decrypt uses.
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptType, binder.EncryptionType);
            // The dataset line is added only when a result dataset is named.
            if (!String.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptDataset,
                                          binder.ResultDataset);
        }
    }
}
