// Stand-in for the commercial OpenPGP library, written for this project over BouncyCastle:
// the licence call, the string list and the constants the plug-in uses.
namespace SBUtils
{
    /// <summary>Library-wide settings.</summary>
    public static class __Global
    {
        /// <summary>The key last given; the stand-in does no licensing.</summary>
        public static string LicenseKey { get; private set; }

        public static void SetLicenseKey(string key)
        {
            LicenseKey = key;
        }
    }
}

namespace SBStringList
{
    using System.Collections.Generic;

    /// <summary>A plain list of strings.</summary>
    public class TElStringList
    {
        private readonly List<string> items = new List<string>();

        public int Count
        {
            get { return this.items.Count; }
        }

        public string this[int index]
        {
            get { return this.items[index]; }
        }

        public int Add(string value)
        {
            this.items.Add(value);
            return this.items.Count - 1;
        }

        public void Clear()
        {
            this.items.Clear();
        }
    }
}

namespace SBPGPConstants
{
    public enum TSBPGPEncryptionType
    {
        etPublicKey,
        etPassphrase,
        etBoth
    }

    public enum TSBPGPSignatureValidity
    {
        svValid,
        svCorrupted,
        svUnknownAlgorithm,
        svNoKey,
        svUnknown
    }

    public enum TSBPGPProtectionType
    {
        ptNone,
        ptLow,
        ptNormal,
        ptHigh
    }

    public enum TSBPGPSignBufferingMethod
    {
        sbmBufferedSigning
    }

    public enum TSBPGPMemoryConsumptionStrategy
    {
        mcsMinimum
    }

    public enum TSBPGPStubSource
    {
        prgStub
    }
}
