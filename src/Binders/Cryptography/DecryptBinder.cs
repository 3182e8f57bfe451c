/*
 * Holds the settings of a decrypt command and moves them between the editor's properties and an
 * AmlParam store. Load reads file paths and key-ring paths, accepts older alternate keys for
 * several settings, and then reads only the fields that belong to the chosen EncryptionType. Save
 * writes back only the fields for that type, skips values that equal Load's defaults, and encrypts
 * secrets through the context before storing them. The R-prefixed getters throw
 * MissingRequiredParameterException when their value is blank. Most setters raise a
 * property-changed event so bound views refresh.
 */
using System.Collections.ObjectModel;
using System.Text;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Actions;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
	public class DecryptBinder : FileOptionsFilterBinder
	{
		#region Private Members

		/// <summary>
		/// AML key names used by Load and Save; the keys of one binder must stay unique.
		/// </summary>
		private const string PSource = "INPUTFILE";
		private const string PDestination = "OUTPUTFILE";
		private const string PResultDataset = "RESULTDATASET";
		private const string PEncryptionType = "ENCRYPTIONTYPE";
		private const string PEncryptAlgo = "ENCRYPTALGO";
		private const string PSymmetricAlgo = "SYMMETRICALGO";
		private const string PPublicKeyRing = "PUBKEYRINGPATH";
		private const string PSecretKeyRing = "SECKEYRINGPATH";
		private const string PEmail = "EMAIL";
		private const string PPassphrase = "PASSPHRASE";
		private const string PUseNewFeatures = "USENEWFEATURES";
		private const string PUseOldPackets = "USEOLDPACKETS";
		private const string PTAR = "TAR";
		/// <summary>
		/// CRYPTUSING is only read: in Load it overrides DECRYPTUSING when present, and Save always
		/// writes DECRYPTUSING.
		/// </summary>
		private const string PLegacyCryptUsing = "CRYPTUSING";
		private const string PCryptUsing = "DECRYPTUSING";
		private const string PKeyContainerName = "KEYCONTAINERNAME";
		private const string PKeyContainerLevel = "KEYCONTAINERLEVEL";
		private const string PPublicKeyFile = "PUBKEYFILE";
		private const string PPrivateKeyFile = "PRIKEYFILE";
		private const string PRemoveExtension = "REMOVEEXTENSION";
		private const string PKeyRingPath = "KEYRINGPATH";
		private const string PLegacyEncryptType = "ENCRYPTTYPE";
		private const string PPassword = "PASSWORD";

		private string _Source;
		private string _Destination;
		private string _ResultDataset;
		private LegacyEncryptType _EncryptionType;
		private Algo _SymmetricAlgorithm;
		private string _PublicKeyRing;
		private string _SecretKeyRing;
		private string _KeyRingPath;
		private string _Email;
		private string _Passphrase;
		private bool _UseNewFeatures;
		private bool _UseOldPackets;
		private bool _ExtractTARArchive;
		private CryptMode _CryptMode;
		private string _KeyContainerName;
		private KeyContainerLevel _KeyContainerLevel;
		private string _PrivateKeyFile;
		private string _RemoveExtension;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of DecryptBinder
		/// </summary>
		public DecryptBinder()
		{
			// Both collections are created once and have private setters, so Load clears
			// RecipientsCollection instead of replacing it and bound views keep the same instance.
			RecipientsCollection = new ObservableCollection<Recipient>();
			KeyContainerNames = new ObservableCollection<string>();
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
		/// The ENCRYPTTYPE parameter.
		/// </summary>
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
		/// The ENCRYPTALGO parameter.
		/// </summary>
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
		/// The KEYRINGPATH parameter.
		/// </summary>
		public string KeyRingPath
		{
			// Only Load reads KEYRINGPATH; Save never writes it and stores the expanded
			// PUBKEYRINGPATH and SECKEYRINGPATH paths instead. The setter raises no change event.
			get { return _KeyRingPath; }
			set { _KeyRingPath = value; }
		}

		/// <summary>
		/// The EMAIL parameter.
		/// </summary>
		public string Email
		{
			get { return _Email; }
			set
			{
				_Email = value;
				RaisePropertyChanged("Email");
			}
		}

		/// <summary>
		/// The PASSPHRASE parameter.
		/// </summary>
		public string Passphrase
		{
			get { return _Passphrase; }
			// Raises no change event, unlike most properties here; Save encrypts the value before
			// storing it.
			set { _Passphrase = value; }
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
		/// The TAR parameter
		/// </summary>
		public bool ExtractTARArchive
		{
			get { return _ExtractTARArchive; }
			set
			{
				_ExtractTARArchive = value;
				RaisePropertyChanged("ExtractTARArchive");
			}
		}

		/// <summary>
		/// The DECRYPTUSING parameter.
		/// </summary>
		public CryptMode CryptMode
		{
			get { return _CryptMode; }
			set
			{
				_CryptMode = value;
				RaisePropertyChanged("CryptMode");
			}
		}

		/// <summary>
		/// The KEYCONTAINERNAME parameter.
		/// </summary>
		public string KeyContainerName
		{
			get { return _KeyContainerName; }
			set
			{
				_KeyContainerName = value;
				RaisePropertyChanged("KeyContainerName");
			}
		}

		/// <summary>
		/// The KEYCONTAINERLEVEL parameter.
		/// </summary>
		public KeyContainerLevel KeyContainerLevel
		{
			get { return _KeyContainerLevel; }
			set
			{
				_KeyContainerLevel = value;
				RaisePropertyChanged("KeyContainerLevel");
			}
		}

		/// <summary>
		/// The PRIKEYFILE parameter.
		/// </summary>
		public string PrivateKeyFile
		{
			get { return _PrivateKeyFile; }
			set
			{
				_PrivateKeyFile = value;
				RaisePropertyChanged("PrivateKeyFile");
			}
		}

		/// <summary>
		/// The REMOVEEXTENSION parameter.
		/// </summary>
		public string RemoveExtension
		{
			get { return _RemoveExtension; }
			set
			{
				_RemoveExtension = value;
				RaisePropertyChanged("RemoveExtension");
			}
		}

		public ObservableCollection<string> KeyContainerNames
		{
			get;
			private set;
		}

		public ObservableCollection<Recipient> RecipientsCollection
		{
			get;
			private set;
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
				// IsNullOrWhiteSpace also rejects a value of only spaces. The exception names the
				// AML key (INPUTFILE), not the property.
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
			// The base class loads its shared options first, before this type's own fields.
			base.Load(p, context);
			Source = p.GetString(PSource);
			Destination = p.GetString(PDestination);
			ResultDataset = p.GetString(PResultDataset);
			PublicKeyRing = p.GetString(PPublicKeyRing);
			SecretKeyRing = p.GetString(PSecretKeyRing);
			// If KEYRINGPATH is set and not blank, it replaces the two ring paths read just above.
			// For example, "Keys" gives "Keys\pubring.pkr" and "Keys\secring.skr". A blank value
			// leaves PUBKEYRINGPATH and SECKEYRINGPATH as read.
			if (p.Has(PKeyRingPath))
			{
				KeyRingPath = p.GetString(PKeyRingPath);
				if (!string.IsNullOrWhiteSpace(KeyRingPath))
				{
					PublicKeyRing = KeyRingPath + "\\pubring.pkr";
					SecretKeyRing = KeyRingPath + "\\secring.skr";
				}
			}

			// The default is OpenPgpPassphrase, and Save leaves out ENCRYPTTYPE for that value, so
			// a missing key round-trips to the same type.
			EncryptionType = p.GetEnum<LegacyEncryptType>(PLegacyEncryptType, LegacyEncryptType.OpenPgpPassphrase);

			// PASSWORD wins over PASSPHRASE, and the chosen value is decrypted through the
			// context. If neither key exists, or the decrypted text is empty, Passphrase is not
			// reset and keeps whatever this instance held before.
			var password = p.Has(PPassword) ? context.Decrypt(p.GetString(PPassword)) : p.Has(PPassphrase) ? context.Decrypt(p.GetString(PPassphrase)) : string.Empty;
			if (!string.IsNullOrEmpty(password)) Passphrase = password;
			RemoveExtension = p.GetString(PRemoveExtension);
			// The DECRYPTUSING value is read first; a CRYPTUSING key, when present, replaces it.
			CryptMode = p.GetEnum<CryptMode>(PCryptUsing, CryptMode.KeyContainer);
			if (p.Has(PLegacyCryptUsing))
			{
				CryptMode = p.GetEnum<CryptMode>(PLegacyCryptUsing, CryptMode.KeyContainer);
			}
			// The same override order applies here: ENCRYPTALGO, when present, replaces
			// SYMMETRICALGO. Both default to Rijndael.
			SymmetricAlgorithm = p.GetEnum<Algo>(PSymmetricAlgo, Algo.Rijndael);
			if (p.Has(PEncryptAlgo))
			{
				SymmetricAlgorithm = p.GetEnum<Algo>(PEncryptAlgo, Algo.Rijndael);
			}
			// The default is User, and Save writes the level only when it is Machine.
			KeyContainerLevel = p.GetEnum<KeyContainerLevel>(PKeyContainerLevel, KeyContainerLevel.User);

			// Clearing first keeps a repeat Load from adding the same recipients twice. Recipients
			// are read only for the two OpenPGP types. For the other types the list stays empty.
			RecipientsCollection.Clear();
			if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase || EncryptionType == LegacyEncryptType.OpenPgpKey)
			{
				foreach (var recipient in p.GetObjects<Recipient>())
				{
					// Recipients with a blank KeyId are dropped. Stored passwords are decrypted in
					// place on the loaded objects, so the live collection holds plain text.
					if (!string.IsNullOrWhiteSpace(recipient.KeyId))
					{
						if (!string.IsNullOrEmpty(recipient.Password))
						{
							recipient.Password = context.Decrypt(recipient.Password);
						}
						RecipientsCollection.Add(recipient);
					}
				}
				// UseNewFeatures defaults to true, which matches the extra true argument that Save
				// passes for this key.
				UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
				UseOldPackets = p.GetBoolean(PUseOldPackets);
				ExtractTARArchive = p.GetBoolean(PTAR);
			}
			else if (EncryptionType == LegacyEncryptType.PgpPassphrase || EncryptionType == LegacyEncryptType.PgpKey)
			{
				// Only the branch for the current type runs. Fields of the other branches, such as
				// KeyContainerName here, keep their earlier values.
				Email = p.GetString(PEmail);

			}
			else
			{
				// This branch covers every type that is neither OpenPGP nor PGP.
				KeyContainerName = p.GetString(PKeyContainerName);
				PrivateKeyFile = p.GetString(PPrivateKeyFile);
			}
		}

		/// <summary>
		/// Saves the command using the given AML.
		/// </summary>
		/// <param name="p">The command parameters.</param>
		/// <param name="context">The execution context.</param>
		public override void Save(AmlParam p, IContext context)
		{
			// The base class saves its shared options before this type writes its own keys.
			base.Save(p, context);
			p.Set(PSource, Source);
			p.Set(PDestination, Destination);

			// The key is written only when ResultDataset has a non-blank value.
			if (!string.IsNullOrWhiteSpace(ResultDataset))
			{
				p.Set(PResultDataset, ResultDataset);
			}

			// Leaving out the default type keeps saved data small; Load restores OpenPgpPassphrase
			// when the key is missing.
			if (EncryptionType != LegacyEncryptType.OpenPgpPassphrase)
				p.Set(PLegacyEncryptType, EncryptionType);

			// This removes all stored objects before recipients are added again, so entries
			// deleted in the editor do not stay in the saved data.
			p.RemoveObjects();
			if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase || EncryptionType == LegacyEncryptType.OpenPgpKey)
			{
				// Passphrase mode stores only the encrypted passphrase. Key mode stores the key
				// rings and the recipients instead.
				if (EncryptionType == LegacyEncryptType.OpenPgpPassphrase)
				{
					if (!string.IsNullOrEmpty(Passphrase)) p.Set(PPassphrase, context.Encrypt(Passphrase));
				}
				else
				{
					p.Set(PPublicKeyRing, PublicKeyRing);
					p.Set(PSecretKeyRing, SecretKeyRing);
					if (RecipientsCollection.Count > 0)
					{
						foreach (var recipient in RecipientsCollection)
						{
							// Recipients with an empty KeyId are skipped, just as Load drops them.
							if (!string.IsNullOrEmpty(recipient.KeyId))
							{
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
				}
				// These three flags are saved for both OpenPGP types.
				p.Set(PUseNewFeatures, UseNewFeatures, true);
				p.Set(PUseOldPackets, UseOldPackets);
				p.Set(PTAR, ExtractTARArchive);
			}
			else if (EncryptionType == LegacyEncryptType.PgpKey || EncryptionType == LegacyEncryptType.PgpPassphrase)
			{
				// PgpKey stores both key rings and the email. Both PGP types store the passphrase
				// when it is not empty.
				if (EncryptionType == LegacyEncryptType.PgpKey)
				{
					p.Set(PPublicKeyRing, PublicKeyRing);
					p.Set(PSecretKeyRing, SecretKeyRing);
					p.Set(PEmail, Email);
				}
				if (!string.IsNullOrEmpty(Passphrase)) p.Set(PPassphrase, context.Encrypt(Passphrase));
			}
			else
			{
				// In Passphrase mode, SYMMETRICALGO is written only when it differs from Rijndael,
				// Load's default.
				if (EncryptionType == LegacyEncryptType.Passphrase)
				{
					if (SymmetricAlgorithm != Algo.Rijndael)
						p.Set(PSymmetricAlgo, SymmetricAlgorithm);
					if (!string.IsNullOrEmpty(Passphrase)) p.Set(PPassphrase, context.Encrypt(Passphrase));
				}
				else
				{
					// KeyContainer is Load's default mode, so DECRYPTUSING is left out here. The
					// container level is written only when it is Machine. Any other mode writes
					// DECRYPTUSING and the private key file.
					if (CryptMode == CryptMode.KeyContainer)
					{
						p.Set(PKeyContainerName, KeyContainerName);
						if (KeyContainerLevel == KeyContainerLevel.Machine)
							p.Set(PKeyContainerLevel, KeyContainerLevel);
					}
					else
					{
						p.Set(PCryptUsing, CryptMode);
						p.Set(PPrivateKeyFile, PrivateKeyFile);
					}
				}
			}
			// The key is written for every encryption type when RemoveExtension is not blank.
			if (!string.IsNullOrWhiteSpace(RemoveExtension))
			{
				p.Set(PRemoveExtension, RemoveExtension);
			}
		}


		#endregion
	}
}
