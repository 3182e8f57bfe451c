/*
 * Signer key entry: a serializable LegacyKey subtype that adds no members.
 */
namespace AutoMate.Plugins.Cryptography.Data
{
    [SerializableClass]
    public class Signature : LegacyKey
    {

    }
}
