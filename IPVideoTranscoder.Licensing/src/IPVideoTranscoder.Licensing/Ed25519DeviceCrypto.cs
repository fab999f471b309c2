/*
 * Generates, stores and uses an Ed25519 key kept only as its random seed. BouncyCastle rebuilds
 * the key parameters from that seed on every call, both to derive the public key and to sign.
 * Verification needs only the raw public key.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace IPVideoTranscoder.Licensing;

/// <summary>Ed25519 device key pair kept as its 32-byte private seed.</summary>
internal static class Ed25519DeviceCrypto
{
    public static byte[] CreatePrivateKeySeed() => RandomNumberGenerator.GetBytes(Ed25519PrivateKeyParameters.KeySize);

    /// <summary>
    /// The public key is recomputed from the seed on each call, so callers only need to keep the
    /// seed; the result is the raw encoded key bytes.
    /// </summary>
    public static byte[] ExportPublicKeyRaw(byte[] privateKeySeed) =>
        new Ed25519PrivateKeyParameters(privateKeySeed, 0).GeneratePublicKey().GetEncoded();

    public static byte[] Sign(byte[] privateKeySeed, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKeySeed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        // A signature that does not match the message under this key gives false.
        return verifier.VerifySignature(signature);
    }
}
