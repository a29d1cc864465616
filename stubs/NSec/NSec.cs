// Stand-in for the NSec.Cryptography package, whose served builds need .NET 5 and so cannot load on
// .NET Framework 4.8. It holds only what the installer calls: Ed25519 public-key import from a raw
// 32-byte blob and signature verification, the latter handed to BouncyCastle.
using System;
using NSec.Cryptography.Formatting;
using BcEd25519 = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

namespace NSec.Cryptography
{
    public enum KeyBlobFormat
    {
        RawPublicKey,
    }

    public sealed class SignatureAlgorithm
    {
        public static SignatureAlgorithm Ed25519 { get; } = new SignatureAlgorithm();

        private SignatureAlgorithm() { }

        public bool Verify(PublicKey publicKey, byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != BcEd25519.SignatureSize)
            {
                return false;
            }
            return BcEd25519.Verify(signature, 0, publicKey.Bytes, 0, data, 0, data.Length);
        }
    }

    public sealed class PublicKey
    {
        internal byte[] Bytes { get; }

        private PublicKey(byte[] bytes)
        {
            Bytes = bytes;
        }

        public static PublicKey Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format)
        {
            if (format != KeyBlobFormat.RawPublicKey)
            {
                throw new NotSupportedException($"Key blob format {format} is not supported");
            }
            return new PublicKey(RawKeyFormatter.Read(blob, BcEd25519.PublicKeySize));
        }
    }
}

namespace NSec.Cryptography.Formatting
{
    /// <summary>
    /// A raw key blob is the key bytes alone, with no header, so its length must be the key size.
    /// </summary>
    public static class RawKeyFormatter
    {
        public static byte[] Read(byte[] blob, int keySize)
        {
            if (blob == null || blob.Length != keySize)
            {
                throw new FormatException($"A raw key blob must be {keySize} bytes");
            }
            return (byte[])blob.Clone();
        }
    }
}
