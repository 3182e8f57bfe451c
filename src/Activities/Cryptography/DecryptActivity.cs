using System;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    /// <summary>
    /// The LegacyActivity tag maps steps saved under the older action tag onto this activity.
    /// </summary>
    [ActivityMetadata(
        ResourceClass = typeof(R),
        LabelResource = "ActivityLabelCryptographyDecrypt",
        TitleResource = "ActivityTitleCryptographyDecrypt",
        CategoryResource = "CategoryGeneral",
        KeywordsResource = "ActivityKeywordsCryptographyDecrypt",
        HelpId = 1001602)]
    [LegacyActivity(ActionTag="AMDECRYPT")]
    [Activity(Id = "decrypt",
        BelongsTo = typeof(CryptographyAction),
        BinderType = typeof(DecryptBinder))]
    public class DecryptActivity : ActivityInfo
    {
        /// <summary>
        /// Describes the step for a given activity.
        /// </summary>
        /// <param name="args">Describe step arguments.</param>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // The binder is cast with as, so a binder of another type would lead to a null
            // reference on the next line.
            DecryptBinder binder = args.Binder as DecryptBinder;
            args.Builder.AppendFormat(R.ActivitySDCryptographyDecrypt, binder.Source,
                                      binder.Destination);
            // This reuses the encrypt resource string for the type line, so both activities show
            // the same wording.
            args.Builder.AppendFormat(R.ActivitySDCryptographyEncryptType, binder.EncryptionType);
            // The dataset line is added only when a result dataset is named.
            if (!String.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographyDecryptDataset,
                                          binder.ResultDataset);
        }
    }
}
