/*
 * Gathers the options for an encrypt run in get/set properties. These cover output shaping (Armor,
 * Compress, CompressionMode, SelfExtract, TARArchive), a passphrase and SymmetricKeyAlgorithm,
 * key-ring paths and Recipients, and a SourceFiles list beside the single Source path. It only
 * stores values. Turning them into the int and string arguments of PgpClient's encrypt entry
 * points is not done here.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class EncryptConstruct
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
        /// Armor and Compress are bools, but PgpClient.encryptC and encryptP take armor and
        /// compress as int, so a conversion is needed before those calls.
        /// </summary>
        private bool armorResult;
        public bool Armor
        {
            get { return armorResult; }
            set { armorResult = value; }
        }

        private bool compressResult;
        public bool Compress
        {
            get { return compressResult; }
            set { compressResult = value; }
        }

        /// <summary>
        /// CompressionMode is stored independently of Compress, and setting one does not change the
        /// other.
        /// </summary>
        private CompressionAlgo compressAlgorithm;
        public CompressionAlgo CompressionMode
        {
            get { return compressAlgorithm; }
            set { compressAlgorithm = value; }
        }

        private bool selfExtract;
        public bool SelfExtract
        {
            get { return selfExtract; }
            set { selfExtract = value; }
        }

        private string password;
        public string Passphrase
        {
            get { return password; }
            set { password = value; }
        }

        private SymmetricKeyAlgo symAlgorithm;
        public SymmetricKeyAlgo SymmetricKeyAlgorithm
        {
            get { return symAlgorithm; }
            set { symAlgorithm = value; }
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

        private bool tararchive;
        public bool TARArchive
        {
            get { return tararchive; }
            set { tararchive = value; }
        }

        /// <summary>
        /// Source and SourceFiles are both kept. Nothing here links them or checks that one is set,
        /// and the setter stores the caller's list reference rather than a copy.
        /// </summary>
        private List<string> sourceFiles;
        public List<string> SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        /// <summary>
        /// These two flags are independent, and both may be set at once.
        /// </summary>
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
