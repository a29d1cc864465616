// Stand-in for the NSec.Cryptography package, whose served builds need .NET 5 and so cannot load on
// .NET Framework 4.8. It holds only what the installer calls: Ed25519 public-key import from a raw
// 32-byte blob and signature verification, the latter handed to BouncyCastle.
using System;
using NSec.Cryptography.Formatting;
using Org.BouncyCastle.Math.EC.Rfc8032;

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
            if (publicKey == null) throw new ArgumentNullException(nameof(publicKey));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (signature == null || signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize)
            {
                return false;
            }
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey.Bytes, 0, data, 0, data.Length);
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
            if (algorithm == null) throw new ArgumentNullException(nameof(algorithm));
            if (format != KeyBlobFormat.RawPublicKey)
            {
                throw new NotSupportedException($"Key blob format {format} is not supported");
            }
            return new PublicKey(RawKeyFormatter.Read(blob, Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize));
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
