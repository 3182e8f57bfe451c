/*
 * Defines the key entry used in the constructs' lists: a key ID and its password, both marked for
 * serialization. Signer adds no members but carries the SerializableClass attribute, which
 * LegacyKey lacks.
 */
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Helpers;

namespace AutoMate.Plugins.Cryptography.Data
{
    public class LegacyKey
    {
        private string keyId;
        [SerializableProperty]
        public string KeyId
        {
            get { return keyId; }
            set { keyId = value; }
        }

        private string password;
        [SerializableProperty]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
    }

    [SerializableClass]
    public class Signer : LegacyKey
    {
    }
}
