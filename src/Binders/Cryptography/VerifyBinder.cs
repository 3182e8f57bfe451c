using System.Collections.ObjectModel;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Actions;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
	/// <summary>
	/// Holds the options of the verify step and moves them to and from the command parameters.
	/// </summary>
	public class VerifyBinder : FileOptionsFilterBinder
	{
		#region Private Members
		private const string PSource = "INPUTFILE";
		private const string PDestination = "OUTPUTFILE";
		private const string PResultDataset = "RESULTDATASET";
		private const string PPublicKeyRing = "PUBKEYRINGPATH";
		private const string PSecretKeyRing = "SECKEYRINGPATH";
		private const string PSignatureFile = "SIGNATUREFILE";
		private const string PSignType = "SIGNTYPE";
		private const string PAutoVerify = "AUTOVERIFY";
		private const string PExtractTARArchive = "TAR";
		private const string PUseNewFeatures = "USENEWFEATURES";
		private const string PUseOldPackets = "USEOLDPACKETS";
		private const string PRemoveExtension = "REMOVEEXTENSION";

		private string _Source;
		private string _Destination;
		private string _ResultDataset;
		private string _PublicKeyRing;
		private string _SecretKeyRing;
		private string _SignatureFile;
		private SignType _SignType;
		private bool _AutoVerify;
		private bool _ExtractTARArchive;
		private bool _UseNewFeatures;
		private bool _UseOldPackets;
		private string _RemoveExtension;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of VerifyBinder
		/// </summary>
		public VerifyBinder()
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
		/// The SIGNATUREFILE parameter.
		/// </summary>
		public string SignatureFile
		{
			get { return _SignatureFile; }
			set
			{
				_SignatureFile = value;
				RaisePropertyChanged("SignatureFile");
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
		/// The AUTOVERIFY parameter.
		/// </summary>
		public bool AutoVerify
		{
			get { return _AutoVerify; }
			set
			{
				_AutoVerify = value;
				RaisePropertyChanged("AutoVerify");
			}
		}

		/// <summary>
		/// The TAR parameter.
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

		/// <summary>
		/// The SIGNATUREFILE parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RSignatureFile
		{
			get
			{
				if (string.IsNullOrWhiteSpace(SignatureFile))
					throw new MissingRequiredParameterException(PSignatureFile);
				return SignatureFile;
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
			SignatureFile = p.GetString(PSignatureFile);
			SignType = p.GetEnum<SignType>(PSignType, SignType.NonDetached);

			// Entries with an empty key id are dropped.
			SignersCollection.Clear();
			foreach (var signer in p.GetObjects<Signer>())
			{
				if (!string.IsNullOrEmpty(signer.KeyId))
				{
					SignersCollection.Add(signer);
				}
			}

			AutoVerify = p.GetBoolean(PAutoVerify, true);
			ExtractTARArchive = p.GetBoolean(PExtractTARArchive);
			UseNewFeatures = p.GetBoolean(PUseNewFeatures, true);
			UseOldPackets = p.GetBoolean(PUseOldPackets);
			RemoveExtension = p.GetString(PRemoveExtension);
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
			p.Set(PSignatureFile, SignatureFile);
			if (SignType != SignType.NonDetached)
				p.Set(PSignType, SignType);
			p.Set(PAutoVerify, AutoVerify, true);
			p.Set(PExtractTARArchive, ExtractTARArchive);
			p.Set(PUseNewFeatures, UseNewFeatures, true);
			p.Set(PUseOldPackets, UseOldPackets);
			if (!string.IsNullOrWhiteSpace(RemoveExtension))
			{
				p.Set(PRemoveExtension, RemoveExtension);
			}

			// Signers are stored only when AutoVerify is off.
			p.RemoveObjects();
			if (!AutoVerify)
			{
				foreach (var signer in SignersCollection)
				{
					if (!string.IsNullOrEmpty(signer.KeyId))
					{
						p.AddObject(signer);
					}
				}
			}
		}
		#endregion
	}
}
