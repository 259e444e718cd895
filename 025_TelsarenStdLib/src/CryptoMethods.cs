/*
 * Registers the Crypto shared methods; Register includes HashFile and RegisterStudioScript leaves
 * it out. Encrypt and Decrypt seal and open key envelopes through Seal and Open. The password
 * variants first derive a 32-byte key with PBKDF2-SHA256 and keep the salt and iteration count in
 * the envelope header. The whole header is passed to AES-GCM as associated data. String input
 * comes back as Base64 or hex text, and memory-block input comes back as a new memory block.
 */
using System.Security.Cryptography;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for the Crypto module: hashes, HMAC, PBKDF2, password hashes, AES-256-GCM
/// envelopes and secure random bytes. Hashes and random text come back as lowercase hex.
/// An envelope is: version byte, then for password envelopes a 16-byte salt and a 4-byte
/// big-endian iteration count, then a 12-byte nonce, the ciphertext and a 16-byte tag.
/// </summary>
internal static class CryptoMethods
{
    private const string Type = "Crypto";
    private const byte KeyEnvelopeVersion = 1;
    /// <summary>
    /// Open compares the first byte with the expected version, so a password envelope cannot be
    /// opened with Decrypt and a key envelope cannot be opened with DecryptWithPassword.
    /// </summary>
    private const byte PasswordEnvelopeVersion = 2;
    /// <summary>
    /// The count is written into every new envelope and password hash, and reading reuses the
    /// stored count, so changing it leaves earlier data readable.
    /// </summary>
    private const int PasswordIterations = 210_000;
    private const int SaltBytes = 16;
    private const string PasswordHashPrefix = "pbkdf2-sha256";

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    /// <summary>IDE scripts get everything except file hashing.</summary>
    public static void RegisterStudioScript(VM.VM vm) => RegisterCore(new VmNativeRegistry(vm), files: false);

    internal static void Register(IExecutionNativeRegistry registry) => RegisterCore(registry, files: true);

    private static void RegisterCore(IExecutionNativeRegistry registry, bool files)
    {
        registry.RegisterNativeSharedMethod(Type, "GenerateEncryptionKey", 0, (e, _) =>
            MemoryBlockMethods.CreateInstance(e, RandomNumberGenerator.GetBytes(32), false, false));
        registry.RegisterNativeSharedMethod(Type, "Encrypt", 2, (e, args) =>
        {
            var key = Key(args[1]);
            // The envelope is prepared the same way either way; only text input is UTF-8 encoded
            // first and the result is turned into Base64.
            return args[0].IsString
                ? Value.Str(Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(args[0].AsString), key, [KeyEnvelopeVersion])))
                : MemoryBlockMethods.CreateInstance(e, Seal(MemoryBlockMethods.GetBytes(args[0]), key, [KeyEnvelopeVersion]), false, false);
        });
        registry.RegisterNativeSharedMethod(Type, "Decrypt", 2, (e, args) =>
        {
            var key = Key(args[1]);
            return args[0].IsString
                ? Value.Str(Encoding.UTF8.GetString(Open(FromBase64(args[0].AsString), key, KeyEnvelopeVersion, 1)))
                : MemoryBlockMethods.CreateInstance(e, Open(MemoryBlockMethods.GetBytes(args[0]), key, KeyEnvelopeVersion, 1), false, false);
        });
        registry.RegisterNativeSharedMethod(Type, "EncryptWithPassword", 2, (_, args) =>
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            // The header is 21 bytes: the version at offset 0, the salt at 1 to 16 and the
            // big-endian count at 17 to 20.
            var header = new byte[1 + SaltBytes + 4];
            header[0] = PasswordEnvelopeVersion;
            salt.CopyTo(header, 1);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1 + SaltBytes), PasswordIterations);
            var key = Rfc2898DeriveBytes.Pbkdf2(args[1].AsString, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
            return Value.Str(Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(args[0].AsString), key, header)));
        });
        registry.RegisterNativeSharedMethod(Type, "DecryptWithPassword", 2, (_, args) =>
        {
            var envelope = FromBase64(args[0].AsString);
            // This length check keeps the iteration read in range; Open then checks the full
            // minimum of 21 + 12 + 16 = 49 bytes.
            if (envelope.Length < 1 + SaltBytes + 4 || envelope[0] != PasswordEnvelopeVersion)
                throw Failure("The encrypted text is not a password envelope.");
            var iterations = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(envelope.AsSpan(1 + SaltBytes));
            // A zero or negative count read from a damaged envelope becomes the envelope error
            // instead of reaching Pbkdf2.
            if (iterations <= 0)
                throw Failure("The encrypted text is not a password envelope.");
            var key = Rfc2898DeriveBytes.Pbkdf2(args[1].AsString, envelope.AsSpan(1, SaltBytes), iterations, HashAlgorithmName.SHA256, 32);
            // A wrong password gives a different key, so the tag check in Open fails and the
            // caller gets the authentication error.
            return Value.Str(Encoding.UTF8.GetString(Open(envelope, key, PasswordEnvelopeVersion, 1 + SaltBytes + 4)));
        });

        // These numbers match the HashAlgorithm values accepted by Algorithm, and each registered
        // lambda keeps its own name and algorithm pair.
        foreach (var (name, algorithm) in new[] { ("MD5", 0L), ("SHA1", 1L), ("SHA256", 2L), ("SHA512", 3L) })
        {
            registry.RegisterNativeSharedMethod(Type, name, 1, (_, args) =>
                Value.Str(Convert.ToHexStringLower(Hash(algorithm, args[0].IsString ? Encoding.UTF8.GetBytes(args[0].AsString) : MemoryBlockMethods.GetBytes(args[0])))));
        }

        // Key and data are both UTF-8 text; the hex result is twice the MAC length, for example 64
        // characters for SHA256.
        registry.RegisterNativeSharedMethod(Type, "HMAC", 3, (_, args) =>
        {
            var key = Encoding.UTF8.GetBytes(args[0].AsString);
            var data = Encoding.UTF8.GetBytes(args[1].AsString);
            var mac = Algorithm(args[2]) switch
            {
                0 => HMACMD5.HashData(key, data),
                1 => HMACSHA1.HashData(key, data),
                2 => HMACSHA256.HashData(key, data),
                _ => HMACSHA512.HashData(key, data),
            };
            return Value.Str(Convert.ToHexStringLower(mac));
        });
        registry.RegisterNativeSharedMethod(Type, "HashPassword", 1, (_, args) =>
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var hash = Rfc2898DeriveBytes.Pbkdf2(args[0].AsString, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
            // This produces "pbkdf2-sha256$210000$<salt>$<hash>", a Base64 16-byte salt and a
            // Base64 32-byte hash, which is what VerifyPassword splits on '$'.
            return Value.Str($"{PasswordHashPrefix}${PasswordIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
        });
        registry.RegisterNativeSharedMethod(Type, "VerifyPassword", 2, (_, args) =>
        {
            var parts = args[1].AsString.Split('$');
            // A malformed stored hash gives false rather than an error, and so does bad Base64
            // below.
            if (parts.Length != 4 || parts[0] != PasswordHashPrefix || !int.TryParse(parts[1], out var iterations) || iterations <= 0)
                return Value.False;
            try
            {
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                // Deriving as many bytes as the stored hash holds lets hashes of other lengths
                // verify, and the fixed-time compare does not stop at the first differing byte.
                var actual = Rfc2898DeriveBytes.Pbkdf2(args[0].AsString, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return Value.Bool(CryptographicOperations.FixedTimeEquals(actual, expected));
            }
            catch (FormatException)
            {
                return Value.False;
            }
        });
        registry.RegisterNativeSharedMethod(Type, "PBKDF2", 5, (_, args) =>
        {
            // Both counts must be from 1 to int.MaxValue, and the hex result has twice keyLength
            // characters.
            var iterations = Positive(args[2], "iterations");
            var length = Positive(args[3], "keyLength");
            var name = Algorithm(args[4]) switch
            {
                0 => HashAlgorithmName.MD5,
                1 => HashAlgorithmName.SHA1,
                2 => HashAlgorithmName.SHA256,
                _ => HashAlgorithmName.SHA512,
            };
            return Value.Str(Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(args[0].AsString), Encoding.UTF8.GetBytes(args[1].AsString), iterations, name, length)));
        });
        registry.RegisterNativeSharedMethod(Type, "RandomBytes", 1, (_, args) =>
            Value.Str(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(Count(args[0])))));
        registry.RegisterNativeSharedMethod(Type, "RandomBytesRaw", 1, (e, args) =>
            MemoryBlockMethods.CreateInstance(e, RandomNumberGenerator.GetBytes(Count(args[0])), false, false));
        registry.RegisterNativeSharedMethod(Type, "SecureEquals", 2, (_, args) =>
        {
            // The first argument decides how both are read, and arrays of different length compare
            // as false.
            var (a, b) = args[0].IsString
                ? (Encoding.UTF8.GetBytes(args[0].AsString), Encoding.UTF8.GetBytes(args[1].AsString))
                : (MemoryBlockMethods.GetBytes(args[0]), MemoryBlockMethods.GetBytes(args[1]));
            return Value.Bool(CryptographicOperations.FixedTimeEquals(a, b));
        });

        if (files)
        {
            registry.RegisterNativeSharedMethod(Type, "HashFile", 2, (_, args) =>
            {
                // Only an object with a string "$path" field is accepted, and the file is hashed
                // as a stream instead of being read whole.
                var path = args[0].IsObject && args[0].AsObject.TryGetField("$path", out var field) && field.IsString
                    ? field.AsString
                    : throw new RuntimeError($"Expected a FileSystemItem, got {args[0].TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
                try
                {
                    using var stream = File.OpenRead(path);
                    // The algorithm is checked after the file opens, so a missing file reports the
                    // IO error even when the algorithm is also invalid.
                    var hash = Algorithm(args[1]) switch
                    {
                        0 => MD5.HashData(stream),
                        1 => SHA1.HashData(stream),
                        2 => SHA256.HashData(stream),
                        _ => SHA512.HashData(stream),
                    };
                    return Value.Str(Convert.ToHexStringLower(hash));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new RuntimeError($"Cannot hash '{path}': {exception.Message}", SourceLocation.None, ErrorCategory.IO);
                }
            });
        }
    }

    /// <summary>
    /// The last arm covers 3, because Algorithm and the registration loop only pass 0 to 3.
    /// </summary>
    private static byte[] Hash(long algorithm, byte[] data) => algorithm switch
    {
        0 => MD5.HashData(data),
        1 => SHA1.HashData(data),
        2 => SHA256.HashData(data),
        _ => SHA512.HashData(data),
    };

    /// <summary>A HashAlgorithm constant: MD5 0, SHA1 1, SHA256 2, SHA512 3.</summary>
    private static long Algorithm(Value value)
    {
        // A value that is not integral maps to -1, so it fails the range check with the same
        // message.
        var algorithm = value.IsIntegral ? value.AsIntegral : -1;
        return algorithm is >= 0 and <= 3
            ? algorithm
            : throw new RuntimeError("The algorithm must be a HashAlgorithm value.", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    private static byte[] Key(Value value)
    {
        var key = MemoryBlockMethods.GetBytes(value);
        return key.Length == 32
            ? key
            : throw new RuntimeError("The encryption key must be 32 bytes (see GenerateEncryptionKey).", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    private static byte[] Seal(byte[] plain, byte[] key, byte[] header)
    {
        // The size is header + 12 + plaintext + 16; for example, a 5-byte plaintext in a key
        // envelope gives 1 + 12 + 5 + 16 = 34 bytes.
        var envelope = new byte[header.Length + 12 + plain.Length + 16];
        header.CopyTo(envelope, 0);
        var nonce = envelope.AsSpan(header.Length, 12);
        // A fresh random nonce for every call makes the same plaintext and key give a different
        // envelope each time.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, 16);
        // The header is passed as associated data, so a changed version, salt or iteration count
        // fails the tag check on Open.
        aes.Encrypt(nonce, plain, envelope.AsSpan(header.Length + 12, plain.Length), envelope.AsSpan(envelope.Length - 16), header);
        return envelope;
    }

    private static byte[] Open(byte[] envelope, byte[] key, byte version, int headerLength)
    {
        // A key envelope needs at least 29 bytes; the plaintext length is the total minus the
        // header minus 28.
        if (envelope.Length < headerLength + 12 + 16 || envelope[0] != version)
            throw Failure("The data is not an envelope produced by Encrypt.");
        var plain = new byte[envelope.Length - headerLength - 12 - 16];
        try
        {
            using var aes = new AesGcm(key, 16);
            // The associated data is rebuilt from the envelope's first headerLength bytes, which
            // must equal the header that Seal was given.
            aes.Decrypt(envelope.AsSpan(headerLength, 12), envelope.AsSpan(headerLength + 12, plain.Length),
                envelope.AsSpan(envelope.Length - 16), plain, envelope.AsSpan(0, headerLength));
        }
        catch (AuthenticationTagMismatchException)
        {
            throw Failure("The data could not be authenticated: the key is wrong or the data was changed.");
        }

        return plain;
    }

    private static byte[] FromBase64(string text)
    {
        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            throw Failure("The encrypted text is not Base64.");
        }
    }

    /// <summary>
    /// Clamping and comparing rejects values outside the range: 2000000 clamps to 1048576 and -1
    /// clamps to 0, and neither equals the input.
    /// </summary>
    private static int Count(Value value) => (int)Math.Clamp(value.AsInt, 0, 1024 * 1024) == value.AsInt
        ? (int)value.AsInt
        : throw new RuntimeError("The count must be from 0 to 1048576.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static int Positive(Value value, string name) => value.AsInt is > 0 and <= int.MaxValue
        ? (int)value.AsInt
        : throw new RuntimeError($"{name} must be positive.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// Every failure to decode an envelope or password envelope shares this invalid-argument
    /// category.
    /// </summary>
    private static RuntimeError Failure(string message) => new(message, SourceLocation.None, ErrorCategory.InvalidArgument);
}
