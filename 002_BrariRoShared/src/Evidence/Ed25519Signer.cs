/*
 * Implements Ed25519 key generation and signing directly, using BigInteger arithmetic on affine
 * Edwards curve points, and hands verification and JSON canonicalization to Ed25519Core. Static
 * fields hold the field prime Q = 2^255 - 19, the group order L, the curve constant D, a square
 * root of -1 named I, and the base point B, which the static constructor derives before any method
 * runs. Key generation and signing both hash the 32-byte seed with SHA-512 and clamp its first
 * half into the secret scalar. A given seed therefore always maps to the same scalar and public
 * key.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Numerics;
using Failsafe.Licensing.Verify;

namespace BrariRo.Shared.Evidence
{
    public static class Ed25519Signer
    {
        // Curve25519 / Ed25519 Constants
        private static readonly BigInteger Q = (BigInteger.One << 255) - 19;
        /// <summary>
        /// L is 2^252 plus the parsed constant; every scalar here (r, the challenge and S) is
        /// reduced modulo L.
        /// </summary>
        private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// Computes -121665/121666 modulo Q, doing the division through Inv.
        /// </summary>
        private static readonly BigInteger D = Mod(-121665 * Inv(121666, Q), Q);
        private static readonly BigInteger I = BigInteger.ModPow(2, (Q - 1) / 4, Q);
        private static readonly (BigInteger x, BigInteger y) B;

        /// <summary>
        /// B's x coordinate needs XRecover, which reads D and I; static field initializers run in
        /// textual order before this body, so both are ready here.
        /// </summary>
        static Ed25519Signer()
        {
            var by = Mod(4 * Inv(5, Q), Q);
            var bx = XRecover(by);
            B = (bx, by);
        }

        private static BigInteger Mod(BigInteger a, BigInteger m)
        {
            // C# % keeps the sign of the dividend, so -3 % 7 is -3; adding m gives 4, which keeps
            // every result in 0..m-1.
            var res = a % m;
            return res < 0 ? res + m : res;
        }

        private static BigInteger Inv(BigInteger x, BigInteger m)
        {
            // Uses the Fermat inverse x^(m-2) mod m, which holds because m is prime here; an input
            // of 0 yields 0.
            return BigInteger.ModPow(Mod(x, m), m - 2, m);
        }

        private static BigInteger XRecover(BigInteger y)
        {
            // Solves the curve equation for x^2 = (y^2 - 1) / (D*y^2 + 1).
            var xxFrac = Mod((y * y - 1) * Inv(D * y * y + 1, Q), Q);
            var x = BigInteger.ModPow(xxFrac, (Q + 3) / 8, Q);
            if (Mod(x * x - xxFrac, Q) != 0)
            {
                x = Mod(x * I, Q);
            }
            // Of the two roots x and Q - x, the even one is kept, so B's x coordinate is even.
            if (x % 2 != 0)
            {
                x = Q - x;
            }
            return x;
        }

        /// <summary>
        /// Edwards addition with a = -1: x3 = (x1y2 + y1x2) / (1 + Dx1x2y1y2) and y3 = (y1y2 +
        /// x1x2) / (1 - Dx1x2y1y2); each call performs two modular inversions.
        /// </summary>
        private static (BigInteger, BigInteger) EdwardsAdd((BigInteger x, BigInteger y) p1, (BigInteger x, BigInteger y) p2)
        {
            var x1 = p1.x; var y1 = p1.y;
            var x2 = p2.x; var y2 = p2.y;
            var num1 = Mod(x1 * y2 + y1 * x2, Q);
            var den1 = Mod(1 + D * x1 * x2 * y1 * y2, Q);
            var num2 = Mod(y1 * y2 + x1 * x2, Q);
            var den2 = Mod(1 - D * x1 * x2 * y1 * y2, Q);

            var x = Mod(num1 * Inv(den1, Q), Q);
            var y = Mod(num2 * Inv(den2, Q), Q);
            return (x, y);
        }

        private static (BigInteger, BigInteger) EdwardsDouble((BigInteger x, BigInteger y) p)
        {
            return EdwardsAdd(p, p);
        }

        /// <summary>
        /// Recursive double-and-add. For e = 6 it calls itself on (2P, 3), then on (4P, 1), then on
        /// (8P, 0) = (0, 1), which gives 4P, then 2P + 4P = 6P; the recursion depth equals the bit
        /// length of e, about 255 for a clamped scalar.
        /// </summary>
        private static (BigInteger, BigInteger) ScalarMult((BigInteger x, BigInteger y) p, BigInteger e)
        {
            if (e == 0)
            {
                // (0, 1) is the neutral point, so adding it changes nothing.
                return (0, 1);
            }
            var q = ScalarMult(EdwardsDouble(p), e / 2);
            if (!e.IsEven)
            {
                return EdwardsAdd(p, q);
            }
            return q;
        }

        private static byte[] EncodePoint((BigInteger x, BigInteger y) p)
        {
            // Because y < Q, it fits in 32 little-endian bytes with the top bit clear, and that
            // top bit then carries the parity of x.
            var b = p.y.ToByteArray();
            var bytes = new byte[32];
            Array.Copy(b, bytes, Math.Min(b.Length, 32));
            if (p.x % 2 != 0)
            {
                bytes[31] |= 0x80;
            }
            return bytes;
        }

        public static (byte[] PublicKey, byte[] Seed) GenerateKeyPair()
        {
            var seed = new byte[32];
            RandomNumberGenerator.Fill(seed);

            var hash = SHA512.HashData(seed);
            var aBytes = new byte[32];
            Array.Copy(hash, 0, aBytes, 0, 32);
            // Clamping clears the low three bits (making the scalar a multiple of 8), clears bit
            // 255 and sets bit 254.
            aBytes[0] &= 248;
            aBytes[31] &= 127;
            aBytes[31] |= 64;

            // The 33rd byte stays zero, so BigInteger reads the little-endian value as
            // non-negative.
            var aBytesSign = new byte[33];
            Array.Copy(aBytes, aBytesSign, 32);
            var a = new BigInteger(aBytesSign);

            var publicKeyPoint = ScalarMult(B, a);
            var publicKey = EncodePoint(publicKeyPoint);

            return (publicKey, seed);
        }

        public static byte[] Sign(byte[] seed, byte[] publicKey, byte[] message)
        {
            var hash = SHA512.HashData(seed);
            var aBytes = new byte[32];
            Array.Copy(hash, 0, aBytes, 0, 32);
            aBytes[0] &= 248;
            aBytes[31] &= 127;
            aBytes[31] |= 64;

            var aBytesSign = new byte[33];
            Array.Copy(aBytes, aBytesSign, 32);
            var a = new BigInteger(aBytesSign);

            // r = SHA512(hash[32:64] + message) mod L
            var prefix = new byte[32 + message.Length];
            Array.Copy(hash, 32, prefix, 0, 32);
            Array.Copy(message, 0, prefix, 32, message.Length);
            var rHash = SHA512.HashData(prefix);
            // The trailing zero byte makes the 64-byte little-endian digest read as non-negative
            // before it is reduced mod L.
            var rBytes = new byte[65];
            Array.Copy(rHash, rBytes, 64);
            // r depends only on the second half of the seed hash and on the message, so the same
            // seed and message always give the same signature.
            var r = Mod(new BigInteger(rBytes), L);

            var rPoint = ScalarMult(B, r);
            var rEncoded = EncodePoint(rPoint);

            // S = (r + SHA512(rEncoded + publicKey + message) * a) mod L
            var challengeInput = new byte[64 + message.Length];
            Array.Copy(rEncoded, 0, challengeInput, 0, 32);
            // The publicKey argument is hashed as given, so it must be the key derived from this
            // seed, as GenerateKeyPair returns it, for the signature to check.
            Array.Copy(publicKey, 0, challengeInput, 32, 32);
            Array.Copy(message, 0, challengeInput, 64, message.Length);
            var challengeHash = SHA512.HashData(challengeInput);
            var challengeBytes = new byte[65];
            Array.Copy(challengeHash, challengeBytes, 64);
            var challenge = Mod(new BigInteger(challengeBytes), L);

            // Computes S = (r + k*a) mod L, where k is the reduced challenge hash.
            var s = Mod(r + challenge * a, L);

            // Since s < L, it fits in 32 little-endian bytes; a shorter array is zero-padded at
            // the high end.
            var sBytes = s.ToByteArray();
            var sBytes32 = new byte[32];
            Array.Copy(sBytes, sBytes32, Math.Min(sBytes.Length, 32));

            // The layout is the 32-byte encoded R followed by the 32-byte S.
            var signature = new byte[64];
            Array.Copy(rEncoded, 0, signature, 0, 32);
            Array.Copy(sBytes32, 0, signature, 32, 32);
            return signature;
        }

        /// <summary>
        /// Passes straight to Ed25519Core; none of the arithmetic in this class is used for
        /// checking.
        /// </summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            return Ed25519Core.VerifyEd25519Signature(publicKey, message, signature);
        }

        /// <summary>
        /// EvidenceVerificationService calls the same Ed25519Core function, so text canonicalized
        /// here matches the bytes it verifies.
        /// </summary>
        public static string CanonicalizeJson(string rawJson)
        {
            return Ed25519Core.CanonicalJsonStringify(rawJson);
        }
    }
}
