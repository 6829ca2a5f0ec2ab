// Stands in for Chaos.NaCl, which no package registry here serves: only the Ed25519 check that
// Program calls, handed on to BouncyCastle's Ed25519.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Chaos.NaCl
{
    /// <summary>
    /// A signature that is not 64 bytes gives false here, where Chaos.NaCl throws
    /// ArgumentException.
    /// </summary>
    public static class Ed25519
    {
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
    }
}
