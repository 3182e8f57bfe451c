/*
 * Stores the settings for a decrypt-and-verify run as plain get/set properties: source and
 * destination paths, a passphrase, public and secret key-ring paths, recipient and signer key
 * lists, and option flags. It has the same members as DecryptConstruct plus Signers and
 * AutoVerify. It does no validation or work of its own.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class DecryptAndVerifyConstruct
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

        /// <summary>
        /// The setter keeps the caller's list reference rather than a copy, and the field starts
        /// null. Readers must check for null, and they will see any later changes made to that
        /// list.
        /// </summary>
        private List<LegacyKey> recipients;
        public List<LegacyKey> Recipients
        {
            get { return recipients; }
            set { recipients = value; }
        }

        private List<LegacyKey> signers;
        public List<LegacyKey> Signers
        {
            get { return signers; }
            set { signers = value; }
        }

        private bool autoVerify;
        public bool AutoVerify
        {
            get { return autoVerify; }
            set { autoVerify = value; }
        }

        private bool extractTar;
        public bool ExtractTar
        {
            get { return extractTar; }
            set { extractTar = value; }
        }

        /// <summary>
        /// UseNewFeatures and UseOldPackets are separate flags, and nothing here stops both being
        /// true or both false.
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
