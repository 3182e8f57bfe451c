using System.Collections.ObjectModel;
using System.Text;
using AutoMate.Plugins.Cryptography.Actions;

namespace AutoMate.Plugins.Cryptography.Binders.Cryptography
{
	/// <summary>
	/// Holds the name and scope of the key container to delete.
	/// </summary>
	public class DeleteBinder : GenericBinder
	{
		#region Private Members
		private const string PKeyContainerName = "KEYCONTAINERNAME";
		private const string PKeyContainerLevel = "KEYCONTAINERLEVEL";
		private string _KeyContainerName;
		private KeyContainerLevel _KeyContainerLevel;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of DeleteBinder
		/// </summary>
		public DeleteBinder()
		{
			KeyContainerNames = new ObservableCollection<string>();
		}
		#endregion

		#region Properties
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
		/// Not filled by Load or Save. It is only created empty here.
		/// </summary>
		public ObservableCollection<string> KeyContainerNames
		{
			get;
			private set;
		}

		/// <summary>
		/// The KEYCONTAINERNAME parameter.
		/// </summary>
		/// <exception cref="MissingRequiredParameterException">Thrown when the property is null or empty.</exception>
		public string RKeyContainerName
		{
			get
			{
				if (string.IsNullOrWhiteSpace(KeyContainerName))
					throw new MissingRequiredParameterException(PKeyContainerName);
				return KeyContainerName;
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
			KeyContainerName = p.GetString(PKeyContainerName);
			KeyContainerLevel = p.GetEnum<KeyContainerLevel>(PKeyContainerLevel, KeyContainerLevel.User);
        }

		/// <summary>
		/// Saves the command using the given AML.
		/// </summary>
		/// <param name="p">The command parameters.</param>
		/// <param name="context">The execution context.</param>
		public override void Save(AmlParam p, IContext context)
		{
			base.Save(p, context);
			if (!string.IsNullOrWhiteSpace(KeyContainerName))
				p.Set(PKeyContainerName, KeyContainerName);
			// Only Machine is written, because Load treats a missing key as User.
			if (KeyContainerLevel == KeyContainerLevel.Machine)
				p.Set(PKeyContainerLevel, KeyContainerLevel);
		}
		#endregion
	}
}
