using System;

using AutoMate.Resources.Plugins.Cryptography;


namespace AutoMate.Plugins.Cryptography.Actions
{

    /// <summary>
    /// Enum for specifying encryption mode.
    /// </summary>
    public enum CryptMode
    {
        /// <summary>
        /// KeyContainer mode.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "keycontainer")]
        KeyContainer,

        /// <summary>
        /// KeyFile mode.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "keyfile")]
        KeyFile
    }

    /// <summary>
    /// Enum for specifying encryption algorithm.
    /// </summary>
    public enum Algo
    {
        /// <summary>
        /// Rijndael encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "rijndael")]
        Rijndael,

        /// <summary>
        /// DES encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "des")]
        DES,

        /// <summary>
        /// RC2 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "rc2")]
        RC2,

        /// <summary>
        /// TripleDES encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "tripledes")]
        TripleDES
    }

    /// <summary>
    /// Enum for specifying key size.
    /// </summary>
    public enum KeySize
    {
        /// <summary>
        /// 1024 bit.
        /// </summary>
        Key1024=0,

        /// <summary>
        /// 2048 bit.
        /// </summary>
        Key2048=1,

        /// <summary>
        /// 4096 bit.
        /// </summary>
        Key4096=2,

        /// <summary>
        /// 8192 bit.
        /// </summary>
        Key8192=3
    }

    /// <summary>
    /// Enum for Level.
    /// </summary>
    public enum KeyContainerLevel
    {
        /// <summary>
        /// User level.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "user")]
        User,

        /// <summary>
        /// Machine level.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "machine")]
        Machine
    }

    /// <summary>
    /// Enum for specifying eecryption algorithm(based on the OpenPGP Message Format).
    /// </summary>
    public enum PgpAlgo
    {
        /// <summary>
        /// IDEA encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "idea")]
        IDEA = 1,

        /// <summary>
        /// TripleDES encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "3des")]
        TripleDES = 2,

        /// <summary>
        /// CAST5 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "cast5")]
        CAST5 = 3,

        /// <summary>
        /// Blowfish encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "blowfish")]
        BLOWFISH = 4,

        /// <summary>
        /// AES128 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes128")]
        AES128 = 7,

        /// <summary>
        /// AES192 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes192")]
        AES192 = 8,

        /// <summary>
        /// AES256 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes256")]
        AES256 = 9,

        /// <summary>
        /// Twofish encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "twofish256")]
        TWOFISH256 = 10
    }

    /// <summary>
    /// Enum for specifying digital signature algorithm.
    /// </summary>
    public enum HashAlgo
    {
        /// <summary>
        /// Select Automatically.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "auto")]
        Auto = 0,

        /// <summary>
        /// MD5 hash algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "md5")]
        MD5 = 1,

        /// <summary>
        /// SHA-1 hash algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "sha1")]
        SHA1 = 2,

        /// <summary>
        /// RipeMD160 hash algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "ripemd160")]
        RIPEMD160 = 3,

        /// <summary>
        /// SHA256 hash algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "sha256")]
        SHA256 = 8,

        /// <summary>
        /// SHA384.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "sha384")]
        SHA384 = 9,

        /// <summary>
        /// SHA512.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "sha512")]
        SHA512 = 10,

        /// <summary>
        /// SHA224.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "sha224")]
        SHA224 = 11
    }

    /// <summary>
    /// Enum for specifying symmetric key algorithm.
    /// </summary>
    public enum SymmetricKeyAlgo
    {
        /// <summary>
        /// No encryption(Plain Text).
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "plaintext")]
        PlainText = 0,

        /// <summary>
        /// IDEA encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "idea")]
        IDEA,

        /// <summary>
        /// TripleDES encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "3des")]
        TripleDES,

        /// <summary>
        /// CAST5 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "cast5")]
        CAST5,

        /// <summary>
        /// Blowfish encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "blowfish")]
        BLOWFISH,

        /// <summary>
        /// AES128 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes128")]
        AES128,

        /// <summary>
        /// AES192 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes192")]
        AES192,

        /// <summary>
        /// AES256 encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "aes256")]
        AES256,

        /// <summary>
        /// Twofish encryption algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "twofish256")]
        TWOFISH256
    }

    /// <summary>
    /// Enum for specifying compression algorithm.
    /// </summary>
    public enum CompressionAlgo
    {
        /// <summary>
        /// No compression.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "none")]
        None = 0,

        /// <summary>
        /// ZIP compression algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "zip")]
        Zip = 1,

        /// <summary>
        /// ZLIB compression algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "zlib")]
        Zlib = 2,

        /// <summary>
        /// BZIP2 compression algorithm.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "bzip2")]
        Bzip2 = 3
    }

    /// <summary>
    /// Enum for specifying type of signature.
    /// </summary>
    public enum SignType
    {
        /// <summary>
        /// Clear-signed message.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "clear_text")]
        ClearText = 0,

        /// <summary>
        /// Detached signature in separate file.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "detached")]
        Detached = 1,

        /// <summary>
        /// Non-detached signature(signature packet & message packet).
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "non_detached")]
        NonDetached = 2
    }

    /// <summary>
    /// Enum for specifying the level to protect memory.
    /// </summary>
    public enum  ProtectionLevel
    {
        /// <summary>
        /// Not Protected.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "none")]
        None = 0,

        /// <summary>
        /// Encrypted in memory with a key in the current context.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "low")]
        Low = 1,

        /// <summary>
        /// Encrypted in memory with a key generated by the platform CryptoAPI.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "normal")]
        Normal = 2,

        /// <summary>
        /// Memory region is made non-swappable and excluded from crah/hibernation.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "high")]
        High = 3
    }


    /// <summary>
    /// Specifies Legacy encryption/decryption type.
    /// </summary>
    public enum LegacyEncryptType
    {
        /// <summary>
        /// OpenPGP with passphrase.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "openpgppassphrase")]
        OpenPgpPassphrase = 0,

        /// <summary>
        /// OpenPGP with key.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "openpgpkey")]
        OpenPgpKey = 1,

        /// <summary>
        /// PGP with passphrase.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "pgppassphrase")]
        PgpPassphrase = 2,

        /// <summary>
        /// PGP with key.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "pgpkey")]
        PgpKey = 3,

        /// <summary>
        /// Legacy passphrase encryption.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "passphrase")]
        Passphrase = 4,

        /// <summary>
        /// Legacy key encryption.
        /// </summary>
        [EnumMarkup(ResourceClass = typeof(R), Parameter = "key")]
        Key = 5
    }

    /// <summary>
    /// Enum that represents the error number.
    /// </summary>
    public enum CryptographyErrors
    {
        /// <summary>
        /// Input path is invalid.
        /// </summary>
        InputPathInvalid = 28030,

        /// <summary>
        /// PGP signed is not installed.
        /// </summary>
        PGPNotInstalled = 28031,

        /// <summary>
        /// Key is not found.
        /// </summary>
        KeyNotFound = 28032,

        /// <summary>
        /// Wrong Key.
        /// </summary>
        WrongKey = 28033,

        /// <summary>
        /// Public Key file doesn't exist.
        /// </summary>
        PublicKeyFileNotExist = 28034,

        /// <summary>
        /// Private Key file doesn't exist.
        /// </summary>
        PrivateKeyFileNotExist = 28035,

        /// <summary>
        /// Encryption is failed.
        /// </summary>
        EncryptFailed = 28036,

        /// <summary>
        /// Decryption is failed.
        /// </summary>
        DecryptFailed = 28037,

        /// <summary>
        /// KeyContainer Already Exist.
        /// </summary>
        KeyContainerAlreadyExist = 28038,

        /// <summary>
        /// File Already Exist.
        /// </summary>
        FileAlreadyExist = 28039,

        /// <summary>
        /// File doesn't exist at destination.
        /// </summary>
        FileNotExistAtDestination = 28040,

        /// <summary>
        /// Source file is newer than destination file.
        /// </summary>
        FileNewerThanSource = 28041,

        /// <summary>
        /// Public KeyRing file doesn't exist.
        /// </summary>
        PublicKeyRingFileNotExist = 28043,

        /// <summary>
        /// Secret KeyRing file doesn't exist.
        /// </summary>
        SecretKeyRingFileNotExist = 28044,

        /// <summary>
        /// Decryption is failed.
        /// </summary>
        DecryptFailedPass = 28045,

        /// <summary>
        /// KeyContainer Not Exist.
        /// </summary>
        KeyContainerNotExist = 28028,

        /// <summary>
        /// Files are not found.
        /// </summary>
        FilesNotFound = 28046,

        /// <summary>
        /// Cryptography operation is failed.
        /// </summary>
        CryptographyFailed = 28047,
        /// <summary>
        /// Codes run from 28028 to 28049, with gaps, and are not in numeric order; 28042 is unused,
        /// and KeyContainerNotExist is 28028. Before adding a code, check that its number is not
        /// already taken.
        /// </summary>
        InvalidData = 28048,
        /// <summary>
        /// This is the highest code in use; a new code added after it would take 28050 only if that
        /// number is chosen explicitly, because each member here sets its value by hand.
        /// </summary>
        DecryptAndVerifyFailed = 28049,
    }
}
