// Stand-in for the commercial OpenPGP library, written for this project over BouncyCastle:
// key rings and keys, read from files as gpg --export and --export-secret-keys write them.
namespace SBPGPKeys
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using SBPGP;

    /// <summary>Any public key: a primary key with its subkeys.</summary>
    public class TElPGPCustomPublicKey
    {
        internal readonly List<PgpPublicKey> Keys;

        internal TElPGPCustomPublicKey(IEnumerable<PgpPublicKey> keys)
        {
            this.Keys = keys.ToList();
        }

        internal PgpPublicKey Find(long keyId)
        {
            return this.Keys.FirstOrDefault(k => k.KeyId == keyId);
        }

        /// <summary>The key to encrypt to: a valid encryption subkey, else the primary key.</summary>
        internal PgpPublicKey EncryptionKey()
        {
            PgpPublicKey key = this.Keys.Skip(1).LastOrDefault(k => KeyIds.Usable(k, 0x0C));
            key = key ?? (KeyIds.Usable(this.Keys[0], 0x0C) ? this.Keys[0] : null);
            if (key == null)
            {
                throw new EElPGPError("The key " + this.Keys[0].KeyId.ToString("X16") + " has no encryption key.");
            }

            return key;
        }
    }

    /// <summary>A public key with its user IDs.</summary>
    public class TElPGPPublicKey : TElPGPCustomPublicKey
    {
        private readonly List<TElPGPUserID> userIds;

        internal TElPGPPublicKey(IEnumerable<PgpPublicKey> keys) : base(keys)
        {
            this.userIds = this.Keys[0].GetUserIds().Select(u => new TElPGPUserID { Name = u }).ToList();
        }

        public int UserIDCount
        {
            get { return this.userIds.Count; }
        }

        public TElPGPUserID get_UserIDs(int index)
        {
            return this.userIds[index];
        }

        /// <summary>True when a user ID's address (in angle brackets, or the whole ID) is the given one.</summary>
        internal bool HasAddress(string address)
        {
            return this.userIds.Any(id =>
            {
                int open = id.Name.LastIndexOf('<'), close = id.Name.LastIndexOf('>');
                string mail = open >= 0 && close > open ? id.Name.Substring(open + 1, close - open - 1) : id.Name;
                return string.Equals(mail.Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    public class TElPGPUserID
    {
        /// <summary>The whole user ID, e.g. "Alice &lt;alice@example.com&gt;".</summary>
        public string Name { get; internal set; }
    }

    /// <summary>A secret key or subkey, unlocked with its passphrase when used.</summary>
    public class TElPGPCustomSecretKey
    {
        internal readonly PgpSecretKey Key;
        private readonly TElPGPSecretKey owner;

        internal TElPGPCustomSecretKey(PgpSecretKey key, TElPGPSecretKey owner)
        {
            this.Key = key;
            this.owner = owner;
        }

        /// <summary>Unlocks the key; a subkey without one uses its primary key's.</summary>
        public string Passphrase { get; set; }

        /// <summary>Decrypts the private key; a wrong passphrase raises EElPGPBadPassphraseError.</summary>
        internal PgpPrivateKey Unlock()
        {
            try
            {
                string passphrase = this.Passphrase ?? (this.owner == null ? null : this.owner.Passphrase);
                return this.Key.ExtractPrivateKeyUtf8((passphrase ?? string.Empty).ToCharArray());
            }
            catch (PgpException e)
            {
                throw new EElPGPBadPassphraseError("Wrong passphrase for key " + this.Key.KeyId.ToString("X16") + ".", e);
            }
        }
    }

    public class TElPGPSecretSubkey : TElPGPCustomSecretKey
    {
        internal TElPGPSecretSubkey(PgpSecretKey key, TElPGPSecretKey owner) : base(key, owner)
        {
        }
    }

    /// <summary>A secret primary key with its subkeys and its public part.</summary>
    public class TElPGPSecretKey : TElPGPCustomSecretKey
    {
        private readonly List<TElPGPSecretSubkey> subkeys;

        internal TElPGPSecretKey(PgpSecretKeyRing ring) : base(ring.GetSecretKey(), null)
        {
            this.subkeys = ring.GetSecretKeys().Skip(1).Select(k => new TElPGPSecretSubkey(k, this)).ToList();
            this.PublicKey = new TElPGPPublicKey(ring.GetPublicKeys());
        }

        internal TElPGPPublicKey PublicKey { get; set; }

        public int SubkeyCount
        {
            get { return this.subkeys.Count; }
        }

        public TElPGPSecretSubkey get_Subkeys(int index)
        {
            return this.subkeys[index];
        }

        internal TElPGPCustomSecretKey Find(long keyId)
        {
            return this.Key.KeyId == keyId ? this : (TElPGPCustomSecretKey)this.subkeys.FirstOrDefault(k => k.Key.KeyId == keyId);
        }

        /// <summary>The key that signs: the primary key if it may, else a signing subkey.</summary>
        internal TElPGPCustomSecretKey SigningKey()
        {
            TElPGPCustomSecretKey key = new TElPGPCustomSecretKey[] { this }.Concat(this.subkeys)
                .FirstOrDefault(k => KeyIds.Usable(k.Key.PublicKey, 0x02));
            if (key == null)
            {
                throw new EElPGPNoSecretKeyError("The key " + this.Key.KeyId.ToString("X16") + " has no signing key.");
            }

            return key;
        }
    }

    /// <summary>A set of public and secret keys.</summary>
    public class TElPGPKeyring : IDisposable
    {
        internal readonly List<TElPGPPublicKey> PublicKeys = new List<TElPGPPublicKey>();
        internal readonly List<TElPGPSecretKey> SecretKeys = new List<TElPGPSecretKey>();

        public int PublicCount
        {
            get { return this.PublicKeys.Count; }
        }

        /// <summary>Loads a public and a secret ring, binary or armored. A secret key's public part joins the
        /// public keys too.</summary>
        public void Load(string publicKeysFile, string secretKeysFile, bool clear)
        {
            this.Read(publicKeysFile);
            if (secretKeysFile != publicKeysFile)
            {
                this.Read(secretKeysFile);
            }
        }

        public TElPGPPublicKey get_PublicKeys(int index)
        {
            return this.PublicKeys[index];
        }

        public TElPGPSecretKey get_SecretKeys(int index)
        {
            return this.SecretKeys[index];
        }

        public void AddPublicKey(TElPGPPublicKey key)
        {
            this.PublicKeys.Add(key);
        }

        public void AddSecretKey(TElPGPSecretKey key)
        {
            this.SecretKeys.Add(key);
        }

        public int FindPublicKeyByEmailAddress(string address, int startIndex)
        {
            return this.PublicKeys.FindIndex(startIndex, k => k.HasAddress(address));
        }

        public int FindSecretKeyByEmailAddress(string address, int startIndex)
        {
            return this.SecretKeys.FindIndex(startIndex, k => k.PublicKey.HasAddress(address));
        }

        /// <summary>Finds the public key whose primary key or a subkey has the 8-byte ID; key is set to it, or to null.</summary>
        public int FindPublicKeyByID(byte[] keyID, ref TElPGPCustomPublicKey key, int startIndex)
        {
            long id = KeyIds.ToLong(keyID);
            int index = this.PublicKeys.FindIndex(startIndex, k => k.Find(id) != null);
            key = index < 0 ? null : this.PublicKeys[index];
            return index;
        }

        public void Dispose()
        {
            this.PublicKeys.Clear();
            this.SecretKeys.Clear();
        }

        internal PgpPublicKey FindPublic(long keyId)
        {
            return this.PublicKeys.Select(k => k.Find(keyId)).FirstOrDefault(k => k != null);
        }

        internal TElPGPCustomSecretKey FindSecret(long keyId)
        {
            return this.SecretKeys.Select(k => k.Find(keyId)).FirstOrDefault(k => k != null);
        }

        private void Read(string path)
        {
            using (Stream file = File.OpenRead(path))
            {
                PgpObjectFactory factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(file));
                for (PgpObject item = factory.NextPgpObject(); item != null; item = factory.NextPgpObject())
                {
                    if (item is PgpPublicKeyRing)
                    {
                        this.AddLoaded(new TElPGPPublicKey(((PgpPublicKeyRing)item).GetPublicKeys()));
                    }
                    else if (item is PgpSecretKeyRing)
                    {
                        TElPGPSecretKey secret = new TElPGPSecretKey((PgpSecretKeyRing)item);
                        if (this.SecretKeys.All(k => k.Key.KeyId != secret.Key.KeyId))
                        {
                            this.SecretKeys.Add(secret);
                            secret.PublicKey = this.AddLoaded(secret.PublicKey);
                        }
                    }
                }
            }
        }

        /// <summary>Adds a loaded public key unless one with its primary key ID is there; returns the one held.</summary>
        private TElPGPPublicKey AddLoaded(TElPGPPublicKey key)
        {
            TElPGPPublicKey held = this.PublicKeys.FirstOrDefault(k => k.Keys[0].KeyId == key.Keys[0].KeyId);
            if (held == null)
            {
                this.PublicKeys.Add(key);
            }

            return held ?? key;
        }
    }

    /// <summary>Key ID conversions and key usage checks.</summary>
    internal static class KeyIds
    {
        internal static byte[] ToBytes(long id)
        {
            return Enumerable.Range(0, 8).Select(i => (byte)(id >> (56 - 8 * i))).ToArray();
        }

        internal static long ToLong(byte[] bytes)
        {
            return bytes.Aggregate(0L, (id, b) => (id << 8) | b);
        }

        /// <summary>True when the key is neither revoked nor expired and its key flags allow the usage (0x02 sign,
        /// 0x0C encrypt); without key flags, when its algorithm does.</summary>
        internal static bool Usable(PgpPublicKey key, int usage)
        {
            long valid = key.GetValidSeconds();
            if (key.IsRevoked() || (valid > 0 && key.CreationTime.AddSeconds(valid) < DateTime.UtcNow))
            {
                return false;
            }

            PublicKeyAlgorithmTag algorithm = key.Algorithm;
            bool fits = usage == 0x0C ? key.IsEncryptionKey : algorithm != PublicKeyAlgorithmTag.ElGamalEncrypt
                && algorithm != PublicKeyAlgorithmTag.ECDH && algorithm != PublicKeyAlgorithmTag.RsaEncrypt;
            PgpSignature binding = key.GetSignatures().FirstOrDefault(s => s.HasSubpackets
                && (key.IsMasterKey ? s.IsCertification() || s.SignatureType == PgpSignature.DirectKey : s.SignatureType == PgpSignature.SubkeyBinding)
                && s.GetHashedSubPackets().HasSubpacket(SignatureSubpacketTag.KeyFlags));
            return fits && (binding == null || (binding.GetHashedSubPackets().GetKeyFlags() & usage) != 0);
        }
    }
}
