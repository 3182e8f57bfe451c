/*
 * Result row for verification: signature, validity, source and destination, signature file, sign
 * type, and the compression and encryption algorithms, all held as strings.
 */
namespace AutoMate.Plugins.Cryptography.Dataset
{
    public class VerifyDataset
    {
        public string Signature { get; set; }
        public string Validity { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public string SignatureFile { get; set; }
        public string SignType { get; set; }
        public string CompressionAlgorithm { get; set; }
        public string EncryptionAlgorithm { get; set; }
    }
}
