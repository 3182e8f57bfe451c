/*
 * Holds the settings of a file-encryption step as bindable properties and moves them to and from
 * an AmlParam parameter set. Load reads the stored keys, then decides which fields matter from
 * EncryptionType: the two OpenPgp types, the two Pgp types, and every other type (passphrase or
 * key-container and key-file settings). Save writes back only the keys for the current type and
 * often leaves out a value equal to the default Load would apply, so a save followed by a load
 * restores the same state. The R-prefixed getters are for execution time and turn a blank required
 * value into a MissingRequiredParameterException naming the parameter key.
 */
using System;
using System.Linq;
using System.Text;
using AutoMate.Plugins;
using AutoMate.Plugins.Cryptography.Actions;


using AutoMate.Plugins.Cryptography.Data;
using System.Collections.ObjectModel;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
    /// <summary>
    /// Most property setters raise a change notification under the property name so the values can
    /// be bound; the P-constants are the keys used in the stored parameter set.
    /// </summary>
    public class EncryptBinder : FileOptionsFilterBinder
    {
        const string PSource = "INPUTFILE";
        const string PDestination = "OUTPUTFILE";
        const string PResultDataset = "RESULTDATASET";
        const string PEncryptionType = "ENCRYPTIONTYPE";
        /// <summary>
        /// Shared by three algorithm properties of different enum types; which one Save writes
        /// depends on EncryptionType.
        /// </summary>
        const string PEncryptAlgo = "ENCRYPTALGO";
        const string PSymmetricAlgo = "SYMMETRICALGO";
        const string PPublicKeyRing = "PUBKEYRINGPATH";
        const string PSecretKeyRing = "SECKEYRINGPATH";
        const string PEmail = "EMAIL";
        const string PPassphrase = "PASSPHRASE";
        const string PUseNewFeatures = "USENEWFEATURES";
        const string PUseOldPackets = "USEOLDPACKETS";
        const string PTAR = "TAR";
        const string PArmor = "ARMOR";
        const string PCompress = "COMPRESS";
        const string PCompressionAlgo = "COMPRESSIONALGO";
        const string PCryptUsing = "CRYPTUSING";
        const string PKeyContainerName = "KEYCONTAINERNAME";
        const string PKeyContainerLevel = "KEYCONTAINERLEVEL";
        const string PPublicKeyFile = "PUBKEYFILE";
        const string PPrivateKeyFile = "PRIKEYFILE";

        const string PAppendExtension = "APPENDEXTENSION";
        const string PRemoveExtension = "REMOVEEXTENSION";
        const string PSelfExtractable = "SELFEXTRACT";

        /// <summary>
        /// KEYRINGPATH and ENCRYPTTYPE are read by Load; KEYRINGPATH is never written back.
        /// </summary>
        const string PKeyRingPath = "KEYRINGPATH";
        const string PLegacyEncryptType = "ENCRYPTTYPE";

        /// <summary>
        /// PASSWORD is only read, and it takes priority over PASSPHRASE; Save always writes
        /// PASSPHRASE.
        /// </summary>
        const string PPassword = "PASSWORD";


        /// <summary>
        /// Both collections are created once here and their setters are private; Load clears
        /// RecipientsCollection instead of replacing it, so anything bound to these instances keeps
        /// the same object.
        /// </summary>
        public EncryptBinder()
        {
            RecipientsCollection = new ObservableCollection<Recipient>();
            KeyContainerNames = new ObservableCollection<string>();
        }

        private string _Source;
        public string Source
        {
            get { return _Source; }
            set
            {
                _Source = value;
                RaisePropertyChanged("Source");
            }
        }

        private string _Destination;
        public string Destination
        {
            get { return _Destination; }
            set
            {
                _Destination = value;
                RaisePropertyChanged("Destination");
            }
        }

        private string _ResultDataset;
        public string ResultDataset
        {
            get { return _ResultDataset; }
            set
            {
                _ResultDataset = value;
                RaisePropertyChanged("ResultDataset");
            }
        }

        private LegacyEncryptType _EncryptionType;
        public LegacyEncryptType EncryptionType
        {
            get { return _EncryptionType; }
            set
            {
                _EncryptionType = value;
                RaisePropertyChanged("EncryptionType");
            }
        }

        /// <summary>
        /// Loaded from ENCRYPTALGO with default CAST5; Save writes it only for the OpenPgp types
        /// and only when it is not CAST5.
        /// </summary>
        private SymmetricKeyAlgo _OpenPgpSymmetricAlgorithm;
        public SymmetricKeyAlgo OpenPgpSymmetricAlgorithm
        {
            get { return _OpenPgpSymmetricAlgorithm; }
            set
            {
                _OpenPgpSymmetricAlgorithm = value;
                RaisePropertyChanged("OpenPgpSymmetricAlgorithm");
            }
        }

        /// <summary>
        /// Also loaded from ENCRYPTALGO; Save writes it only for PgpPassphrase and only when it is
        /// not CAST5.
        /// </summary>
        private PgpAlgo _PgpSymmetricAlgorithm;
        public PgpAlgo PgpSymmetricAlgorithm
        {
            get { return _PgpSymmetricAlgorithm; }
            set
            {
                _PgpSymmetricAlgorithm = value;
                RaisePropertyChanged("PgpSymmetricAlgorithm");
            }
        }

        /// <summary>
        /// Also loaded from ENCRYPTALGO; Save writes it only for the Passphrase type and only when
        /// it is not Rijndael, the Load default.
        /// </summary>
        private Algo _SymmetricAlgorithm;
        public Algo SymmetricAlgorithm
        {
            get { return _SymmetricAlgorithm; }
            set
            {
                _SymmetricAlgorithm = value;
                RaisePropertyChanged("SymmetricAlgorithm");
            }
        }

        /// <summary>
        /// Holds the plain passphrase: Load decrypts the stored value through the context and Save
        /// encrypts it again; no change notification is raised.
        /// </summary>
        string _Passphrase;
        public string Passphrase
        {
            get { return _Passphrase; }
            set
            {
                _Passphrase = value;
            }
        }

        private string _PublicKeyRing;
        public string PublicKeyRing
        {
            get { return _PublicKeyRing; }
            set
            {
                _PublicKeyRing = value;
                RaisePropertyChanged("PublicKeyRing");
            }
        }

        private string _SecretKeyRing;
        public string SecretKeyRing
        {
            get { return _SecretKeyRing; }
            set
            {
                _SecretKeyRing = value;
                RaisePropertyChanged("SecretKeyRing");
            }
        }

        private string _Email;
        public string Email
        {
            get { return _Email; }
            set
            {
                _Email = value;
                RaisePropertyChanged("Email");
            }
        }

        private bool _UseNewFeatures;
        public bool UseNewFeatures
        {
            get { return _UseNewFeatures; }
            set
            {
                _UseNewFeatures = value;
                RaisePropertyChanged("UseNewFeatures");
            }
        }

        private bool _UseOldPackets;
        public bool UseOldPackets
        {
            get { return _UseOldPackets; }
            set
            {
                _UseOldPackets = value;
                RaisePropertyChanged("UseOldPackets");
            }
        }

        /// <summary>
        /// The notification is raised through PTAR, whose text equals the property name.
        /// </summary>
        private bool _TAR;
        public bool TAR
        {
            get { return _TAR; }
            set
            {
                _TAR = value;
                RaisePropertyChanged(PTAR);
            }
        }


        private bool _SelfExtractable;
        public bool SelfExtractable
        {
            get { return _SelfExtractable; }
            set
            {
                _SelfExtractable = value;
                RaisePropertyChanged("SelfExtractable");
            }
        }

        /// <summary>
        /// Armor and PgpArmor are both loaded from the ARMOR key; Save writes Armor for the OpenPgp
        /// types and PgpArmor for the Pgp types.
        /// </summary>
        private bool _Armor;
        public bool Armor
        {
            get { return _Armor; }
            set
            {
                _Armor = value;
                RaisePropertyChanged("Armor");
            }
        }

        private bool _PgpArmor;
        public bool PgpArmor
        {
            get { return _PgpArmor; }
            set
            {
                _PgpArmor = value;
                RaisePropertyChanged("PgpArmor");
            }
        }
        private CompressionAlgo _CompressionAlgorithm;
        public CompressionAlgo CompressionAlgorithm
        {
            get { return _CompressionAlgorithm; }
            set
            {
                _CompressionAlgorithm = value;
                RaisePropertyChanged("CompressionAlgorithm");
            }
        }

        /// <summary>
        /// For the OpenPgp types Load overwrites this from CompressionAlgorithm, so the COMPRESS
        /// key only has effect for the other types.
        /// </summary>
        private bool _Compress;
        public bool Compress
        {
            get { return _Compress; }
            set
            {
                _Compress = value;
                RaisePropertyChanged("Compress");
            }
        }

        private string _AppendExtension;
        public string AppendExtension
        {
            get { return _AppendExtension; }
            set
            {
                _AppendExtension = value;
                RaisePropertyChanged("AppendExtension");
            }
        }

        private CryptMode _CryptMode;
        public CryptMode CryptMode
        {
            get { return _CryptMode; }
            set
            {
                _CryptMode = value;
                RaisePropertyChanged("CryptMode");
            }
        }

        private string _KeyContainerName;
        public string KeyContainerName
        {
            get { return _KeyContainerName; }
            set
            {
                _KeyContainerName = value;
                RaisePropertyChanged("KeyContainerName");
            }
        }
        private KeyContainerLevel _KeyContainerLevel;
        public KeyContainerLevel KeyContainerLevel
        {
            get { return _KeyContainerLevel; }
            set
            {
                _KeyContainerLevel = value;
                RaisePropertyChanged("KeyContainerLevel");
            }
        }

        private string _PublicKeyFile;
        public string PublicKeyFile
        {
            get { return _PublicKeyFile; }
            set
            {
                _PublicKeyFile = value;
                RaisePropertyChanged("PublicKeyFile");
            }
        }

        ObservableCollection<string> _KeyContainerNames;
        public ObservableCollection<string> KeyContainerNames
        {
            get { return _KeyContainerNames; }
            private set { _KeyContainerNames = value; }
        }
        ObservableCollection<Recipient> _RecipientsCollection;
        public ObservableCollection<Recipient> RecipientsCollection
        {
            get { return _RecipientsCollection; }
            private set { _RecipientsCollection = value; }
        }

        /// <summary>
        /// Set only from the legacy KEYRINGPATH key; Save never writes it, so for the key-based
        /// types the derived PublicKeyRing and SecretKeyRing paths are stored instead.
        /// </summary>
        string _KeyRingPath;
        public string KeyRingPath
        {
            get { return _KeyRingPath; }
            set
            {
                _KeyRingPath = value;
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only value throws MissingRequiredParameterException with the
        /// parameter key, for example INPUTFILE here; otherwise the value is returned unchanged.
        /// </summary>
        public string RSource
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Source))
                    throw new MissingRequiredParameterException(PSource);
                return Source;
            }
        }

        public string RDestination
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Destination))
                    throw new MissingRequiredParameterException(PDestination);
                return Destination;
            }
        }

        public string RPublicKeyRing
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PublicKeyRing))
                    throw new MissingRequiredParameterException(PPublicKeyRing);
                return PublicKeyRing;
            }
        }

        public string RSecretKeyRing
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SecretKeyRing))
                    throw new MissingRequiredParameterException(PSecretKeyRing);
                return SecretKeyRing;
            }
        }

        /// <summary>
        /// Reads the common keys first, then fills the fields for the current EncryptionType. The
        /// order matters: the Compress override needs EncryptionType and CompressionAlgorithm
        /// already set, and the recipient branch needs EncryptionType.
        /// </summary>
        public override void Load(AmlParam p, IContext context)
        {
            base.Load(p, context);

            Source = p.GetString(PSource);
            Destination = p.GetString(PDestination);
            ResultDataset = p.GetString(PResultDataset);
            PublicKeyRing = p.GetString(PPublicKeyRing);
            SecretKeyRing = p.GetString(PSecretKeyRing);

            // A non-blank KEYRINGPATH replaces both paths read just above; for example C:\Keys
            // gives C:\Keys\pubring.pkr and C:\Keys\secring.skr.
            if (p.Has(PKeyRingPath))
            {
                KeyRingPath = p.GetString(PKeyRingPath);
                if (!string.IsNullOrWhiteSpace(KeyRingPath))
                {
                    PublicKeyRing = KeyRingPath + "\\pubring.pkr";
                    SecretKeyRing = KeyRingPath + "\\secring.skr";
                }
            }
            // A missing key yields OpenPgpPassphrase, which is why Save leaves the key out for
            // that type.
            EncryptionType = p.GetEnum<LegacyEncryptType>(PLegacyEncryptType, LegacyEncryptType.OpenPgpPassphrase);

            // When both keys exist PASSWORD wins; either value is decrypted through the context
            // before use.
            string passphrase;
            if (p.Has(PPassword))
                passphrase = context.Decrypt(p.GetString(PPassword));
            else if (p.Has(PPassphrase))
                passphrase = context.Decrypt(p.GetString(PPassphrase));
            else passphrase = string.Empty;

            // An empty result leaves Passphrase as it was instead of clearing it.
            if (!string.IsNullOrEmpty(passphrase)) Passphrase = passphrase;

            PgpArmor = p.GetBoolean(PArmor);
            Compress = p.GetBoolean(PCompress, true);
            PgpSymmetricAlgorithm = p.GetEnum<PgpAlgo>(PEncryptAlgo, PgpAlgo.CAST5);
            OpenPgpSymmetricAlgorithm = p.GetEnum<SymmetricKeyAlgo>(PEncryptAlgo, SymmetricKeyAlgo.CAST5);

            CompressionAlgorithm = p.GetEnum<CompressionAlgo>(PCompressionAlgo, CompressionAlgo.Zip);

            // For the OpenPgp types the compression algorithm decides Compress, overriding the
            // COMPRESS value read above: None gives false, any other algorithm gives true.
            if (EncryptionType == LegacyEncryptType.OpenPgpKey
                 || EncryptionType == LegacyEncryptType.OpenPgpPassphrase)
            {
                if (CompressionAlgorithm == CompressionAlgo.None)
                {
                    Compress = false;
                }
                else
                {
                    Compress = true;
                }
            }

            // The KeyContainer default is why Save writes CRYPTUSING only for other modes.
            CryptMode = p.GetEnum<CryptMode>(PCryptUsing, CryptMode.KeyContainer);
            SymmetricAlgorithm = p.GetEnum<Algo>(PEncryptAlgo, Algo.Rijndael);

            KeyContainerLevel = p.GetEnum<KeyContainerLevel>(PKeyContainerLevel, KeyContainerLevel.User);

            // Load recipients.
            RecipientsCollection.Clear();
            // For both OpenPgp types recipients come from two sources: the semicolon-separated
            // EMAIL string and stored Recipient objects.
            if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase ||
                EncryptionType == LegacyEncryptType.OpenPgpKey)
            {

                if (p.Has(PEmail))
                {
                    string emails = p.GetString(PEmail);
                    if (!string.IsNullOrWhiteSpace(emails))
                    {
                        // Blank entries are skipped and the others are kept untrimmed, so "a@x;;
                        // b@y" yields two recipients with key ids "a@x" and " b@y".
                        string[] mails = emails.Split(';');
                        Recipient ri;
                        foreach (string mail in mails)
                        {
                            if (!string.IsNullOrWhiteSpace(mail))
                            {
                                ri = new Recipient();
                                ri.KeyId = mail;
                                RecipientsCollection.Add(ri);
                            }
                        }
                    }
                }

                // Stored objects are appended after the EMAIL entries with no duplicate check, so
                // an id present in both appears twice; objects with a blank KeyId are dropped.
                foreach (Recipient rec in p.GetObjects<Recipient>())
                {
                    if (!string.IsNullOrWhiteSpace(rec.KeyId))
                    {
                        RecipientsCollection.Add(rec);
                    }
                }

                // UseNewFeatures is read with a default of true; these flags are read only for the
                // OpenPgp types.
                UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
                UseOldPackets = p.GetBoolean(PUseOldPackets);
                Armor = p.GetBoolean(PArmor);
                SelfExtractable = p.GetBoolean(PSelfExtractable);
                TAR = p.GetBoolean(PTAR);
                AppendExtension = p.GetString(PAppendExtension);
            }
            else if (EncryptionType == LegacyEncryptType.PgpKey
                    || EncryptionType == LegacyEncryptType.PgpPassphrase)
            {
                // The Pgp types keep EMAIL as one string instead of splitting it into recipients.
                Email = p.GetString(PEmail);
                AppendExtension = p.GetString(PAppendExtension);
            }
            else
            {
                // Any type outside the OpenPgp and Pgp pairs reads the key-container name and
                // public key file.
                KeyContainerName = p.GetString(PKeyContainerName);
                PublicKeyFile = p.GetString(PPublicKeyFile);
                AppendExtension = p.GetString(PAppendExtension);
            }

        }

        /// <summary>
        /// Writes the common keys, then only those for the current EncryptionType, following the
        /// same three branches as Load. Several optional values are written only when they differ
        /// from the default Load applies, so a reload gives the same result.
        /// </summary>
        public override void Save(AmlParam p, IContext context)
        {
            base.Save(p, context);

            p.Set(PSource, Source);
            p.Set(PDestination, Destination);
            // A blank ResultDataset is not written.
            if (!string.IsNullOrWhiteSpace(ResultDataset))
            {
                p.Set(PResultDataset, ResultDataset);
            }
            // OpenPgpPassphrase is the Load default, so it is left out.
            if (EncryptionType != LegacyEncryptType.OpenPgpPassphrase)
                p.Set(PLegacyEncryptType, EncryptionType);

            // Existing Recipient objects are removed before any are written, so repeated saves do
            // not pile them up; for every type but OpenPgpKey none remain.
            p.RemoveObjects();
            if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase ||
                EncryptionType == LegacyEncryptType.OpenPgpKey)
            {
                if (OpenPgpSymmetricAlgorithm != SymmetricKeyAlgo.CAST5)
                {
                    p.Set(PEncryptAlgo, OpenPgpSymmetricAlgorithm);
                }
                if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase)
                {
                    // A blank passphrase writes nothing, and Load then leaves the property
                    // unchanged.
                    if (!string.IsNullOrEmpty(Passphrase))
                    p.Set(PPassphrase, context.Encrypt(Passphrase));
                }
                else
                {
                    p.Set(PPublicKeyRing, PublicKeyRing);
                    p.Set(PSecretKeyRing, SecretKeyRing);
                    // Only OpenPgpKey stores recipients, and only as objects. EMAIL entries parsed
                    // by Load therefore come back through GetObjects on the next load, and entries
                    // with an empty KeyId are skipped.
                    if (RecipientsCollection.Count > 0)
                    {
                        foreach (Recipient rec in RecipientsCollection)
                        {
                            if (!string.IsNullOrEmpty(rec.KeyId))
                            {
                                p.AddObject<Recipient>(rec);
                            }
                        }
                    }
                }

                // The extra true matches the default Load uses when reading this key.
                p.Set(PUseNewFeatures, UseNewFeatures, true);
                p.Set(PUseOldPackets, UseOldPackets);
                p.Set(PSelfExtractable, SelfExtractable);
                p.Set(PTAR, TAR);
                p.Set(PArmor, Armor);

                // Zip is the Load default, so it is written only when different; Compress is not
                // saved here because Load derives it from this value.
                if (CompressionAlgorithm != CompressionAlgo.Zip)
                    p.Set(PCompressionAlgo, CompressionAlgorithm);

                if (!string.IsNullOrWhiteSpace(AppendExtension)) 
                {
                    p.Set(PAppendExtension, AppendExtension);
                }

            }
            else if (EncryptionType == LegacyEncryptType.PgpKey
                 || EncryptionType == LegacyEncryptType.PgpPassphrase)
            {
                // PgpPassphrase writes the algorithm and passphrase, while PgpKey writes the
                // keyrings and the EMAIL string.
                if (EncryptionType == LegacyEncryptType.PgpPassphrase)
                {
                    if (PgpSymmetricAlgorithm != PgpAlgo.CAST5)
                    {
                        p.Set(PEncryptAlgo, PgpSymmetricAlgorithm);
                    }
                    if (!string.IsNullOrEmpty(Passphrase))
                    p.Set(PPassphrase, context.Encrypt(Passphrase));
                }
                else
                {
                    p.Set(PPublicKeyRing, PublicKeyRing);
                    p.Set(PSecretKeyRing, SecretKeyRing);
                    p.Set(PEmail, Email);
                }
                // PgpArmor is stored under ARMOR, the same key the OpenPgp branch fills from
                // Armor.
                p.Set(PArmor, PgpArmor);
                p.Set(PCompress, Compress, true);

                if (!string.IsNullOrWhiteSpace(AppendExtension))
                {
                    p.Set(PAppendExtension, AppendExtension);
                }

            }
            else
            {
                // For the remaining types, Passphrase stores the algorithm and passphrase; every
                // other type stores key-container or public-key-file settings depending on
                // CryptMode.
                if (EncryptionType == LegacyEncryptType.Passphrase)
                {
                    if (SymmetricAlgorithm != Algo.Rijndael)
                        p.Set(PEncryptAlgo, SymmetricAlgorithm);

                    if (!string.IsNullOrEmpty(Passphrase))
                    p.Set(PPassphrase, context.Encrypt(Passphrase));
                }
                else
                {
                    if (CryptMode == CryptMode.KeyContainer)
                    {
                        p.Set(PKeyContainerName, KeyContainerName);
                        // User is the Load default, so only Machine is written.
                        if (KeyContainerLevel == KeyContainerLevel.Machine) p.Set(PKeyContainerLevel, KeyContainerLevel);
                    }
                    else
                    {
                        // CRYPTUSING is written only when it is not KeyContainer, the Load
                        // default.
                        p.Set(PCryptUsing, CryptMode);
                        p.Set(PPublicKeyFile, PublicKeyFile);
                    }
                }
                if (!string.IsNullOrWhiteSpace(AppendExtension))
                {
                    p.Set(PAppendExtension, AppendExtension);
                }
            }
            
        }
    }
}
