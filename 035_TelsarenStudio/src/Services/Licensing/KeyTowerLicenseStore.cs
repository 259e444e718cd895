/*
 * Keeps one activation record on disk, encrypted with AES-GCM under a random 32-byte device secret
 * stored in the same directory. GetDeviceId creates that secret on first use and derives the
 * identifier from it, while Load and Save only read it, so the secret must already exist, normally
 * through an earlier GetDeviceId call, or the read throws. Save turns the record into JSON, seals
 * it and writes it through a temp file and a move. Load reverses that layout.
 */
namespace Telsaren.Studio.Services.Licensing;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class KeyTowerLicenseStore(string directory)
{
    private string _directory = directory;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    private readonly string _secretPath = Path.Combine(directory, "device-secret.bin");
    private readonly string _activationPath = Path.Combine(directory, "activation.bin");

    internal bool HasActivation => File.Exists(_activationPath);

    internal string GetDeviceId()
    {
        var secret = ReadSecret(create: true);
        // The 32 secret bytes hash to a 64-character lowercase hex string, which stays the same
        // for as long as the secret file is kept.
        return Convert.ToHexStringLower(SHA256.HashData(secret));
    }

    internal KeyTowerLocalActivation? Load()
    {
        if (!File.Exists(_activationPath))
            return null;
        var source = File.ReadAllBytes(_activationPath);
        // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext, so a file of 28 bytes or
        // fewer holds no data and anything over 64 KiB is refused; a 128-byte file yields 100
        // plaintext bytes.
        if (source.Length <= NonceLength + TagLength || source.Length > 64 * 1024)
            throw new CryptographicException("Invalid saved licence record.");

        var plaintext = new byte[source.Length - NonceLength - TagLength];
        using var aes = new AesGcm(ReadSecret(), TagLength);
        // Decrypt checks the tag and throws if the bytes or the secret differ from those used in
        // Save, so a damaged file surfaces as an exception rather than a null.
        aes.Decrypt(source.AsSpan(0, NonceLength), source.AsSpan(NonceLength + TagLength),
            source.AsSpan(NonceLength, TagLength), plaintext);
        return JsonSerializer.Deserialize<KeyTowerLocalActivation>(plaintext)
            ?? throw new JsonException("Missing saved licence record.");
    }

    internal void Save(KeyTowerLocalActivation value)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value);
        var envelope = new byte[NonceLength + TagLength + plaintext.Length];
        // Each save draws a fresh random nonce, because GCM must not reuse a nonce with the same
        // key.
        RandomNumberGenerator.Fill(envelope.AsSpan(0, NonceLength));
        using var aes = new AesGcm(ReadSecret(), TagLength);
        aes.Encrypt(envelope.AsSpan(0, NonceLength), plaintext, envelope.AsSpan(NonceLength + TagLength),
            envelope.AsSpan(NonceLength, TagLength));
        // Overwrite is allowed here, unlike for the secret, so a new save replaces the previous
        // record.
        WriteAtomically(_activationPath, envelope, overwrite: true);
    }

    /// <summary>
    /// Only the activation is removed; the device secret, and with it the device id, stays.
    /// </summary>
    internal void Clear() => File.Delete(_activationPath);

    private byte[] ReadSecret(bool create = false)
    {
        if (create && !File.Exists(_secretPath))
        {
            // On Unix, a directory created here is owner-only, so other users cannot list it.
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(_directory);
            else
                Directory.CreateDirectory(_directory,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                WriteAtomically(_secretPath, RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(_secretPath))
            {
                // Another Studio instance won the freshly-created device secret.
            }
        }

        var key = File.ReadAllBytes(_secretPath);
        // The secret is always written as 32 bytes, so any other length is refused.
        if (key.Length != 32)
            throw new CryptographicException("Invalid saved device secret.");
        return key;
    }

    private static void WriteAtomically(string destination, byte[] data, bool overwrite = false)
    {
        // A GUID in the temp name keeps concurrent writers to one destination from sharing a temp
        // file.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew with no sharing, and mode 0600 on Unix, keep the temp file private to this
            // writer.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var file = new FileStream(temp, options))
            {
                file.Write(data);
                // Flushing to disk before the move means the destination only ever names fully
                // written bytes.
                file.Flush(flushToDisk: true);
            }
            // Without overwrite, Move throws IOException when the destination exists, which
            // ReadSecret relies on when two instances create the secret at once.
            File.Move(temp, destination, overwrite);
        }
        finally
        {
            // After a successful move the temp path no longer exists and File.Delete does nothing;
            // after a failure it removes the leftover temp file.
            File.Delete(temp);
        }
    }
}
