// Stand-in for the agent framework's security library (Torritix.Client.Framework.Security). There is no
// DPAPI and no Windows code signing here: protected bytes are kept as given and verifiers carry their values.
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Torritix.Client.Framework.Security
{
    public sealed class DecryptedBytes
    {
        public DecryptedBytes(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public sealed class SecureByteArray
    {
        private readonly byte[] bytes;

        public SecureByteArray(byte[] bytes)
        {
            this.bytes = (byte[])bytes.Clone();
        }

        public DecryptedBytes ToDecryptedBytes(DataProtectionScope scope)
        {
            return new DecryptedBytes((byte[])bytes.Clone());
        }
    }

    public static class CryptoHelper
    {
        public static byte[] GenerateRandomBytes(int count) => RandomNumberGenerator.GetBytes(count);
    }

    public enum HashType
    {
        Sha1
    }

    public sealed class ThumbprintHashes
    {
        private readonly HashType hashType;
        private readonly HashSet<string> thumbprints = new HashSet<string>();

        public ThumbprintHashes(HashType hashType)
        {
            this.hashType = hashType;
        }

        public void Add(string thumbprint) => thumbprints.Add(thumbprint);
    }
}

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileSigningVerifier
    {
    }
}
