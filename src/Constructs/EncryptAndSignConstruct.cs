using System.Collections.Generic;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Data;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    /// <summary>
    /// Settings for the combined encrypt-and-sign step, holding the files to process, the key
    /// rings, the recipient and signer keys, and the packet and format options.
    /// </summary>
    public class EncryptAndSignConstruct
    {
        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the Destination.
        /// </summary>
        /// <value>The destination.</value>
        public string Destination { get; set; }

        /// <summary>
        /// Gets or sets the state of Armor.
        /// </summary>
        /// <value>Armor</value>
        public bool Armor { get; set; }

        /// <summary>
        /// Gets or sets the mode of compression.
        /// </summary>
        /// <value>The compression mode.</value>
        public CompressionAlgo CompressionMode { get; set; }

        /// <summary>
        /// Gets or sets the Passphrase.
        /// </summary>
        /// <value>The Passphrase.</value>
        public string Passphrase { get; set; }

        /// <summary>
        /// Gets or sets the symmetric key algorithm.
        /// </summary>
        /// <value>The symmetric key algorithm.</value>
        public SymmetricKeyAlgo SymmetricKeyAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the hash algorithm.
        /// </summary>
        /// <value>The hash algorithm.</value>
        public HashAlgo HashAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the protection level.
        /// </summary>
        /// <value>The protection level.</value>
        public ProtectionLevel ProtectionLevel { get; set; }

        /// <summary>
        /// Gets or sets the public key ring.
        /// </summary>
        /// <value>The public key ring.</value>
        public string PublicKeyRing { get; set; }

        /// <summary>
        /// Gets or sets the secret key ring.
        /// </summary>
        /// <value>The secret key ring.</value>
        public string SecretKeyRing { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether file is TAR archive.
        /// </summary>
        /// <value><c>true</c> if file is tar archive; otherwise, <c>false</c>.</value>
        public bool TARArchive { get; set; }

        /// <summary>
        /// Gets or sets the source files' paths and extractor paths.
        /// </summary>
        /// <value>The source files.</value>
        public List<string> SourceFiles { get; set; }

        /// <summary>
        /// Gets or sets the recipients.
        /// </summary>
        /// <value>The recipients.</value>
        public List<LegacyKey> Recipients { get; set; }

        /// <summary>
        /// Gets or sets the signers.
        /// </summary>
        /// <value>The signers.</value>
        public List<LegacyKey> Signers { get; set; }

        /// <summary>
        /// Gets or sets the state of self extraction.
        /// </summary>
        /// <value>Self extract</value>
        public bool SelfExtract { get; set; }

        /// <summary>
        /// Gets or sets the state of text compatibility.
        /// </summary>
        /// <value>Text Compatibility Mode</value>
        public bool TextCompatibilityMode { get; set; }

        /// <summary>
        /// Gets or sets the state of use new features.
        /// </summary>
        /// <value>Use New features</value>
        public bool UseNewFeatures { get; set; }

        /// <summary>
        /// Gets or sets the state of use old packets.
        /// </summary>
        /// <value>Use Old packets</value>
        public bool UseOldPackets { get; set; }

        /// <summary>
        /// Gets or sets the state of Text Compatibility.
        /// </summary>
        /// <value>Input Text mode</value>
        public bool InputText { get; set; }
    }
}
