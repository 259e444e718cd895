/*
 * Declares script-visible signatures for a Crypto type and a HashAlgorithm type by recording each
 * method or constant in a BuiltInTypeRegistry with its name, parameter types, return type and
 * description. No cryptography runs here, because the calls only record type information for the
 * compiler. Names are reused across String and MemoryBlock parameter lists, so a script call is
 * matched by its argument types. HMAC and PBKDF2 take a plain Integer for the algorithm, and the
 * HashAlgorithm constants describe which values they expect.
 */
using System;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Records every Crypto member as static, so scripts call these methods on the type name rather
    /// than on an instance.
    /// </summary>
    private static void RegisterStudioScriptCryptoMembers(BuiltInTypeRegistry r)
    {
        // The empty parameter list means the method takes no arguments. Its MemoryBlock return
        // type matches the key parameter of every Encrypt and Decrypt overload below.
        r.RegisterMethod("Crypto", "GenerateEncryptionKey", [ ], TypeSymbol.MemoryBlock, isStatic: true, description: "Returns a new cryptographically secure 256-bit encryption key.");
        // Each Encrypt and Decrypt pair returns the same kind it takes. The String form is
        // described as producing Base64 text, and the MemoryBlock form as producing a binary
        // envelope.
        r.RegisterMethod("Crypto", "Encrypt",
            [ Param("plainText", TypeSymbol.String), Param("key", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Encrypts UTF-8 text using AES-256-GCM and returns a versioned Base64 envelope.");
        r.RegisterMethod("Crypto", "Encrypt",
            [ Param("data", TypeSymbol.MemoryBlock), Param("key", TypeSymbol.MemoryBlock) ],
            TypeSymbol.MemoryBlock, isStatic: true, description: "Encrypts bytes using AES-256-GCM and returns a versioned binary envelope.");
        // The String Decrypt is described as accepting the Base64 envelope from the String
        // Encrypt. A MemoryBlock envelope therefore has to go through the MemoryBlock overload.
        r.RegisterMethod("Crypto", "Decrypt",
            [ Param("encryptedText", TypeSymbol.String), Param("key", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Authenticates and decrypts a Base64 envelope produced by Encrypt.");
        r.RegisterMethod("Crypto", "Decrypt",
            [ Param("encryptedData", TypeSymbol.MemoryBlock), Param("key", TypeSymbol.MemoryBlock) ],
            TypeSymbol.MemoryBlock, isStatic: true, description: "Authenticates and decrypts a binary envelope produced by Encrypt.");
        // The password-based pair is registered only for String, so no overload accepts a
        // MemoryBlock payload or password.
        r.RegisterMethod("Crypto", "EncryptWithPassword",
            [ Param("plainText", TypeSymbol.String), Param("password", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Encrypts UTF-8 text using a password-derived AES-256-GCM key and returns a versioned Base64 envelope.");
        r.RegisterMethod("Crypto", "DecryptWithPassword",
            [ Param("encryptedText", TypeSymbol.String), Param("password", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Authenticates and decrypts a Base64 envelope produced by EncryptWithPassword.");
        // Every hash overload returns a String, whatever the input kind. Text input is described
        // as hashed in its UTF-8 form, and MemoryBlock input as hashed byte for byte.
        r.RegisterMethod("Crypto", "MD5",
            [ Param("text", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Returns the MD5 hash of UTF-8 text as a lowercase hex string.");
        r.RegisterMethod("Crypto", "MD5",
            [ Param("data", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Returns the MD5 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
        r.RegisterMethod("Crypto", "SHA1",
            [ Param("text", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-1 hash of UTF-8 text as a lowercase hex string.");
        r.RegisterMethod("Crypto", "SHA1",
            [ Param("data", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-1 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
        r.RegisterMethod("Crypto", "SHA256",
            [ Param("text", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-256 hash of UTF-8 text as a lowercase hex string.");
        r.RegisterMethod("Crypto", "SHA256",
            [ Param("data", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-256 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
        r.RegisterMethod("Crypto", "SHA512",
            [ Param("text", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-512 hash of UTF-8 text as a lowercase hex string.");
        r.RegisterMethod("Crypto", "SHA512",
            [ Param("data", TypeSymbol.MemoryBlock) ],
            TypeSymbol.String, isStatic: true, description: "Returns the SHA-512 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
        // The algorithm parameter is typed as Integer rather than HashAlgorithm. Any integer
        // type-checks, and the HashAlgorithm constants are the values it is described as
        // expecting.
        r.RegisterMethod("Crypto", "HMAC",
            [ Param("key", TypeSymbol.String), Param("data", TypeSymbol.String), Param("algorithm", TypeSymbol.Integer) ],
            TypeSymbol.String, isStatic: true, description: "Returns the HMAC of data using the specified key and algorithm as a lowercase hex string.");
        // The self-describing string returned here is meant to be passed back as the hash argument
        // of VerifyPassword.
        r.RegisterMethod("Crypto", "HashPassword",
            [ Param("password", TypeSymbol.String) ],
            TypeSymbol.String, isStatic: true, description: "Hashes a password using PBKDF2-HMAC-SHA256 with a random salt and safe defaults. Returns a self-describing string.");
        r.RegisterMethod("Crypto", "VerifyPassword",
            [ Param("password", TypeSymbol.String), Param("hash", TypeSymbol.String) ],
            TypeSymbol.Boolean, isStatic: true, description: "Verifies a password against a hash produced by HashPassword. Uses constant-time comparison.");
        // The salt is a String, and iterations, keyLength and algorithm are plain Integers. These
        // signatures set no range on any of them.
        r.RegisterMethod("Crypto", "PBKDF2",
            [ Param("password", TypeSymbol.String), Param("salt", TypeSymbol.String), Param("iterations", TypeSymbol.Integer), Param("keyLength", TypeSymbol.Integer), Param("algorithm", TypeSymbol.Integer) ],
            TypeSymbol.String, isStatic: true, description: "Derives a key from a password using PBKDF2. Returns a lowercase hex string.");
        // RandomBytes and RandomBytesRaw take the same count and differ only in the return form:
        // hex text or a MemoryBlock.
        r.RegisterMethod("Crypto", "RandomBytes",
            [ Param("count", TypeSymbol.Integer) ],
            TypeSymbol.String, isStatic: true, description: "Returns cryptographically secure random bytes as a lowercase hex string.");
        r.RegisterMethod("Crypto", "RandomBytesRaw",
            [ Param("count", TypeSymbol.Integer) ],
            TypeSymbol.MemoryBlock, isStatic: true, description: "Returns cryptographically secure random bytes.");
        // Both SecureEquals overloads require two arguments of the same kind. A String paired with
        // a MemoryBlock matches neither signature.
        r.RegisterMethod("Crypto", "SecureEquals",
            [ Param("a", TypeSymbol.String), Param("b", TypeSymbol.String) ],
            TypeSymbol.Boolean, isStatic: true, description: "Compares two strings in constant time to prevent timing attacks.");
        r.RegisterMethod("Crypto", "SecureEquals",
            [ Param("a", TypeSymbol.MemoryBlock), Param("b", TypeSymbol.MemoryBlock) ],
            TypeSymbol.Boolean, isStatic: true, description: "Compares two MemoryBlocks in constant time to prevent timing attacks.");
    }

    /// <summary>
    /// Registers the algorithm selectors as static constant Integer properties, for use in the
    /// algorithm parameters of HMAC and PBKDF2.
    /// </summary>
    private static void RegisterHashAlgorithmMembers(BuiltInTypeRegistry r)
    {
        // The registration gives only the type and the constant flag. The numbers 0 to 3 appear
        // solely in the description text.
        r.RegisterProperty("HashAlgorithm", "MD5", TypeSymbol.Integer, isStatic: true, isConstant: true, description: "MD5 hash algorithm constant (0).");
        r.RegisterProperty("HashAlgorithm", "SHA1", TypeSymbol.Integer, isStatic: true, isConstant: true, description: "SHA-1 hash algorithm constant (1).");
        r.RegisterProperty("HashAlgorithm", "SHA256", TypeSymbol.Integer, isStatic: true, isConstant: true, description: "SHA-256 hash algorithm constant (2).");
        r.RegisterProperty("HashAlgorithm", "SHA512", TypeSymbol.Integer, isStatic: true, isConstant: true, description: "SHA-512 hash algorithm constant (3).");
    }
}
