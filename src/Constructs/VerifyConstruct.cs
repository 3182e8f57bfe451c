/*
 * Stores the inputs of a signature check: a source path, an output destination, a separate
 * SignatureFile path, key-ring paths, a Signers list, SignMode, and flags for AutoVerify,
 * ExtractTar and packet format. The backing fields are declared together up front, and each
 * property just reads or writes one of them.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class VerifyConstruct
    {
        private string sourceLocation;
        private string destinationLocation;
        /// <summary>
        /// SignatureFile is kept apart from Source and starts null until set. Nothing here says
        /// whether it may stay empty.
        /// </summary>
        private string signatureLocation;
        private string _publickeyring;
        private string _privatekeyring;
        /// <summary>
        /// Starts null. The Signers setter stores the given list reference, so later changes to
        /// that list are visible through this object.
        /// </summary>
        private List<LegacyKey> _signers;

        private bool useNew;
        private bool useOld;
        private bool autoverify;

        private SignType signType;
        private bool extractTar;

        public string Source
        {
            get { return sourceLocation; }
            set { sourceLocation = value; }
        }

        public string Destination
        {
            get { return destinationLocation; }
            set { destinationLocation = value; }
        }

        public string SignatureFile
        {
            get { return signatureLocation; }
            set { signatureLocation = value; }
        }

        public string PublicKeyRing
        {
            get { return _publickeyring; }
            set { _publickeyring = value; }
        }

        public string SecretKeyRing
        {
            get { return _privatekeyring; }
            set { _privatekeyring = value; }
        }

        public List<LegacyKey> Signers
        {
            get { return _signers; }
            set { _signers = value; }
        }

        public bool UseNewFeatures
        {
            get { return useNew; }
            set { useNew = value; }
        }

        public bool UseOldPackets
        {
            get { return useOld; }
            set { useOld = value; }
        }

        public bool AutoVerify
        {
            get { return autoverify; }
            set { autoverify = value; }
        }

        public SignType SignMode
        {
             get { return signType; }
            set { signType = value; }
        }

        public bool ExtractTar
        {
            get { return extractTar; }
            set { extractTar = value; }
        }
    }
}
