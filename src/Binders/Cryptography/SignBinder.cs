using System.Collections.ObjectModel;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Actions;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
	/// <summary>
	/// Holds the options of the sign step and moves them to and from the command parameters,
	/// decrypting stored signer passwords on load and encrypting them on save.
	/// </summary>
	public class SignBinder : FileOptionsFilterBinder
	{
		#region Private Members
		private const string PSource = "INPUTFILE";
		private const string PDestination = "OUTPUTFILE";
		private const string PResultDataset = "RESULTDATASET";
		private const string PPublicKeyRing = "PUBKEYRINGPATH";
		private const string PSecretKeyRing = "SECKEYRINGPATH";
		private const string PHashAlgorithm = "HASHALGO";
		private const string PCompressionAlgorithm = "COMPRESSIONALGO";
		private const string PArmor = "ARMOR";
		private const string PTextCompatibilityMode = "TEXTLEGACYMODE";
		private const string PTAR = "TAR";
		private const string PSelfExtractable = "SELFEXTRACT";
		private const string PSignType = "SIGNTYPE";
		private const string PUseNewFeatures = "USENEWFEATURES";
		private const string PUseOldPackets = "USEOLDPACKETS";
		private const string PAppendExtension = "APPENDEXTENSION";

		private string _Source;
		private string _Destination;
		private string _ResultDataset;
		private string _PublicKeyRing;
		private string _SecretKeyRing;
		private HashAlgo _HashAlgorithm;
		private CompressionAlgo _CompressionAlgorithm;
		private bool _Armor;
		private bool _TextCompatibilityMode;
		private bool _TAR;
		private bool _SelfExtractable;
		private SignType _SignType;
		private bool _UseNewFeatures;
		private bool _UseOldPackets;
		private string _AppendExtension;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of SignBinder
		/// </summary>
		public SignBinder()
		{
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
		/// The HASHALGO parameter.
		/// </summary>
		public HashAlgo HashAlgorithm
		{
			get { return _HashAlgorithm; }
			set
			{
				_HashAlgorithm = value;
				RaisePropertyChanged("HashAlgorithm");
			}
		}

		/// <summary>
		/// The COMPRESSIONALGO parameter.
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
		/// The ARMOR parameter.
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
		/// The TEXTLEGACYMODE parameter.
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
		/// The TAR parameter.
		/// </summary>
		public bool TAR
		{
			get { return _TAR; }
			set
			{
				_TAR = value;
				RaisePropertyChanged("TAR");
			}
		}

		/// <summary>
		/// The SELFEXTRACT parameter.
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
		/// The SIGNTYPE parameter.
		/// </summary>
		public SignType SignType
		{
			get { return _SignType; }
			set
			{
				_SignType = value;
				RaisePropertyChanged("SignType");
			}
		}

		/// <summary>
		/// The USENEWFEATURES parameter.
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
		/// The USEOLDPACKETS parameter.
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

		public ObservableCollection<Signer> SignersCollection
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
			HashAlgorithm = p.GetEnum<HashAlgo>(PHashAlgorithm, HashAlgo.Auto);
			CompressionAlgorithm = p.GetEnum<CompressionAlgo>(PCompressionAlgorithm, CompressionAlgo.None);
			SignType = p.GetEnum<SignType>(PSignType, SignType.NonDetached);

			// Entries with an empty key id are dropped, and stored passwords are decrypted in place.
			SignersCollection.Clear();
			foreach (var signer in p.GetObjects<Signer>())
			{
				if (!string.IsNullOrEmpty(signer.KeyId))
				{
					if (!string.IsNullOrEmpty(signer.Password))
					{
						signer.Password = context.Decrypt(signer.Password);
					}
					SignersCollection.Add(signer);
				}
			}

			// The defaults here match the defaults Save leaves out.
			UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
			UseOldPackets = p.GetBoolean(PUseOldPackets);
			Armor = p.GetBoolean(PArmor);
			TextCompatibilityMode = p.GetBoolean(PTextCompatibilityMode, true);
			TAR = p.GetBoolean(PTAR);
			SelfExtractable = p.GetBoolean(PSelfExtractable);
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

			// Passwords are stored only through context.Encrypt, on a copy of the signer.
			p.RemoveObjects();
			foreach (var signer in SignersCollection)
			{
				if (!string.IsNullOrEmpty(signer.KeyId))
				{
					Signer saved = signer;
					if (!string.IsNullOrEmpty(signer.Password))
					{
						saved = new Signer { KeyId = signer.KeyId, Password = context.Encrypt(signer.Password) };
					}
					p.AddObject(saved);
				}
			}

			if (HashAlgorithm != HashAlgo.Auto)
				p.Set(PHashAlgorithm, HashAlgorithm);
			if (CompressionAlgorithm != CompressionAlgo.None)
				p.Set(PCompressionAlgorithm, CompressionAlgorithm);
			if (SignType != SignType.NonDetached)
				p.Set(PSignType, SignType);
			p.Set(PUseNewFeatures, UseNewFeatures, true);
			p.Set(PUseOldPackets, UseOldPackets);
			p.Set(PArmor, Armor);
			p.Set(PTextCompatibilityMode, TextCompatibilityMode, true);
			p.Set(PTAR, TAR);
			p.Set(PSelfExtractable, SelfExtractable);
			if (!string.IsNullOrWhiteSpace(AppendExtension))
			{
				p.Set(PAppendExtension, AppendExtension);
			}
		}
		#endregion
	}
}
