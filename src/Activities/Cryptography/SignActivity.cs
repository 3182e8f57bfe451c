using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Binders.Cryptography;
using AutoMate.Resources.Plugins.Cryptography;

namespace AutoMate.Plugins.Cryptography.Activities.Cryptography
{
    /// <summary>
    /// Sign step registered under the cryptography action; the legacy tag AMSIGN lets older task
    /// definitions that use that tag resolve to this step.
    /// </summary>
    [ActivityMetadata(
         ResourceClass = typeof(R),
         LabelResource = "ActivityLabelCryptographySign",
         TitleResource = "ActivityTitleCryptographySign",
         CategoryResource = "CategoryGeneral",
         KeywordsResource = "ActivityKeywordsCryptographySign",
         HelpId = 1001608)]
    [Activity(
         Id = "sign",
         BelongsTo = typeof(CryptographyAction),
         BinderType = typeof(SignBinder))]
    [LegacyActivity(ActionTag = "AMSIGN")]
    public class SignActivity : ActivityInfo
    {
        /// <summary>
        /// Builds the readable summary of the sign step from the binder's settings.
        /// </summary>
        public override void DescribeStep(DescribeStepArgs args)
        {
            // The "as" cast yields null for any other binder type, so the first property read
            // would throw; the Activity attribute pairs this step with SignBinder.
            var binder = args.Binder as SignBinder;

            // Source and destination fill the first two placeholders of the sign resource string.
            args.Builder.AppendFormat(R.ActivitySDCryptographySign, binder.Source, binder.Destination);
            // Key rings are always listed, even when their paths are empty.
            args.Builder.AppendFormat(R.ActivitySDCryptographyKeyRings, binder.PublicKeyRing, binder.SecretKeyRing);
            // The dataset clause is appended only when a result dataset is named, so an empty or
            // null name leaves it out.
            if (!string.IsNullOrEmpty(binder.ResultDataset))
                args.Builder.AppendFormat(R.ActivitySDCryptographySignDataset, binder.ResultDataset);
        }

    }
}
