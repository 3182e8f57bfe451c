/*
 * Holds the settings of a step that names a key container and a public and a private key file, as
 * bindable properties read from and written to an AmlParam. Load reads all six keys. Save always
 * writes both paths and both overwrite flags, but writes the container name only when it is
 * non-blank and the level only when it is Machine. The R-prefixed getters check the values at
 * execution time, rejecting blank values and, unless overwriting is allowed, paths of files that
 * already exist.
 */
using System.IO;
using System.Text;
using AutoMate.Plugins;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Resources.Plugins.Cryptography;
using System.Collections.ObjectModel;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
    public class GenerateKeyFilesBinder : GenericBinder
    {

        const string PKeyContainerName = "KEYCONTAINERNAME";
        const string PKeyContainerLevel = "KEYCONTAINERLEVEL";
        const string PPublicKeyFile = "PUBKEYFILE";
        const string PPrivateKeyFile = "PRIKEYFILE";
        public const string POverwritePrivateKey = "OVERWRITEPRIKEYFILE";
        public const string POverwritePublicKey = "OVERWRITEPUBKEYFILE";

        public GenerateKeyFilesBinder() 
        {
            KeyContainerNames = new ObservableCollection<string>();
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


        ObservableCollection<string> _KeyContainerNames;
        public ObservableCollection<string> KeyContainerNames
        {
            get { return _KeyContainerNames; }
            private set { _KeyContainerNames = value; }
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

        bool _OverwritePublicKey;
        public bool OverwritePublicKey
        {
            get { return _OverwritePublicKey; }
            set
            {
                _OverwritePublicKey = value;
                RaisePropertyChanged("OverwritePublicKey");
            }
        }

        private string _PrivateKeyFile;
        public string PrivateKeyFile
        {
            get { return _PrivateKeyFile; }
            set
            {
                _PrivateKeyFile = value;
                RaisePropertyChanged("PrivateKeyFile");
            }
        }

        private bool _OverwritePrivateKey;
        public bool OverwritePrivateKey
        {
            get { return _OverwritePrivateKey; }
            set
            {
                _OverwritePrivateKey = value;
                RaisePropertyChanged("OverwritePrivateKey");
            }
        }

        /// <summary>
        /// A blank name throws MissingRequiredParameterException with the KEYCONTAINERNAME key.
        /// </summary>
        public string RKeyContainerName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(KeyContainerName))
                    throw new MissingRequiredParameterException(PKeyContainerName);
                return KeyContainerName;
            }
        }

        /// <summary>
        /// The checks run in order: a blank path throws MissingRequiredParameterException, and an
        /// existing file throws ActivityException with FileAlreadyExist unless OverwritePublicKey
        /// is set. The file check runs on every read, so it reflects the disk at that moment.
        /// </summary>
        public string RPublicKeyFile
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PublicKeyFile))
                    throw new MissingRequiredParameterException(PPublicKeyFile);
                if (!OverwritePublicKey && File.Exists(PublicKeyFile))
                    throw new ActivityException(CryptographyErrors.FileAlreadyExist,
                        R.ErrorFileAlreadyExist_f, PublicKeyFile);
                return PublicKeyFile;
            }
        }

        /// <summary>
        /// Same checks as RPublicKeyFile, using OverwritePrivateKey.
        /// </summary>
        public string RPrivateKeyFile
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PrivateKeyFile))
                    throw new MissingRequiredParameterException(PPrivateKeyFile);
                if (!OverwritePrivateKey && File.Exists(PrivateKeyFile))
                    throw new ActivityException(CryptographyErrors.FileAlreadyExist,
                        R.ErrorFileAlreadyExist_f, PrivateKeyFile);
                return PrivateKeyFile;
            }
        }

        public override void Load(AmlParam p, IContext context)
        {
            base.Load(p, context);

            KeyContainerName = p.GetString(PKeyContainerName);
            // A missing level key yields User, which is why Save writes only Machine.
            KeyContainerLevel = p.GetEnum<KeyContainerLevel>(PKeyContainerLevel, KeyContainerLevel.User);
            PublicKeyFile = p.GetString(PPublicKeyFile);
            OverwritePublicKey = p.GetBoolean(POverwritePublicKey);
            PrivateKeyFile = p.GetString(PPrivateKeyFile);
            OverwritePrivateKey = p.GetBoolean(POverwritePrivateKey);
        }

        /// <summary>
        /// Leaves out a blank container name and the default User level, so a reload restores the
        /// same values.
        /// </summary>
        public override void Save(AmlParam p, IContext context)
        {
            base.Save(p, context);

            if (!string.IsNullOrWhiteSpace(KeyContainerName)) p.Set(PKeyContainerName, KeyContainerName);
            if (KeyContainerLevel == KeyContainerLevel.Machine) p.Set(PKeyContainerLevel, KeyContainerLevel);
            p.Set(PPublicKeyFile, PublicKeyFile);
            p.Set(POverwritePublicKey, OverwritePublicKey);
            p.Set(PPrivateKeyFile, PrivateKeyFile);
            p.Set(POverwritePrivateKey, OverwritePrivateKey);

        }
    }
}
