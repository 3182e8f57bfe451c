/*
 * Encrypts and decrypts files with RSA, which wraps a fresh symmetric session key. Encryption
 * writes the RSA key-exchange blob of the session key, then the IV, then the symmetric ciphertext.
 * Decryption reads the same layout back, using the RSA key size to find where the blob ends. Keys
 * come either from an XML key file or from an RSA object copied through its XML form. A missing
 * key file or input file makes the file methods return without writing anything.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Plugins.Cryptography.Core
{
    internal class AssemetricRSA
    {
        /// <summary>
        /// Returns null when the file is missing, and the callers then return without writing.
        /// </summary>
        private static byte[] ReadFile(string filename)
        {
            if (!File.Exists(filename)) return null;
            byte[] data;
            using (FileStream fs = File.OpenRead(filename))
            {
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
            }
            return data;
        }

        private static string ReadTextFile(string filename)
        {
            var data = ReadFile(filename);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// The old file is deleted first because OpenWrite does not truncate, so a shorter output
        /// would otherwise keep the tail of the old bytes.
        /// </summary>
        private static void WriteFile(string filename, byte[] content)
        {
            if (File.Exists(filename)) File.Delete(filename);
            using (FileStream fs = File.OpenWrite(filename))
            {
                fs.Write(content, 0, content.Length);
                fs.Close();
            }
        }

        private static void WriteFile(string filename, string content)
        {
            var text = Encoding.UTF8.GetBytes(content);
            WriteFile(filename, text);
        }

        /// <summary>
        /// The file holds the key as the XML from ToXmlString; public parameters are enough to
        /// encrypt, but decrypting also needs the private ones.
        /// </summary>
        private static RSA ReadKeypair(String filename)
        {
            if (!File.Exists(filename)) return null;

            string xml = ReadTextFile(filename);

            RSA rsa = RSA.Create();
            rsa.FromXmlString(xml);
            return rsa;
        }

        private static byte[] Encrypt(RSA rsa, byte[] input)
        {
            // SymmetricAlgorithm.Create makes a default algorithm instance with a random key and
            // IV on each call, so every file gets its own session key.
            SymmetricAlgorithm sma = SymmetricAlgorithm.Create();
            ICryptoTransform ict = sma.CreateEncryptor();

            byte[] buffer = ict.TransformFinalBlock(input, 0, input.Length);

            RSAPKCS1KeyExchangeFormatter fmt = new RSAPKCS1KeyExchangeFormatter(rsa);
            byte[] ekey = fmt.CreateKeyExchange(sma.Key);

            // For a 2048-bit key the blob is 256 bytes, so with a 16-byte IV the ciphertext starts
            // at byte 272.
            byte[] content = new byte[ekey.Length + sma.IV.Length + buffer.Length];
            Buffer.BlockCopy(ekey, 0, content, 0, ekey.Length);
            Buffer.BlockCopy(sma.IV, 0, content, ekey.Length, sma.IV.Length);
            Buffer.BlockCopy(buffer, 0, content, ekey.Length + sma.IV.Length, buffer.Length);

            return content;
        }

        public static void EncryptFile(string filename, string ofile, String keyfile)
        {
            RSA rsa = ReadKeypair(keyfile);
            if (rsa == null) return;

            var data = ReadFile(filename);
            if (data == null) return;

            var buffer = Encrypt(rsa, data);

            WriteFile(ofile, buffer);
        }

        public static void EncryptFile(string filename, string ofile, RSA rsaKey)
        {
            RSA rsa = RSA.Create();
            // Only the public parameters are copied, which is all that encryption needs.
            var xml = rsaKey.ToXmlString(false);
            rsa.FromXmlString(xml);

            if (rsa == null) return;

            var data = ReadFile(filename);
            if (data == null) return;

            var buffer = Encrypt(rsa, data);

            WriteFile(ofile, buffer);
        }

        private static byte[] Decrypt(RSA rsa, byte[] input)
        {
            SymmetricAlgorithm sma = SymmetricAlgorithm.Create();

            // KeySize >> 3 is the blob length in bytes, for example 2048 >> 3 = 256, so a file
            // only lines up with a key of the same size as the one that wrote it.
            byte[] key = new byte[rsa.KeySize >> 3];
            Buffer.BlockCopy(input, 0, key, 0, key.Length);

            RSAPKCS1KeyExchangeDeformatter def =
                new RSAPKCS1KeyExchangeDeformatter(rsa);
            byte[] sessionKey = def.DecryptKeyExchange(key);

            // This instance is used only for its IV length, so it must be the same default
            // algorithm that was used at encryption.
            byte[] iv = new byte[sma.IV.Length];
            Buffer.BlockCopy(input, key.Length, iv, 0, iv.Length);

            ICryptoTransform ict = sma.CreateDecryptor(sessionKey, iv);

            byte[] data = ict.TransformFinalBlock(input, key.Length + iv.Length,
                input.Length - (key.Length + iv.Length));

            return data;
        }

        public static void DecryptFile(string filename, string ofile, String keyfile)
        {
            RSA rsa = ReadKeypair(keyfile);
            if (rsa == null) return;

            var data = ReadFile(filename);
            if (data == null) return;

            var buffer = Decrypt(rsa, data);

            WriteFile(ofile, buffer);
        }

        public static void DecryptFile(string filename, string ofile, RSA rsaKey)
        {
            RSA rsa = RSA.Create();
            // The private parameters are exported here, and the key must hold them for
            // DecryptKeyExchange to work.
            var xml = rsaKey.ToXmlString(true);
            rsa.FromXmlString(xml);

            if (rsa == null) return;

            var data = ReadFile(filename);
            if (data == null) return;

            var buffer = Decrypt(rsa, data);

            WriteFile(ofile, buffer);
        }
    }
}
