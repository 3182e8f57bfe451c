/*
 * Exposes the native entry points of Encrypt.dll as static extern methods: init and shutdown,
 * passphrase and key-ring encrypt and decrypt, and error lookup. Each call goes straight to the
 * DLL. The class keeps no state and does not check return codes.
 */
using System.Runtime.InteropServices;

namespace AutoMate.Plugins.Cryptography.Client
{
    public class PgpClient
    {
        /// <summary>
        /// Nothing in this class records whether initPGPSDK has run, so any order among initPGPSDK,
        /// the operation calls and shutPGPSDK is left to callers.
        /// </summary>
        [DllImport("Encrypt.dll", EntryPoint = "initPGPSDK")]
        public static extern int initPGPSDK();

        [DllImport("Encrypt.dll", EntryPoint = "shutPGPSDK")]
        public static extern int shutPGPSDK();

        [DllImport("Encrypt.dll", EntryPoint = "encryptC")]
        public static extern int encryptC(string ifile, string ofile, string pass, int algo, int armor, int compress);

        [DllImport("Encrypt.dll", EntryPoint = "encryptP")]
        public static extern int encryptP(string ifile, string ofile, string email, string pubkey, string prikey, int armor, int compress);

        [DllImport("Encrypt.dll", EntryPoint = "decryptCorP")]
        public static extern int decryptCorP(string ifile, string ofile, string pubkey, string prikey);

        [DllImport("Encrypt.dll", EntryPoint = "decryptC")]
        public static extern int decryptC(string ifile, string ofile, string pass);

        [DllImport("Encrypt.dll", EntryPoint = "decryptP")]
        public static extern int decryptP(string ifile, string ofile, string email, string pass, string pubkey, string prikey);

        [DllImport("Encrypt.dll", EntryPoint = "getError")]
        public static extern string getError();
    }
}
