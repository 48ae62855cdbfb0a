// Compatibility shim, not part of the product: the .NET 8 members that the licence library (004)
// calls and that net48 under Mono lacks. Each one does the real work with what Mono has or with
// BouncyCastle.Cryptography, so 004's own lines stay as written.
// Mono has no ECDsa implementation: ECDsa.Create() throws there, so a signed key is refused.
using System.Net.Http;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM with a fixed tag size, computed by BouncyCastle's GCM mode.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            _key = (byte[])(key ?? throw new ArgumentNullException(nameof(key))).Clone();
            _tagSize = tagSizeInBytes;
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
        {
            var gcm = Create(true, nonce);
            var output = new byte[gcm.GetOutputSize(plaintext.Length)];
            int n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
            gcm.DoFinal(output, n);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
        {
            var gcm = Create(false, nonce);
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            try
            {
                int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
                gcm.DoFinal(output, n);
            }
            catch (InvalidCipherTextException ex)
            {
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
            }
            output.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
        }

        private GcmBlockCipher Create(bool encrypt, ReadOnlySpan<byte> nonce)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray()));
            return gcm;
        }

        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }

    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
    }

    /// <summary>The ECDsa members added after net48.</summary>
    public static class ECDsaCompat
    {
        public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, ReadOnlySpan<byte> source, out int bytesRead)
        {
            var key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
            var q = key.Q.Normalize();
            int size = (key.Parameters.Curve.FieldSize + 7) / 8;
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = size switch
                {
                    32 => ECCurve.NamedCurves.nistP256,
                    48 => ECCurve.NamedCurves.nistP384,
                    _ => ECCurve.NamedCurves.nistP521,
                },
                Q = new ECPoint
                {
                    X = q.AffineXCoord.GetEncoded(),
                    Y = q.AffineYCoord.GetEncoded(),
                },
            });
            bytesRead = source.Length;
        }

        /// <summary>net48's own VerifyData takes the IEEE P1363 form (r || s), the only format called.</summary>
        public static bool VerifyData(this ECDsa ecdsa, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            => ecdsa.VerifyData(data, signature, hashAlgorithm);
    }
}

namespace System.Net.Http
{
    public static class HttpClientCompat
    {
        /// <summary>The synchronous Send of later .NET: the request sent and waited for.</summary>
        public static HttpResponseMessage Send(this HttpClient client, HttpRequestMessage request)
            => client.SendAsync(request).GetAwaiter().GetResult();
    }
}
