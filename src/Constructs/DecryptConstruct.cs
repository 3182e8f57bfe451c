/*
 * Carries the inputs of a plain decrypt run as get/set properties with no logic: paths, a
 * passphrase, key-ring paths, a recipient key list and option flags. Strings and Recipients start
 * as null and the flags as false until they are set.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class DecryptConstruct
    {
        private string sourceLocation;
        public string Source
        {
            get { return sourceLocation; }
            set { sourceLocation = value; }
        }

        private string destinationLocation;
        public string Destination
        {
            get { return destinationLocation; }
            set { destinationLocation = value; }
        }

        /// <summary>
        /// Passphrase and both key-ring paths sit side by side, and nothing here requires any of
        /// them or chooses between them. In PgpClient, decryptC takes only a passphrase, while
        /// decryptP also takes pubkey and prikey.
        /// </summary>
        private string password;
        public string Passphrase
        {
            get { return password; }
            set { password = value; }
        }

        private string publickey;
        public string PublicKeyRing
        {
            get { return publickey; }
            set { publickey = value; }
        }

        private string privatekey;
        public string SecretKeyRing
        {
            get { return privatekey; }
            set { privatekey = value; }
        }

        private List<LegacyKey> recipients;
        public List<LegacyKey> Recipients
        {
            get { return recipients; }
            set { recipients = value; }
        }

        private bool extractTar;
        public bool ExtractTar
        {
            get { return extractTar; }
            set { extractTar = value; }
        }

        private bool useNew;
        public bool UseNewFeatures
        {
            get { return useNew; }
            set { useNew = value; }
        }

        private bool useOld;
        public bool UseOldPackets
        {
            get { return useOld; }
            set { useOld = value; }
        }
    }
}
