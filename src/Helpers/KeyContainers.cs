using System.Security.Cryptography;
using AutoMate.Plugins.Cryptography.Actions;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Helpers
{
    /// <summary>
    /// RSA key containers by name and level: the Machine level uses the machine key store, the
    /// User level the user's.
    /// </summary>
    public static class KeyContainers
    {
        /// <summary>
        /// The provider parameters of the container at its level.
        /// </summary>
        public static CspParameters Parameters(string name, KeyContainerLevel level)
        {
            var parameters = new CspParameters { KeyContainerName = name };
            if (level == KeyContainerLevel.Machine) parameters.Flags |= CspProviderFlags.UseMachineKeyStore;
            return parameters;
        }

        /// <summary>
        /// Whether the container is there: opening it with UseExistingKey raises when it is not.
        /// </summary>
        public static bool Exists(string name, KeyContainerLevel level)
        {
            var parameters = Parameters(name, level);
            parameters.Flags |= CspProviderFlags.UseExistingKey;
            try
            {
                using (new RSACryptoServiceProvider(parameters)) return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// The container's RSA key. When the container is absent, create makes it with a new key;
        /// otherwise KeyContainerNotExist is raised.
        /// </summary>
        public static RSACryptoServiceProvider Open(string name, KeyContainerLevel level, bool create)
        {
            if (!create && !Exists(name, level))
                throw new ActivityException(CryptographyErrors.KeyContainerNotExist, R.ErrorKeyContainerNotExist);
            // Persisting keeps a key generated into an empty container.
            return new RSACryptoServiceProvider(Parameters(name, level)) { PersistKeyInCsp = true };
        }
    }
}
