/*
 * Holds the decrypt-and-verify action's settings for binding and moves them to and from an
 * AmlParam. Load reads the plain values and rebuilds the recipient and signer lists, decrypting
 * the stored passphrase and recipient passwords through the context. Save reverses this and
 * encrypts those secrets on the way out. The R-prefixed getters throw
 * MissingRequiredParameterException when a required path is blank. Recipients and signers without
 * a KeyId are dropped in both directions, and signers are written only when AutoVerify is off.
 */
using System.Collections.ObjectModel;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{

    /// <summary>
    /// The binder for the decrypt and verify action.
    /// </summary>
    public class DecryptAndVerifyBinder : FileOptionsFilterBinder
    {
        //Parameters
        private const string PSource = "INPUTFILE";
        /// <summary>
        /// These are the keys under which each value is stored in the AmlParam.
        /// </summary>
        private const string PDestination = "OUTPUTFILE";
        private const string PResultDataset = "RESULTDATASET";
        private const string PPublicKeyRing = "PUBKEYRINGPATH";
        private const string PSecretKeyRing = "SECKEYRINGPATH";
        private const string PPassphrase = "PASSPHRASE";
        private const string PUseNewFeatures = "USENEWFEATURES";
        private const string PUseOldPackets = "USEOLDPACKETS";
        private const string PAutoVerify = "AUTOVERIFY";
        private const string PExtractTARArchive = "TAR";
        private const string PRemoveExtension = "REMOVEEXTENSION";

        //Properties
        private string _Source;
        private string _Destination;
        private string _ResultDataset;
        private string _PublicKeyRing;
        private string _SecretKeyRing;
        private string _Passphrase;
        private bool _UseNewFeatures;
        private bool _UseOldPackets;
        private bool _ExtractTARArchive;
        private bool _AutoVerify;
        private string _RemoveExtension;
        /// <summary>
        /// Recipients here have a KeyId set; their passwords are plain text in memory, because Load
        /// decrypts them and Save encrypts copies.
        /// </summary>
        private ObservableCollection<Recipient> _RecipientsCollection;
        /// <summary>
        /// Signers here have a KeyId set; they are persisted only while AutoVerify is false.
        /// </summary>
        private ObservableCollection<Signer> _SignersCollection;


        public DecryptAndVerifyBinder()
        {
            // Both lists are created once here and their setters are private, so Load and Save
            // work on the same instances a view binds to.
            RecipientsCollection = new ObservableCollection<Recipient>();
            SignersCollection = new ObservableCollection<Signer>();

        }
        public string Source
        {
            get { return _Source; }
            set { _Source = value; RaisePropertyChanged("Source"); }
        }
        public string Destination
        {
            get { return _Destination; }
            set { _Destination = value; RaisePropertyChanged("Destination"); }
        }
        public string ResultDataset
        {
            get { return _ResultDataset; }
            set { _ResultDataset = value; RaisePropertyChanged("ResultDataset"); }
        }
        public string PublicKeyRing
        {
            get { return _PublicKeyRing; }
            set { _PublicKeyRing = value; RaisePropertyChanged("PublicKeyRing"); }
        }
        public string SecretKeyRing
        {
            get { return _SecretKeyRing; }
            set { _SecretKeyRing = value; RaisePropertyChanged("SecretKeyRing"); }
        }
        /// <summary>
        /// Holds the passphrase in plain text; Load decrypts it and Save stores only its encrypted
        /// form.
        /// </summary>
        public string Passphrase
        {
            get { return _Passphrase; }
            set { _Passphrase = value; }
        }
        public bool UseNewFeatures
        {
            get { return _UseNewFeatures; }
            set { _UseNewFeatures = value; RaisePropertyChanged("UseNewFeatures"); }
        }

        public bool UseOldPackets
        {
            get { return _UseOldPackets; }
            set { _UseOldPackets = value; RaisePropertyChanged("UseOldPackets"); }
        }

        public bool ExtractTARArchive
        {
            get { return _ExtractTARArchive; }
            set { _ExtractTARArchive = value; RaisePropertyChanged("ExtractTARArchive"); }
        }



        public bool AutoVerify
        {
            get { return _AutoVerify; }
            set { _AutoVerify = value; RaisePropertyChanged("AutoVerify"); }
        }

        public string RemoveExtension
        {
            get { return _RemoveExtension; }
            set { _RemoveExtension = value; RaisePropertyChanged("RemoveExtension"); }
        }

        public ObservableCollection<Recipient> RecipientsCollection
        {
            get { return _RecipientsCollection; }
            private set { _RecipientsCollection = value; }
        }

        public ObservableCollection<Signer> SignersCollection
        {
            get { return _SignersCollection; }
            private set { _SignersCollection = value; }
        }

        /// <summary>
        /// The required value String for Source of the parameters.
        /// </summary>
        /// <exception cref="MissingRequiredParameterException"></exception>
        /// <returns></returns>
        public string RSource
        {
            get
            {
                // Whitespace-only paths count as missing, so "  " throws just as null does.
                if (string.IsNullOrWhiteSpace(Source)) throw new MissingRequiredParameterException(PSource);
                return Source;
            }
        }

        /// <summary>
        /// The required value String for Destination of the parameters.
        /// </summary>
        /// <exception cref="MissingRequiredParameterException"></exception>
        /// <returns></returns>
        public string RDestination
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Destination)) throw new MissingRequiredParameterException(PDestination);
                return Destination;
            }
        }

        /// <summary>
        /// The required value String for PublicKeyRings of the parameters.
        /// </summary>
        /// <exception cref="MissingRequiredParameterException"></exception>
        /// <returns></returns>
        public string RPublicKeyRing
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PublicKeyRing)) throw new MissingRequiredParameterException(PPublicKeyRing);
                return PublicKeyRing;
            }
        }

        /// <summary>
        /// The required value String for secrete of the parameters.
        /// </summary>
        /// <exception cref="MissingRequiredParameterException"></exception>
        /// <returns></returns>
        public string RSecretKeyRing
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SecretKeyRing)) throw new MissingRequiredParameterException(PSecretKeyRing);
                return SecretKeyRing;
            }
        }

        /// <summary>
        /// Load the parameters file.
        /// </summary>
        /// <param name="p">Parameters file.</param>
        /// <param name="context">Plugin context.</param>
        public override void Load(AmlParam p, IContext context)
        {
            //Allowed to be empty.
            base.Load(p, context);
            // These are read without a default; the R-prefixed getters, not Load, reject blank
            // required values.
            Source = p.GetString(PSource);
            Destination = p.GetString(PDestination);
            ResultDataset = p.GetString(PResultDataset);
            PublicKeyRing = p.GetString(PPublicKeyRing);
            SecretKeyRing = p.GetString(PSecretKeyRing);
            // The passphrase is decrypted only when it is stored; otherwise Passphrase is left as
            // it was.
            if (p.Has(PPassphrase))
            {
                Passphrase = context.Decrypt(p.GetString(PPassphrase));
            }

            //Recipient Collection
            RecipientsCollection.Clear();
            // The list was just cleared, so repeated Loads do not duplicate entries; recipients
            // without a KeyId are skipped.
            foreach (Recipient recipient in p.GetObjects<Recipient>())
            {
                if (!string.IsNullOrEmpty(recipient.KeyId))
                {
                    if (!string.IsNullOrEmpty(recipient.Password))
                    {
                        // The password is decrypted in place, so the collection holds plain-text
                        // passwords until Save encrypts copies.
                        recipient.Password = context.Decrypt(recipient.Password);
                    }
                    RecipientsCollection.Add(recipient);
                }
            }

            //Signer Collection
            SignersCollection.Clear();
            // Signers are read whatever AutoVerify is; only Save filters them by it.
            foreach (Signer signer in p.GetObjects<Signer>())
            {
                if (!string.IsNullOrEmpty(signer.KeyId))
                {
                    SignersCollection.Add(signer);
                }
            }

            //Extra variables.
            AutoVerify = p.GetBoolean(PAutoVerify, true);
            // AutoVerify, read above, and UseNewFeatures fall back to true when absent; the other
            // two flags use GetBoolean's own default.
            UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
            UseOldPackets = p.GetBoolean(PUseOldPackets);
            ExtractTARArchive = p.GetBoolean(PExtractTARArchive);
            RemoveExtension = p.GetString(PRemoveExtension);

        }

        /// <summary>
        /// Save the parameters file.
        /// </summary>
        /// <param name="p">Parameters file.</param>
        /// <param name="context">Plugin context.</param>
        public override void Save(AmlParam p, IContext context)
        {
            base.Save(p, context);
            p.RemoveObjects();

            // Source, Destination and both key ring paths are written even when blank, unlike
            // ResultDataset, Passphrase and RemoveExtension, which are written only when they have
            // text.
            p.Set(PSource, Source);
            p.Set(PDestination, Destination);

            if (!string.IsNullOrWhiteSpace(ResultDataset))
            {
                p.Set(PResultDataset, ResultDataset);
            }
            p.Set(PPublicKeyRing, PublicKeyRing);
            p.Set(PSecretKeyRing, SecretKeyRing);
            if (!string.IsNullOrWhiteSpace(Passphrase))
            {
                // Only the encrypted form of the passphrase goes into the parameters.
                p.Set(PPassphrase, context.Encrypt(Passphrase));
            }
            // True is passed as the default, matching the fallback Load uses for this flag.
            p.Set(PUseNewFeatures, UseNewFeatures, defaultValue: true);
            p.Set(PUseOldPackets, UseOldPackets);
            p.Set(PExtractTARArchive, ExtractTARArchive);

            // The default given here is true, as in Load.
            p.Set(PAutoVerify, AutoVerify, defaultValue: true);

            if (!string.IsNullOrWhiteSpace(RemoveExtension))
            {
                p.Set(PRemoveExtension, RemoveExtension);
            }

            p.RemoveObjects();
            // Recipients are written before signers, and each only when its KeyId has text.
            if (RecipientsCollection.Count > 0)
            {
                foreach (Recipient recipient in RecipientsCollection)
                {
                    if (!string.IsNullOrEmpty(recipient.KeyId))
                    {
                        // A recipient without a password is added as the live object itself.
                        Recipient saved = recipient;
                        if (!string.IsNullOrEmpty(recipient.Password))
                        {
                            // A copy holds the encrypted password, so the live recipient keeps its plain
                            // password and a second Save does not encrypt it again.
                            saved = new Recipient { KeyId = recipient.KeyId, Password = context.Encrypt(recipient.Password) };
                        }
                        p.AddObject(saved);
                    }
                }
            }
            // With AutoVerify on, no signers are written, so a Save followed by a Load returns an
            // empty signer list even if SignersCollection held entries in memory.
            if (!AutoVerify)
            {
                if (SignersCollection.Count > 0)
                {
                    foreach (Signer signer in SignersCollection)
                    {
                        if (!string.IsNullOrEmpty(signer.KeyId))
                        {
                            // Signers are added as they are, with nothing encrypted.
                            p.AddObject(signer);
                        }
                    }
                }
            }

        }

    }
}
