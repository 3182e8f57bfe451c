using System.Collections.ObjectModel;
using System.Text;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Actions;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
	/// <summary>
	/// Holds the options of the encrypt-and-sign step and moves them to and from the command
	/// parameters, decrypting stored passwords on load and encrypting them on save.
	/// </summary>
	public class EncryptAndSignBinder : FileOptionsFilterBinder
	{
		#region Private Members
		private const string PSource = "INPUTFILE";
		private const string PDestination = "OUTPUTFILE";
		private const string PResultDataset = "RESULTDATASET";
		private const string PPublicKeyRing = "PUBKEYRINGPATH";
		private const string PSecretKeyRing = "SECKEYRINGPATH";
		private const string PPassphrase = "PASSPHRASE";
		private const string PSymmetricAlgorithm = "SYMMETRICALGO";
		private const string PHashAlgorithm = "HASHALGO";
		private const string PProtectionLevel = "PROTECTION";
		private const string PCompressionAlgorithm = "COMPRESSIONALGO";
		private const string PUseNewFeatures = "USENEWFEATURES";
		private const string PUseOldPackets = "USEOLDPACKETS";
		private const string PArmor = "ARMOR";
		private const string PTextCompatibilityMode = "TEXTLEGACYMODE";
		private const string PTAR = "TAR";
		private const string PSelfExtractable = "SELFEXTRACT";
		private const string PInputText = "INPUTTEXT";
		private const string PAppendExtension = "APPENDEXTENSION";

		private string _Source;
		private string _Destination;
		private string _ResultDataset;
		private string _PublicKeyRing;
		private string _SecretKeyRing;
		private bool _UsePassphrase;
		private string _Passphrase;
		private SymmetricKeyAlgo _SymmetricAlgorithm;
		private HashAlgo _HashAlgorithm;
		private ProtectionLevel _ProtectionLevel;
		private CompressionAlgo _CompressionAlgorithm;
		private bool _UseNewFeatures;
		private bool _UseOldPackets;
		private bool _Armor;
		private bool _TextCompatibilityMode;
		private bool _TAR;
		private bool _InputText;
		private bool _SelfExtractable;
		private string _AppendExtension;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of EncryptAndSignBinder
		/// </summary>
		public EncryptAndSignBinder()
		{
			RecipientsCollection = new ObservableCollection<Recipient>();
			SignersCollection = new ObservableCollection<Signer>();
		}
		#endregion

		#region Properties
		/// <summary>
		/// The INPUTFILE parameter.
		/// </summary>
		public string Source
		{
			get { return _Source; }
			set
			{
				_Source = value;
				RaisePropertyChanged("Source");
			}
		}

		/// <summary>
		/// The OUTPUTFILE parameter.
		/// </summary>
		public string Destination
		{
			get { return _Destination; }
			set
			{
				_Destination = value;
				RaisePropertyChanged("Destination");
			}
		}

		/// <summary>
		/// The RESULTDATASET parameter.
		/// </summary>
		public string ResultDataset
		{
			get { return _ResultDataset; }
			set
			{
				_ResultDataset = value;
				RaisePropertyChanged("ResultDataset");
			}
		}

		/// <summary>
		/// The PUBKEYRINGPATH parameter.
		/// </summary>
		public string PublicKeyRing
		{
			get { return _PublicKeyRing; }
			set
			{
				_PublicKeyRing = value;
				RaisePropertyChanged("PublicKeyRing");
			}
		}

		/// <summary>
		/// The SECKEYRINGPATH parameter.
		/// </summary>
		public string SecretKeyRing
		{
			get { return _SecretKeyRing; }
			set
			{
				_SecretKeyRing = value;
				RaisePropertyChanged("SecretKeyRing");
			}
		}

		/// <summary>
		/// The PASSPHRASE parameter.
		/// </summary>
		public bool UsePassphrase
		{
			get { return _UsePassphrase; }
			set
			{
				_UsePassphrase = value;
				RaisePropertyChanged("UsePassphrase");
			}
		}

		/// <summary>
		/// Unlike the other settings, this raises no change notification, so bound views are not
		/// told when it changes.
		/// </summary>
		public string Passphrase
		{
			get { return _Passphrase; }
			set { _Passphrase = value; }
		}


		public ObservableCollection<Recipient> RecipientsCollection
		{
			get;
			private set;
		}

		public ObservableCollection<Signer> SignersCollection
		{
			get;
			private set;
		}

		/// <summary>
		/// The SYMMETRICALGO parameter.
		/// </summary>
		public SymmetricKeyAlgo SymmetricAlgorithm
		{
			get { return _SymmetricAlgorithm; }
			set
			{
				_SymmetricAlgorithm = value;
				RaisePropertyChanged("SymmetricAlgorithm");
			}
		}

		/// <summary>
		/// The HASHALGO parameter
		/// </summary>
		public HashAlgo HashAlgorithm
		{
			get { return _HashAlgorithm;}
			set
			{
				_HashAlgorithm = value;
				RaisePropertyChanged("HashAlgorithm");
			}
		}

		/// <summary>
		/// The PROTECTION parameter
		/// </summary>
		public ProtectionLevel ProtectionLevel
		{
			get { return _ProtectionLevel; }
			set
			{
				_ProtectionLevel = value;
				RaisePropertyChanged("ProtectionLevel");
			}
		}

		/// <summary>
		/// The COMPRESSIONALGO parameter
		/// </summary>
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
		/// The USENEWFEATURES parameter
		/// </summary>
		public bool UseNewFeatures
		{
			get { return _UseNewFeatures; }
			set
			{
				_UseNewFeatures = value;
				RaisePropertyChanged("UseNewFeatures");
			}
		}

		/// <summary>
		/// The USEOLDPACKETS parameter
		/// </summary>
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
		/// The ARMOR parameter
		/// </summary>
		public bool Armor
		{
			get { return _Armor; }
			set
			{
				_Armor = value;
				RaisePropertyChanged("Armor");
			}
		}

		/// <summary>
		/// The TEXTLEGACYMODE parameter
		/// </summary>
		public bool TextCompatibilityMode
		{
			get { return _TextCompatibilityMode; }
			set
			{
				_TextCompatibilityMode = value;
				RaisePropertyChanged("TextCompatibilityMode");
			}
		}

		/// <summary>
		/// The TAR parameter
		/// </summary>
		public bool TAR
		{
			get { return _TAR; }
			set
			{
				_TAR = value;
				// Raises the event with the parameter key "TAR", which matches the property name
				// here, unlike the quoted names used elsewhere.
				RaisePropertyChanged(PTAR);
			}
		}

		/// <summary>
		/// The INPUTTEXT parameter
		/// </summary>
		public bool InputText
		{
			get { return _InputText; }
			set
			{
				_InputText = value;
				RaisePropertyChanged("InputText");
			}
		}

		/// <summary>
		/// The SELFEXTRACT parameter
		/// </summary>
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
		/// The APPENDEXTENSION parameter.
		/// </summary>
		public string AppendExtension
		{
			get { return _AppendExtension; }
			set
			{
				_AppendExtension = value;
				RaisePropertyChanged("AppendExtension");
			}
		}
		#endregion

		#region Required Properties
		/// <summary>
		/// The INPUTFILE parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RSource
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Source))
					throw new MissingRequiredParameterException(PSource);
				return Source;
			}
		}

		/// <summary>
		/// The OUTPUTFILE parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RDestination
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Destination))
					throw new MissingRequiredParameterException(PDestination);
				return Destination;
			}
		}

		/// <summary>
		/// The PUBKEYRINGPATH parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RPublicKeyRing
		{
			get
			{
				if (string.IsNullOrWhiteSpace(PublicKeyRing))
					throw new MissingRequiredParameterException(PPublicKeyRing);
				return PublicKeyRing;
			}
		}

		/// <summary>
		/// The SECKEYRINGPATH parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RSecretKeyRing
		{
			get
			{
				if (string.IsNullOrWhiteSpace(SecretKeyRing))
					throw new MissingRequiredParameterException(PSecretKeyRing);
				return SecretKeyRing;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Loads the command from the given AML.
		/// </summary>
		/// <param name="p">The command parameters.</param>
		/// <param name="context">The execution context.</param>
		public override void Load(AmlParam p, IContext context)
		{
			base.Load(p, context);
			Source = p.GetString(PSource);
			Destination = p.GetString(PDestination);
			ResultDataset = p.GetString(PResultDataset);
			PublicKeyRing = p.GetString(PPublicKeyRing);
			SecretKeyRing = p.GetString(PSecretKeyRing);
			SymmetricAlgorithm = p.GetEnum<SymmetricKeyAlgo>(PSymmetricAlgorithm, SymmetricKeyAlgo.CAST5);
			HashAlgorithm = p.GetEnum<HashAlgo>(PHashAlgorithm, HashAlgo.Auto);
			ProtectionLevel = p.GetEnum<ProtectionLevel>(PProtectionLevel, ProtectionLevel.Normal);
			CompressionAlgorithm = p.GetEnum<CompressionAlgo>(PCompressionAlgorithm, CompressionAlgo.None);
			// Passphrase use is inferred from the key being present, not stored as its own flag.
			// When the key is absent, UsePassphrase is cleared and Passphrase keeps whatever value
			// it held before.
			if (p.Has(PPassphrase))
			{
				UsePassphrase = true;
				Passphrase = context.Decrypt(p.GetString(PPassphrase));
			}
			else
			{
				UsePassphrase = false;
			}

			// Both collections are cleared first so that loading twice does not append duplicates.
			// Entries with an empty key id are dropped.
			RecipientsCollection.Clear();
			foreach (var recipient in p.GetObjects<Recipient>())
			{
				if (!string.IsNullOrEmpty(recipient.KeyId))
				{
					RecipientsCollection.Add(recipient);
				}
			}

			SignersCollection.Clear();
			foreach (var signer in p.GetObjects<Signer>())
			{
				if (!string.IsNullOrEmpty(signer.KeyId))
				{
					if (!string.IsNullOrEmpty(signer.Password))
					{
						// Stored signer passwords are encrypted. This converts them back to plain
						// text in place, on the same object the list holds.
						signer.Password = context.Decrypt(signer.Password);
					}
					SignersCollection.Add(signer);
				}
			}

			// The defaults here must match the defaults passed to Set in Save, or a round trip
			// would change the value.
			UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
			UseOldPackets = p.GetBoolean(PUseOldPackets);
			Armor = p.GetBoolean(PArmor);
			TextCompatibilityMode = p.GetBoolean(PTextCompatibilityMode, true);
			TAR = p.GetBoolean(PTAR);
			SelfExtractable = p.GetBoolean(PSelfExtractable);
			InputText = p.GetBoolean(PInputText);
			AppendExtension = p.GetString(PAppendExtension);
		}

		/// <summary>
		/// Saves the command using the given AML.
		/// </summary>
		/// <param name="p">The command parameters.</param>
		/// <param name="context">The execution context.</param>
		public override void Save(AmlParam p, IContext context)
		{
			base.Save(p, context);
			p.Set(PSource, Source);
			p.Set(PDestination, Destination);

			if (!string.IsNullOrWhiteSpace(ResultDataset))
			{
				p.Set(PResultDataset, ResultDataset);
			}

			p.Set(PPublicKeyRing, PublicKeyRing);
			p.Set(PSecretKeyRing, SecretKeyRing);

            // When UsePassphrase is false, nothing is written under the passphrase key, so the
            // next Load leaves UsePassphrase unset.
            if (UsePassphrase)
            {
                p.Set(PPassphrase, context.Encrypt(Passphrase));
            }

			// Removes all previously saved objects before recipients and signers are written
			// again. Otherwise stale entries would remain in the parameters.
			p.RemoveObjects();
			if (RecipientsCollection.Count > 0)
			{
				foreach (var recipient in RecipientsCollection)
				{
					if (!string.IsNullOrEmpty(recipient.KeyId))
					{
						p.AddObject(recipient);
					}
				}
			}

			if (SignersCollection.Count > 0)
			{
				foreach (var signer in SignersCollection)
				{
					if (!string.IsNullOrEmpty(signer.KeyId))
					{
						Signer saved = signer;
						if (!string.IsNullOrEmpty(signer.Password))
						{
							// A copy holds the encrypted password, so the live signer keeps its plain
							// password and a second Save does not encrypt it again.
							saved = new Signer { KeyId = signer.KeyId, Password = context.Encrypt(signer.Password) };
						}
						p.AddObject(saved);
					}
				}
			}

			// Each algorithm value is written only when it differs from the default that Load
			// applies, so omitting the key still reloads the same value.
			if (HashAlgorithm != HashAlgo.Auto)
				p.Set(PHashAlgorithm, HashAlgorithm);

			if (SymmetricAlgorithm != SymmetricKeyAlgo.CAST5)
				p.Set(PSymmetricAlgorithm, SymmetricAlgorithm);

			if (ProtectionLevel != ProtectionLevel.Normal)
				p.Set(PProtectionLevel, ProtectionLevel);

			if (CompressionAlgorithm != CompressionAlgo.None)
				p.Set(PCompressionAlgorithm, CompressionAlgorithm);

			p.Set(PUseNewFeatures, UseNewFeatures, true);
			p.Set(PUseOldPackets, UseOldPackets);
			p.Set(PArmor, Armor);
			p.Set(PTextCompatibilityMode, TextCompatibilityMode, true);
			p.Set(PTAR, TAR);
			p.Set(PSelfExtractable, SelfExtractable);
			p.Set(PInputText, InputText);
			if (!string.IsNullOrWhiteSpace(AppendExtension))
			{
				p.Set(PAppendExtension, AppendExtension);
			}
		}


		#endregion
	}
}
