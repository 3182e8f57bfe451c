/*
 * Registers the cryptography action with the host: the Action attribute names
 * EncryptAndSignActivity as its default activity, and the metadata ties the title, description,
 * keywords and help to resource entries. The constructor sets the license key of the SBUtils
 * library, so the key is set whenever an instance is built. DeclareExceptions lists generic errors
 * and then each cryptography error code paired with its localized message. GetActivityOrder fixes
 * the order of the nine activity types, and GetKeySizes turns the KeySize enum into plain size
 * labels.
 */
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Activities.Cryptography;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Actions
{
    /// <summary>
    /// Action class for PGP Encryption
    /// </summary>
    [Action(Tag = "amcryptography", DefaultActivity = typeof(EncryptAndSignActivity))]
    [ActionMetadata(
        ResourceClass = typeof(R),
        TitleResource = "ActionTitleCryptography",
        DescriptionResource = "ActionDescriptionCryptography1",
        HelpId = 1001600,
        LicenseId = "CC2F2885-7BD7-4AA1-AC34-F98E3C1C0532",
        KeywordsResource = "ActionKeywordsCryptography")]
    public class CryptographyAction : ActionInfo
    {
        public CryptographyAction()
        {
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");
        }

        public override string CryptPassphrase
        {
            get { return "YOUR_CRYPT_PASSPHRASE"; }
        }

        /// <summary>
        /// Declares the exceptions.
        /// </summary>
        /// <param name="exceptions">The exceptions.</param>
        public override void DeclareExceptions(IList<AutoMateException> exceptions)
        {
            // The base class's exceptions are kept, then five generic AutoMate exceptions are
            // appended ahead of the activity-specific codes.
            base.DeclareExceptions(exceptions);
            exceptions.Add(new ActionNotSupportedException());
            exceptions.Add(new MissingRequiredParameterException());
            exceptions.Add(new VariableNotFoundException());
            exceptions.Add(new VariableUpdateException());
            exceptions.Add(new DatasetPopulationException());

            // Each ActivityException here pairs a CryptographyErrors code with its resource
            // message, and the activities throw or translate to these same codes. For example,
            // DecryptActivity raises DecryptFailedPass with R.ErrorDecryptFailedPass when the
            // symmetric passphrase decrypt fails.
            exceptions.Add(new ActivityException(CryptographyErrors.InputPathInvalid,
                                                 R.ErrorInputPathInvalid));
            exceptions.Add(new ActivityException(CryptographyErrors.DecryptFailed,
                                                 R.ErrorDecryptFailed));
            exceptions.Add(new ActivityException(CryptographyErrors.DecryptFailedPass,
                                                 R.ErrorDecryptFailedPass));
            exceptions.Add(new ActivityException(CryptographyErrors.EncryptFailed,
                                                 R.ErrorEncryptFailed));
            exceptions.Add(new ActivityException(CryptographyErrors.FileAlreadyExist,
                                                 R.ErrorFileAlreadyExist));
            exceptions.Add(new ActivityException(CryptographyErrors.FileNewerThanSource,
                                                 R.ErrorFileNewerThanSource_f));
            exceptions.Add(new ActivityException(CryptographyErrors.FileNotExistAtDestination,
                                                 R.ErrorFileNotExistAtDestination));
            exceptions.Add(new ActivityException(CryptographyErrors.FilesNotFound,
                                                 R.ErrorFilesNotFound));
            exceptions.Add(new ActivityException(CryptographyErrors.KeyContainerAlreadyExist,
                                                 R.ErrorKeyContainerAlreadyExist));
            exceptions.Add(new ActivityException(CryptographyErrors.KeyContainerNotExist,
                                                 R.ErrorKeyContainerNotExist));
            exceptions.Add(new ActivityException(CryptographyErrors.KeyNotFound, R.ErrorKeyNotFound));
            // PGPNotInstalled is the code EncryptActivity.Pgp raises when the PGP SDK's native
            // library cannot be loaded.
            exceptions.Add(new ActivityException(CryptographyErrors.PGPNotInstalled,
                                                 R.ErrorPGPNotInstalled));
            // Messages whose resource name ends in _f take format arguments when thrown;
            // DecryptActivity passes the private key file path with this one.
            exceptions.Add(new ActivityException(CryptographyErrors.PrivateKeyFileNotExist,
                                                 R.ErrorPrivateKeyFileNotExist_f));
            exceptions.Add(new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist,
                                                 R.ErrorSecretKeyRingFileNotExist_f));
            exceptions.Add(new ActivityException(CryptographyErrors.PublicKeyFileNotExist,
                                                 R.ErrorPublicKeyFileNotExist_f));
            exceptions.Add(new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist,
                                                 R.ErrorPublicKeyRingFileNotExist_f));
            exceptions.Add(new ActivityException(CryptographyErrors.WrongKey, R.ErrorWrongKey));
            // InvalidData is what DecryptActivity.Translate returns when the OpenPGP library
            // rejects the input as invalid data.
            exceptions.Add(new ActivityException(CryptographyErrors.InvalidData, R.ErrorInvalidData));
            exceptions.Add(new ActivityException(CryptographyErrors.DecryptAndVerifyFailed,
                                                 R.ErrorDecryptAndVerifyFailed));
            exceptions.Add(new ActivityException(CryptographyErrors.CryptographyFailed,
                                                 R.ErrorCryptographyFailed));
        }

        /// <summary>
        /// Gets the key sizes.
        /// </summary>
        /// <returns>IEnumerable{String}</returns>
        public static IEnumerable<string> GetKeySizes()
        {
            // Enum.GetNames returns the names sorted by their underlying values, and Replace
            // strips every occurrence of "Key", so a name such as Key2048 becomes the label 2048.
            foreach (string value in Enum.GetNames(typeof(KeySize)))
            {
                yield return value.Replace("Key", string.Empty);
            }
        }

        protected override Type[] GetActivityOrder()
        {
            // The array fixes the order of the nine activity types for the base class;
            // EncryptAndSignActivity leads it, the same type the Action attribute names as the
            // default.
            return new Type[]
                       {
                           typeof (EncryptAndSignActivity),
                           typeof (DecryptAndVerifyActivity),
                           typeof (EncryptActivity),
                           typeof (DecryptActivity),
                           typeof (SignActivity),
                           typeof (VerifyActivity),
                           typeof (CreateActivity),
                           typeof (DeleteActivity),
                           typeof (GenerateKeyFilesActivity)
                       };
        }
    }
}
