/*
 * Verifies Ed25519 signatures with plain BigInteger arithmetic on affine Edwards coordinates, and
 * gives the canonical JSON and base64url and hex helpers that the verifier relies on. The static
 * constructor derives the base point B from the curve constants. VerifyEd25519Signature decodes
 * the public key and R, hashes R, key and message with SHA-512, and accepts only when s·B equals R
 * + H·A. CanonicalJsonStringify yields the exact text whose bytes are checked, so signer and
 * verifier must produce it identically.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Numerics;
using System.Security.Cryptography;

namespace Failsafe.Licensing.Verify
{
  public static class Ed25519Core
  {
    /// <summary>
    /// Field prime 2^255 − 19; every coordinate is reduced modulo it.
    /// </summary>
    private static readonly BigInteger Q = (BigInteger.One << 255) - 19;
    /// <summary>
    /// The scalar s must be below L, and the hash is reduced modulo L.
    /// </summary>
    private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// Curve constant d = −121665/121666 mod Q.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inv(121666, Q), Q);
    /// <summary>
    /// A square root of −1 mod Q, used by XRecover when the first candidate root is wrong.
    /// </summary>
    private static readonly BigInteger I = BigInteger.ModPow(2, (Q - 1) / 4, Q);
    private static readonly (BigInteger x, BigInteger y) B;

    /// <summary>
    /// The base point has y = 4/5 mod Q and the even x that XRecover returns.
    /// </summary>
    static Ed25519Core()
    {
      BigInteger By = Mod(4 * Inv(5, Q), Q);
      BigInteger Bx = XRecover(By);
      B = (Bx, By);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up: −3 mod 7 gives
    /// −3, then 4.
    /// </summary>
    private static BigInteger Mod(BigInteger a, BigInteger m)
    {
      var r = a % m;
      return r < 0 ? r + m : r;
    }

    /// <summary>
    /// Inverse by Fermat's rule, x^(m−2) mod m, which needs a prime m. An input of 0 gives 0.
    /// </summary>
    private static BigInteger Inv(BigInteger x, BigInteger m)
    {
      return BigInteger.ModPow(Mod(x, m), m - 2, m);
    }

    /// <summary>
    /// Solves x² = (y² − 1)/(dy² + 1) with the (Q+3)/8 power. If that candidate does not square to
    /// the target it is multiplied by I, and the even root is then chosen.
    /// </summary>
    private static BigInteger XRecover(BigInteger y)
    {
      BigInteger xx = Mod((y * y - 1) * Inv(D * y * y + 1, Q), Q);
      BigInteger x = BigInteger.ModPow(xx, (Q + 3) / 8, Q);
      if (Mod(x * x - xx, Q) != 0)
      {
        x = Mod(x * I, Q);
      }
      if (x % 2 != 0)
      {
        x = Q - x;
      }
      return x;
    }

    /// <summary>
    /// Edwards addition for −x² + y² = 1 + dx²y². The same formula also serves for doubling and for
    /// adding the identity (0, 1). Each call does two modular inversions.
    /// </summary>
    private static (BigInteger x, BigInteger y) EdwardsAdd((BigInteger x, BigInteger y) p1, (BigInteger x, BigInteger y) p2)
    {
      var (x1, y1) = p1;
      var (x2, y2) = p2;
      var x3 = Mod(x1 * y2 + y1 * x2, Q);
      var y3 = Mod(1 + D * x1 * x2 * y1 * y2, Q);
      var x4 = Mod(y1 * y2 + x1 * x2, Q);
      var y4 = Mod(1 - D * x1 * x2 * y1 * y2, Q);
      return (Mod(x3 * Inv(y3, Q), Q), Mod(x4 * Inv(y4, Q), Q));
    }

    private static (BigInteger x, BigInteger y) EdwardsDouble((BigInteger x, BigInteger y) p)
    {
      return EdwardsAdd(p, p);
    }

    /// <summary>
    /// Recursive double-and-add. For e = 5 the calls go through (2p, 2), (4p, 1) and (8p, 0), which
    /// gives the identity, then 4p, then 4p again, then p + 4p = 5p. The recursion depth equals the
    /// bit length of e.
    /// </summary>
    private static (BigInteger x, BigInteger y) ScalarMult((BigInteger x, BigInteger y) p, BigInteger e)
    {
      if (e == 0)
      {
        return (BigInteger.Zero, BigInteger.One);
      }
      var n = ScalarMult(EdwardsDouble(p), e / 2);
      if (!e.IsEven)
      {
        return EdwardsAdd(p, n);
      }
      return n;
    }

    /// <summary>
    /// 32 bytes little-endian: bits 0–254 hold y and bit 255 holds the parity of x. A y of Q or
    /// more is rejected.
    /// </summary>
    private static (BigInteger x, BigInteger y)? DecodePoint(byte[] s)
    {
      if (s.Length != 32) return null;
      // The extra zero byte keeps BigInteger from reading the top bit as a negative sign.
      var b = new byte[33];
      Array.Copy(s, b, 32);
      BigInteger y = new BigInteger(b);
      int signBit = (int)((y >> 255) & 1);
      y &= (BigInteger.One << 255) - 1;
      if (y >= Q) return null;
      var x = XRecover(y);
      if ((x % 2 != 0) != (signBit != 0)) x = Q - x;
      return (x, y);
    }

    public static bool VerifyEd25519Signature(byte[] publicKey, byte[] message, byte[] signature)
    {
      if (publicKey.Length != 32 || signature.Length != 64) return false;
      var rBytes = new byte[32];
      var sBytes = new byte[32];
      Array.Copy(signature, 0, rBytes, 0, 32);
      Array.Copy(signature, 32, sBytes, 0, 32);

      // The zero pad makes s read as unsigned, so any 32 bytes give a value from 0 to 2^256 − 1
      // before the L check.
      var sb = new byte[33];
      Array.Copy(sBytes, sb, 32);
      var s = new BigInteger(sb);
      if (s >= L) return false;

      var pubPoint = DecodePoint(publicKey);
      if (pubPoint == null) return false;

      var rPoint = DecodePoint(rBytes);
      if (rPoint == null) return false;

      // The hash input is R, then the public key, then the message.
      var hInput = new byte[64 + message.Length];
      Array.Copy(rBytes, 0, hInput, 0, 32);
      Array.Copy(publicKey, 0, hInput, 32, 32);
      Array.Copy(message, 0, hInput, 64, message.Length);

      byte[] hHash;
      using (var sha512 = SHA512.Create())
      {
        hHash = sha512.ComputeHash(hInput);
      }
      var hb = new byte[65];
      Array.Copy(hHash, hb, 64);
      var H = Mod(new BigInteger(hb), L);

      // The points are compared in affine coordinates, where equal points have equal (x, y).
      var left = ScalarMult(B, s);
      var prod = ScalarMult(pubPoint.Value, H);
      var right = EdwardsAdd(rPoint.Value, prod);

      return left.x == right.x && left.y == right.y;
    }

    /// <summary>
    /// Sorts object keys by ordinal order and writes no whitespace. Arrays keep their order.
    /// Strings are escaped by JsonSerializer. A number is tried as long first, then as double, and
    /// a double with no fraction prints as an integer, so 2.0 becomes "2" while 1.5 stays "1.5".
    /// </summary>
    public static string CanonicalJsonStringify(JsonNode? node)
    {
      if (node == null) return "null";
      if (node is JsonValue val)
      {
        if (val.TryGetValue<bool>(out bool b))
        {
          return b ? "true" : "false";
        }
        if (val.TryGetValue<long>(out long l))
        {
          return l.ToString(CultureInfo.InvariantCulture);
        }
        if (val.TryGetValue<double>(out double d))
        {
          if (d % 1 == 0) return ((long)d).ToString(CultureInfo.InvariantCulture);
          return d.ToString(CultureInfo.InvariantCulture);
        }
        if (val.TryGetValue<string>(out var str))
        {
          return JsonSerializer.Serialize(str);
        }
        return JsonSerializer.Serialize(val.ToString());
      }
      if (node is JsonArray arr)
      {
        var items = arr.Select(CanonicalJsonStringify);
        return "[" + string.Join(",", items) + "]";
      }
      if (node is JsonObject obj)
      {
        var kvs = obj.OrderBy(kv => kv.Key, StringComparer.Ordinal)
          .Select(kv => JsonSerializer.Serialize(kv.Key) + ":" + CanonicalJsonStringify(kv.Value));
        return "{" + string.Join(",", kvs) + "}";
      }
      return "null";
    }

    public static string CanonicalJsonStringify(string json)
    {
      var node = JsonNode.Parse(json);
      return CanonicalJsonStringify(node);
    }

    /// <summary>
    /// Maps the URL alphabet back and restores padding from the length mod 4: "AQ" becomes "AQ==".
    /// A remainder of 1 cannot come from base64 and throws.
    /// </summary>
    public static byte[] Base64UrlDecode(string input)
    {
      string normalized = input.Replace('-', '+').Replace('_', '/');
      switch (normalized.Length % 4)
      {
        case 0: break;
        case 2: normalized += "=="; break;
        case 3: normalized += "="; break;
        default: throw new FormatException("Illegal base64url string!");
      }
      return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Inverse of Base64UrlDecode: alphabet swapped and padding removed.
    /// </summary>
    public static string Base64UrlEncode(byte[] input)
    {
      return Convert.ToBase64String(input)
        .Replace('+', '-')
        .Replace('/', '_')
        .TrimEnd('=');
    }

    /// <summary>
    /// Accepts an optional "0x" or "0X" prefix. An odd length throws FormatException, and a non-hex
    /// pair throws from Convert.ToByte.
    /// </summary>
    public static byte[] HexToBytes(string hex)
    {
      var hexStr = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex.Substring(2) : hex;
      if (hexStr.Length % 2 != 0) throw new FormatException("Invalid hex length.");
      var bytes = new byte[hexStr.Length / 2];
      for (int i = 0; i < hexStr.Length; i += 2)
      {
        bytes[i / 2] = Convert.ToByte(hexStr.Substring(i, 2), 16);
      }
      return bytes;
    }
  }
}
