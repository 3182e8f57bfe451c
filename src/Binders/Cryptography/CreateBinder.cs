/*
 * Holds the create action's settings for binding and moves them to and from an AmlParam. Load
 * fills the bindable properties from stored values. Save writes back only values that differ from
 * their defaults. The R-prefixed getters check the values when they are read.
 */
using System.Collections.ObjectModel;
using AutoMate.Plugins.Cryptography.Actions;
using System;


namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
    /// <summary>
    /// The Binder for the create action
    /// </summary>
    public class CreateBinder : GenericBinder
    {
        //Parameters
        private const string PKeyContainerName = "KEYCONTAINERNAME";
        private const string PKeyContainerLevel = "KEYCONTAINERLEVEL";
        private const string PKeySize = "KEYSIZE";

        //Default Values
        private const string DKeySize = "2048";
        //Properties
        private string _KeyContainerName;
        private KeyContainerLevel _KeyContainerLevel;
        private ObservableCollection<string> _KeySizes;
        private string _KeySize;


        public CreateBinder()
        {
            // The list is filled once here from CryptographyAction.GetKeySizes; its private setter
            // raises no change notice, so replacing the list would not notify bindings.
            KeySizes = new ObservableCollection<string>(CryptographyAction.GetKeySizes());
        }
        public string KeyContainerName
        {
            get { return _KeyContainerName; }
            set { _KeyContainerName = value; RaisePropertyChanged("KeyContainerName"); }
        }
        public KeyContainerLevel KeyContainerLevel
        {
            get { return _KeyContainerLevel; }
            set { _KeyContainerLevel = value; RaisePropertyChanged("KeyContainerLevel"); }
        }
        public ObservableCollection<string> KeySizes
        {
            get { return _KeySizes; }
            private set { _KeySizes = value; }
        }
        public string KeySize
        {
            get { return _KeySize; }
            set { _KeySize = value; RaisePropertyChanged("KeySize"); }
        }

        /// <summary>
        /// The required value String for the KeyContainerName parameter.
        /// </summary>
        /// <returns>Returns the string value if the parameter exist; otherwise, the missing required parameter exception is thrown.</returns>
        /// <exception cref="MissingRequiredParameterException">MissingRequiredParameterException</exception>
        public string RKeyContainerName
        {
            get
            {
                // Null, empty and whitespace-only names all fail here, with the parameter key
                // given as the exception argument.
                if (string.IsNullOrWhiteSpace(KeyContainerName)) throw new MissingRequiredParameterException(PKeyContainerName);
                return KeyContainerName;
            }
        }

        /// <summary>
        /// The required value Int for KeySize parameter.
        /// FormatException is thrown if value is not an integer value.
        /// </summary>
        /// <returns>Required Int for KeySize parameter</returns>
        public int RKeySize
        {
            get
            {
                int i;
                // A null or non-numeric KeySize such as "abc" throws, while "4096" returns 4096.
                if (!int.TryParse(KeySize, out i)) throw new FormatException(PKeySize);
                return i;

            }
        }

        public override void Load(AmlParam p, IContext context)
        {
            base.Load(p, context);
            KeyContainerName = p.GetString(PKeyContainerName);
            // User is the level used when nothing is stored.
            KeyContainerLevel = p.GetEnum<KeyContainerLevel>(PKeyContainerLevel, KeyContainerLevel.User, false);
            KeySize = p.GetString(PKeySize, DKeySize);
        }

        public override void Save(AmlParam p, IContext context)
        {
            base.Save(p, context);
            if (!string.IsNullOrWhiteSpace(KeyContainerName)) p.Set(PKeyContainerName, KeyContainerName);
            // Only Machine is written; User, the Load fallback, is left out and comes back through
            // that fallback.
            if (KeyContainerLevel == KeyContainerLevel.Machine) p.Set(PKeyContainerLevel, KeyContainerLevel);
            if (!string.IsNullOrWhiteSpace(KeySize) && !KeySize.Equals(DKeySize, StringComparison.InvariantCultureIgnoreCase))
                p.Set(PKeySize, KeySize);
        }
    }
}
