/*
 * Declares to the compiler's built-in type registry the static members that script code may call
 * on Crypto, and the constants on HashAlgorithm. Each entry gives a name, a parameter list, a
 * return type and doc text, and no behaviour is defined here. The two registration methods share
 * nothing but the registry passed in, and neither reads what the other registers. The algorithm
 * parameter of HMAC and PBKDF2 is an Integer, the same type the HashAlgorithm constants are
 * registered with, which is what ties the two groups together.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata {

	#region Crypto

	/// <summary>
	/// Overloads are made by reusing a name with a different parameter list. Several operations
	/// come as a String form and a MemoryBlock form. For Encrypt and Decrypt the return type
	/// follows the input, so a String gives a String and a MemoryBlock gives a MemoryBlock.
	/// </summary>
	private static void RegisterStudioScriptCryptoMembers(BuiltInTypeRegistry r) {
		// Takes an empty parameter list and returns a MemoryBlock, the same type as the key
		// parameter of Encrypt and Decrypt.
		r.RegisterMethod("Crypto", "GenerateEncryptionKey",
			[], TypeSymbol.MemoryBlock, isStatic: true,
			doc: "Returns a new cryptographically secure 256-bit encryption key.");
		r.RegisterMethod("Crypto", "Encrypt",
			[Param("plainText", TypeSymbol.String), Param("key", TypeSymbol.MemoryBlock)],
			TypeSymbol.String, isStatic: true,
			doc: "Encrypts UTF-8 text using AES-256-GCM and returns a versioned Base64 envelope.");
		r.RegisterMethod("Crypto", "Encrypt",
			[Param("data", TypeSymbol.MemoryBlock), Param("key", TypeSymbol.MemoryBlock)],
			TypeSymbol.MemoryBlock, isStatic: true,
			doc: "Encrypts bytes using AES-256-GCM and returns a versioned binary envelope.");
		r.RegisterMethod("Crypto", "Decrypt",
			[Param("encryptedText", TypeSymbol.String), Param("key", TypeSymbol.MemoryBlock)],
			TypeSymbol.String, isStatic: true,
			doc: "Authenticates and decrypts a Base64 envelope produced by Encrypt.");
		r.RegisterMethod("Crypto", "Decrypt",
			[Param("encryptedData", TypeSymbol.MemoryBlock), Param("key", TypeSymbol.MemoryBlock)],
			TypeSymbol.MemoryBlock, isStatic: true,
			doc: "Authenticates and decrypts a binary envelope produced by Encrypt.");
		// The password variants take and return only Strings; unlike Encrypt and Decrypt, no
		// MemoryBlock overload is registered for them.
		r.RegisterMethod("Crypto", "EncryptWithPassword",
			[Param("plainText", TypeSymbol.String), Param("password", TypeSymbol.String)],
			TypeSymbol.String, isStatic: true,
			doc: "Encrypts UTF-8 text using a password-derived AES-256-GCM key and returns a versioned Base64 envelope.");
		r.RegisterMethod("Crypto", "DecryptWithPassword",
			[Param("encryptedText", TypeSymbol.String), Param("password", TypeSymbol.String)],
			TypeSymbol.String, isStatic: true,
			doc: "Authenticates and decrypts a Base64 envelope produced by EncryptWithPassword.");
		// Both the String and MemoryBlock overloads of every hash function here return a String,
		// so callers get the same result type whichever input they pass.
		r.RegisterMethod("Crypto", "MD5",
			[Param("text", TypeSymbol.String)], TypeSymbol.String, isStatic: true,
			doc: "Returns the MD5 hash of UTF-8 text as a lowercase hex string.");
		r.RegisterMethod("Crypto", "MD5",
			[Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.String, isStatic: true,
			doc: "Returns the MD5 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
		r.RegisterMethod("Crypto", "SHA1",
			[Param("text", TypeSymbol.String)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-1 hash of UTF-8 text as a lowercase hex string.");
		r.RegisterMethod("Crypto", "SHA1",
			[Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-1 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
		r.RegisterMethod("Crypto", "SHA256",
			[Param("text", TypeSymbol.String)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-256 hash of UTF-8 text as a lowercase hex string.");
		r.RegisterMethod("Crypto", "SHA256",
			[Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-256 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
		r.RegisterMethod("Crypto", "SHA512",
			[Param("text", TypeSymbol.String)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-512 hash of UTF-8 text as a lowercase hex string.");
		r.RegisterMethod("Crypto", "SHA512",
			[Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.String, isStatic: true,
			doc: "Returns the SHA-512 hash of the exact bytes in a MemoryBlock as a lowercase hex string. Leaves the input unchanged.");
		// HMAC accepts key and data only as Strings and picks its algorithm by Integer; nothing in
		// this registration limits which integers are allowed.
		r.RegisterMethod("Crypto", "HMAC",
			[Param("key", TypeSymbol.String), Param("data", TypeSymbol.String), Param("algorithm", TypeSymbol.Integer)],
			TypeSymbol.String, isStatic: true,
			doc: "Returns the HMAC of data using the specified key and algorithm as a lowercase hex string.");
		// Takes only the password, so salt and cost settings are not part of the signature;
		// VerifyPassword takes that returned String back as its hash argument.
		r.RegisterMethod("Crypto", "HashPassword",
			[Param("password", TypeSymbol.String)], TypeSymbol.String, isStatic: true,
			doc: "Hashes a password using PBKDF2-HMAC-SHA256 with a random salt and safe defaults. Returns a self-describing string.");
		r.RegisterMethod("Crypto", "VerifyPassword",
			[Param("password", TypeSymbol.String), Param("hash", TypeSymbol.String)],
			TypeSymbol.Boolean, isStatic: true,
			doc: "Verifies a password against a hash produced by HashPassword. Uses constant-time comparison.");
		// Unlike HashPassword, salt, iteration count, key length and algorithm are all explicit
		// parameters here, with salt as a String and the other three as Integers.
		r.RegisterMethod("Crypto", "PBKDF2",
			[Param("password", TypeSymbol.String), Param("salt", TypeSymbol.String),
			 Param("iterations", TypeSymbol.Integer), Param("keyLength", TypeSymbol.Integer),
			 Param("algorithm", TypeSymbol.Integer)],
			TypeSymbol.String, isStatic: true,
			doc: "Derives a key from a password using PBKDF2. Returns a lowercase hex string.");
		// RandomBytes and RandomBytesRaw take the same Integer count and differ only in return
		// type, String against MemoryBlock, and they are registered under separate names.
		r.RegisterMethod("Crypto", "RandomBytes",
			[Param("count", TypeSymbol.Integer)], TypeSymbol.String, isStatic: true,
			doc: "Returns cryptographically secure random bytes as a lowercase hex string.");
		r.RegisterMethod("Crypto", "RandomBytesRaw",
			[Param("count", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, isStatic: true,
			doc: "Returns cryptographically secure random bytes.");
		// Registered for String pairs and for MemoryBlock pairs, both returning Boolean; there is
		// no overload mixing a String with a MemoryBlock.
		r.RegisterMethod("Crypto", "SecureEquals",
			[Param("a", TypeSymbol.String), Param("b", TypeSymbol.String)],
			TypeSymbol.Boolean, isStatic: true,
			doc: "Compares two strings in constant time to prevent timing attacks.");
		r.RegisterMethod("Crypto", "SecureEquals",
			[Param("a", TypeSymbol.MemoryBlock), Param("b", TypeSymbol.MemoryBlock)],
			TypeSymbol.Boolean, isStatic: true,
			doc: "Compares two MemoryBlocks in constant time to prevent timing attacks.");
	}

	/// <summary>
	/// Registers four static constant Integer properties. No value is passed in these calls, so the
	/// numbers 0 to 3 appear here only in the doc text.
	/// </summary>
	private static void RegisterHashAlgorithmMembers(BuiltInTypeRegistry r) {
		r.RegisterProperty("HashAlgorithm", "MD5", TypeSymbol.Integer, isStatic: true, isConst: true,
			doc: "MD5 hash algorithm constant (0).");
		r.RegisterProperty("HashAlgorithm", "SHA1", TypeSymbol.Integer, isStatic: true, isConst: true,
			doc: "SHA-1 hash algorithm constant (1).");
		r.RegisterProperty("HashAlgorithm", "SHA256", TypeSymbol.Integer, isStatic: true, isConst: true,
			doc: "SHA-256 hash algorithm constant (2).");
		r.RegisterProperty("HashAlgorithm", "SHA512", TypeSymbol.Integer, isStatic: true, isConst: true,
			doc: "SHA-512 hash algorithm constant (3).");
	}

	#endregion
}
