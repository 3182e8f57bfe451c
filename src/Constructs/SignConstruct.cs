/*
 * Stores the options for a signing run as get/set properties with no logic. These cover paths,
 * output shaping (Armor, Compress, CompressionMode, SelfExtract, TARArchive), HashAlgorithm,
 * SignMode, TextCompatibilityMode, key-ring paths and a Signers key list. Unlike EncryptConstruct
 * it has no Passphrase or symmetric algorithm. The only password values it holds are the Password
 * properties of the LegacyKey entries in Signers.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class SignConstruct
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
        /// Armor is a bool here, but PgpClient's entry points take armor as an int.
        /// </summary>
        private bool armorResult;
        public bool Armor
        {
            get { return armorResult; }
            set { armorResult = value; }
        }

        /// <summary>
        /// Compress and CompressionMode are stored separately, and setting CompressionMode does not
        /// turn Compress on.
        /// </summary>
        private bool compressResult;
        public bool Compress
        {
            get { return compressResult; }
            set { compressResult = value; }
        }

        private CompressionAlgo compressAlgorithm;
        public CompressionAlgo CompressionMode
        {
            get { return compressAlgorithm; }
            set { compressAlgorithm = value; }
        }

        private HashAlgo hashAlgorithm;
        public HashAlgo HashAlgorithm
        {
            get { return hashAlgorithm; }
            set { hashAlgorithm = value; }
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

        /// <summary>
        /// Signers starts null, and the setter keeps the caller's list rather than a copy, so later
        /// edits to that list show up here.
        /// </summary>
        private List<LegacyKey> signers;
        public List<LegacyKey> Signers
        {
            get { return signers; }
            set { signers = value; }
        }

        private bool tarArchive;
        public bool TARArchive
        {
            get { return tarArchive; }
            set { tarArchive = value; }
        }

        /// <summary>
        /// SourceFiles sits beside the single Source path. Nothing here checks which one is filled
        /// or keeps them consistent with TARArchive.
        /// </summary>
        private List<string> sourceFiles;
        public List<string> SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        private bool selfExtract;
        public bool SelfExtract
        {
            get { return selfExtract; }
            set { selfExtract = value; }
        }

        private bool textCompatMode;
        public bool TextCompatibilityMode
        {
            get { return textCompatMode; }
            set { textCompatMode = value; }
        }

        private SignType signType;
        public SignType SignMode
        {
            get { return signType; }
            set { signType = value; }
        }

        /// <summary>
        /// These flags are independent, and both may be true together.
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
