using System;
using System.IO;
using System.Security.Cryptography;

namespace AutoMate.Plugins.Cryptography.Core
{
    /// <summary>
    /// Encrypts and decrypts files with a named symmetric algorithm keyed from a passphrase. The
    /// output holds the random salt, then the ciphertext.
    /// </summary>
    internal class SymmetricPassphrase
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        private static SymmetricAlgorithm Create(string algorithm, Rfc2898DeriveBytes derive)
        {
            // The key and the IV both come from the passphrase and the salt, sized for the
            // algorithm: for example 32 and 16 bytes for Rijndael, 8 and 8 for DES.
            SymmetricAlgorithm sma = SymmetricAlgorithm.Create(algorithm);
            sma.Key = derive.GetBytes(sma.KeySize >> 3);
            sma.IV = derive.GetBytes(sma.BlockSize >> 3);
            return sma;
        }

        public static void EncryptFile(string filename, string ofile, string passphrase, string algorithm)
        {
            byte[] data = File.ReadAllBytes(filename);

            // A fresh salt is made on each call, so encrypting the same input twice gives
            // different output.
            byte[] salt, buffer;
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(passphrase, SaltSize, Iterations))
            using (SymmetricAlgorithm sma = Create(algorithm, derive))
            {
                salt = derive.Salt;
                buffer = sma.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }

            // The layout is salt, then ciphertext, so the data starts at offset 16.
            byte[] content = new byte[salt.Length + buffer.Length];
            Buffer.BlockCopy(salt, 0, content, 0, salt.Length);
            Buffer.BlockCopy(buffer, 0, content, salt.Length, buffer.Length);

            File.WriteAllBytes(ofile, content);
        }

        /// <summary>
        /// A wrong passphrase shows as a CryptographicException on the padding; nothing is written
        /// then.
        /// </summary>
        public static void DecryptFile(string filename, string ofile, string passphrase, string algorithm)
        {
            byte[] input = File.ReadAllBytes(filename);

            byte[] salt = new byte[SaltSize];
            Buffer.BlockCopy(input, 0, salt, 0, salt.Length);

            byte[] data;
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(passphrase, salt, Iterations))
            using (SymmetricAlgorithm sma = Create(algorithm, derive))
            {
                data = sma.CreateDecryptor().TransformFinalBlock(input, salt.Length, input.Length - salt.Length);
            }

            File.WriteAllBytes(ofile, data);
        }
    }
}
