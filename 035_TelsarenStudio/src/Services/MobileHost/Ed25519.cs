/*
 * Signs and verifies messages in the Ed25519 scheme. All field arithmetic runs on BigInteger
 * modulo P, and scalars are reduced modulo L. ExpandSeed hashes a 32-byte seed with SHA-512 into a
 * clamped secret scalar and a nonce prefix, and PublicKeyFromSeed and Sign multiply the base point
 * by that scalar. Sign derives its nonce and challenge through HashAndReduce; Verify decodes the
 * key and the signature's R, rebuilds the challenge over R, key and message in the same order, and
 * compares the encodings of both sides. Points are kept in extended X, Y, Z, T coordinates and
 * encoded as a 32-byte little-endian y with the parity of x in the top bit.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>Small Ed25519 signer and malleability-resistant verifier using SHA-512.</summary>
internal static class Ed25519
{
    private const int KeySize = 32;
    private const int SignatureSize = 64;

    /// <summary>The length of a signature in bytes.</summary>
    internal const int SignatureLength = SignatureSize;

    /// <summary>
    /// Static fields initialize in textual order, so P must come before D, SqrtMinusOne and
    /// BasePoint, which all reduce through P by way of Mod, ModularInverse or ModPow.
    /// </summary>
    private static readonly BigInteger P = ParseHex("7fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffed");
    private static readonly BigInteger L = ParseHex("1000000000000000000000000000000014def9dea2f79cd65812631a5cf5d3ed");
    /// <summary>
    /// The curve constant is -121665 divided by 121666, computed in the field.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * ModularInverse(121666));
    /// <summary>
    /// TryRecoverX multiplies a candidate root by this value when the candidate's square gives the
    /// negated numerator.
    /// </summary>
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - BigInteger.One) / 4, P);
    private static readonly Point BasePoint = CreateBasePoint();

    internal static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != KeySize) throw new ArgumentException("Ed25519 seeds are 32 bytes.", nameof(seed));
        var (scalar, _) = ExpandSeed(seed);
        return Encode(ScalarMultiply(scalar, BasePoint));
    }

    internal static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        if (seed.Length != KeySize) throw new ArgumentException("Ed25519 seeds are 32 bytes.", nameof(seed));
        var (scalar, prefix) = ExpandSeed(seed);
        var publicKey = Encode(ScalarMultiply(scalar, BasePoint));
        // The default third span is empty, so the nonce hashes only the prefix and then the
        // message, and depends on both the seed and the message.
        var nonce = HashAndReduce(prefix, message, default);
        var r = Encode(ScalarMultiply(nonce, BasePoint));
        // The challenge hashes R, then the public key, then the message, and Verify must rebuild
        // its input in exactly this order.
        var challenge = HashAndReduce(r, publicKey, message);
        // Every term is non-negative, so % L gives a value in [0, L), which fits in the 32 bytes
        // that follow R.
        var value = (nonce + challenge * scalar) % L;
        var signature = new byte[SignatureSize];
        r.CopyTo(signature, 0);
        WriteLittleEndian(value, signature.AsSpan(KeySize));
        return signature;
    }

    internal static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != KeySize || signature.Length != SignatureSize) return false;
        if (!TryDecodePoint(publicKey, out var a) || !TryDecodePoint(signature[..KeySize], out var r)) return false;
        var s = ReadLittleEndian(signature[KeySize..]);
        // Requiring s below L rejects the second encoding of the same signature that would be made
        // by adding L to s.
        if (s.Sign < 0 || s >= L) return false;

        var challengeInput = new byte[SignatureSize + message.Length];
        signature[..KeySize].CopyTo(challengeInput.AsSpan(0, KeySize));
        publicKey.CopyTo(challengeInput.AsSpan(KeySize, KeySize));
        message.CopyTo(challengeInput.AsSpan(SignatureSize));
        var challenge = ReadLittleEndian(SHA512.HashData(challengeInput)) % L;

        // Checks s·B against R + k·A by comparing canonical encodings, because projective
        // coordinates of equal points can differ by their Z.
        var left = Encode(ScalarMultiply(s, BasePoint));
        var right = Encode(Add(r, ScalarMultiply(challenge, a)));
        return left.AsSpan().SequenceEqual(right);
    }

    internal static byte[] ParsePublicKeyHex(string hex)
    {
        // A key is 32 bytes, so it takes 64 hex digits, and SignatureSize supplies that digit
        // count.
        if (hex.Length != SignatureSize || !hex.All(Uri.IsHexDigit)) throw new ArgumentException("Ed25519 public keys are 64 hexadecimal digits.", nameof(hex));
        var bytes = new byte[KeySize];
        // Each pair of digits becomes one byte, and the first pair becomes byte 0.
        for (var i = 0; i < KeySize; i++) bytes[i] = byte.Parse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return bytes;
    }

    private static (BigInteger Scalar, byte[] Prefix) ExpandSeed(ReadOnlySpan<byte> seed)
    {
        var hash = SHA512.HashData(seed);
        // Clears the low three bits so the scalar is a multiple of 8; for example, a first byte of
        // 0xFF becomes 0xF8.
        hash[0] &= 248;
        // Clears bit 255, then the next line sets bit 254, which fixes the scalar's top bit.
        hash[31] &= 127;
        hash[31] |= 64;
        // The first 32 bytes of the hash become the scalar and the last 32 become the nonce
        // prefix.
        return (ReadLittleEndian(hash.AsSpan(0, KeySize)), hash[KeySize..]);
    }

    private static BigInteger HashAndReduce(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> third)
    {
        var input = new byte[first.Length + second.Length + third.Length];
        first.CopyTo(input);
        second.CopyTo(input.AsSpan(first.Length));
        third.CopyTo(input.AsSpan(first.Length + second.Length));
        return ReadLittleEndian(SHA512.HashData(input)) % L;
    }

    private static Point CreateBasePoint()
    {
        var y = Mod(4 * ModularInverse(5));
        if (!TryRecoverX(y, out var x)) throw new InvalidOperationException("The standard base point is not derivable.");
        // Of the two roots x and P - x, this keeps the even one.
        if (!x.IsEven) x = P - x;
        return new Point(x, y, BigInteger.One, Mod(x * y));
    }

    private static Point Neutral => new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

    private static Point Add(Point p, Point q)
    {
        // Addition in extended coordinates; the same formula also doubles a point, since
        // ScalarMultiply passes result as both arguments.
        var a = Mod(p.Y - p.X) * Mod(q.Y - q.X);
        var b = Mod(p.Y + p.X) * Mod(q.Y + q.X);
        var c = Mod(2 * p.T * q.T * D);
        var d = Mod(2 * p.Z * q.Z);
        var e = b - a;
        var f = d - c;
        var g = d + c;
        var h = b + a;
        return new Point(Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    private static Point ScalarMultiply(BigInteger scalar, Point point)
    {
        var result = Neutral;
        // Double-and-add from the highest bit. For example, scalar 5 (binary 101) gives B, then
        // 2B, then 4B + B = 5B. A zero scalar skips the loop and returns Neutral.
        for (var bit = (int)scalar.GetBitLength() - 1; bit >= 0; bit--)
        {
            result = Add(result, result);
            if (((scalar >> bit) & BigInteger.One).Sign != 0) result = Add(result, point);
        }
        return result;
    }

    private static byte[] Encode(Point point)
    {
        // Dividing by Z gives affine coordinates; y is below P, so bit 255 is free to carry the
        // parity of x.
        var inverseZ = ModularInverse(point.Z);
        var x = Mod(point.X * inverseZ);
        var y = Mod(point.Y * inverseZ);
        var bytes = new byte[KeySize];
        WriteLittleEndian(y, bytes);
        bytes[31] |= (byte)(x.IsEven ? 0 : 0x80);
        return bytes;
    }

    private static bool TryDecodePoint(ReadOnlySpan<byte> encoded, out Point point)
    {
        point = default;
        if (encoded.Length != KeySize) return false;
        // The top bit of byte 31 is the parity of x, and the remaining 255 bits are y.
        var signBit = encoded[31] >> 7;
        var y = encoded.ToArray();
        y[31] &= 0x7f;
        var value = ReadLittleEndian(y);
        // Rejecting y at or above P leaves each point with only one accepted encoding; y values
        // with no matching x are also refused.
        if (value >= P || !TryRecoverX(value, out var x)) return false;
        // A zero x has no odd counterpart, so a set sign bit makes that encoding invalid.
        if (x.IsZero && signBit == 1) return false;
        // Because P is odd, P - x has the opposite parity for any nonzero x.
        if ((!x.IsEven ? 1 : 0) != signBit) x = P - x;
        if ((!x.IsEven ? 1 : 0) != signBit) return false;
        point = new Point(x, value, BigInteger.One, Mod(x * value));
        return true;
    }

    private static bool TryRecoverX(BigInteger y, out BigInteger x)
    {
        // Solves x² = u/v, with u = y² - 1 and v = d·y² + 1, without a division: the candidate is
        // u·v³·(u·v⁷)^((P-5)/8).
        var ySquared = Mod(y * y);
        var numerator = Mod(ySquared - 1);
        var denominator = Mod(D * ySquared + 1);
        if (denominator.IsZero) { x = BigInteger.Zero; return false; }
        var cube = Mod(denominator * denominator * denominator);
        var candidate = Mod(numerator * cube * BigInteger.ModPow(Mod(numerator * cube * cube * denominator), (P - 5) / 8, P));
        if (Mod(denominator * candidate * candidate) == numerator) { x = candidate; return true; }
        // When v·x² equals -u instead of u, multiplying by SqrtMinusOne corrects the root; any
        // other result means y has no x on the curve.
        if (Mod(denominator * candidate * candidate) == Mod(-numerator)) { x = Mod(candidate * SqrtMinusOne); return true; }
        x = BigInteger.Zero;
        return false;
    }

    private static BigInteger Mod(BigInteger value)
    {
        // BigInteger % keeps the sign of the dividend, so -3 stays -3 and is lifted to P - 3.
        var result = value % P;
        return result.Sign < 0 ? result + P : result;
    }

    private static BigInteger ModularInverse(BigInteger value)
    {
        // The inverse is taken as value^(P-2) mod P; a zero input gives zero and throws.
        var result = BigInteger.ModPow(Mod(value), P - 2, P);
        return !result.IsZero ? result : throw new InvalidOperationException("No modular inverse exists.");
    }

    private static BigInteger ParseHex(string hex)
    {
        // HexNumber reads a first digit of 8 or above as a sign bit, so such input would come out
        // negative and is refused.
        var value = BigInteger.Parse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return value.Sign >= 0 ? value : throw new InvalidOperationException("Curve constants must be non-negative.");
    }

    private static BigInteger ReadLittleEndian(ReadOnlySpan<byte> bytes)
    {
        // Reversing the bytes and then reading them as unsigned big-endian gives the little-endian
        // value with no sign byte.
        var bigEndian = bytes.ToArray();
        Array.Reverse(bigEndian);
        return new BigInteger(bigEndian, isUnsigned: true, isBigEndian: true);
    }

    private static void WriteLittleEndian(BigInteger value, Span<byte> destination)
    {
        Span<byte> raw = stackalloc byte[destination.Length];
        // raw has the destination's length, so a value that needs more bytes fails TryWriteBytes
        // and throws.
        if (!value.TryWriteBytes(raw, out var written, isUnsigned: true, isBigEndian: true) || written > destination.Length)
        {
            throw new InvalidOperationException("The encoded scalar does not fit its destination.");
        }

        // Clearing first zero-pads the high bytes; for example, 0x0102 written into 32 bytes gives
        // 0x02, 0x01 and then zeros.
        destination.Clear();
        for (var i = 0; i < written; i++)
        {
            destination[i] = raw[written - 1 - i];
        }
    }

    /// <summary>
    /// In extended coordinates the affine x is X/Z, y is Y/Z, and T holds x·y, as built with Z = 1
    /// in CreateBasePoint and TryDecodePoint.
    /// </summary>
    private readonly struct Point(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
    {
        public readonly BigInteger X = x, Y = y, Z = z, T = t;
    }
}
