/*
 * Keeps Apple private keys as generic-password items in the macOS Keychain by calling the Security
 * and CoreFoundation frameworks directly. Each item is identified by a service name derived from
 * the profile directory and an account equal to the GUID reference. Query builds the attributes
 * the three operations share, QueryItems collects key/value pairs and releases the CoreFoundation
 * objects it created, and Dictionary turns the pairs into the CFDictionary passed to SecItemAdd,
 * SecItemCopyMatching or SecItemDelete. Each operation runs on the thread pool. A not-found status
 * is treated as absence, and any other non-zero status becomes one user-facing exception.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed class MobilePublishingKeychain(string profileDirectory) : IMobilePublishingSecrets
{
    /// <summary>
    /// The suffix is the uppercase hex SHA-256 of the full profile path, so separate profile
    /// directories keep separate items, while relative and absolute forms of the same path share
    /// one.
    /// </summary>
    private readonly string _service = "dev.telsaren.studio.mobile-publishing." + Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profileDirectory))));

    public Task StoreAsync(string reference, string privateKey) => Task.Run(() =>
    {
        using var query = Query(reference);
        var bytes = Encoding.UTF8.GetBytes(privateKey);
        try
        {
            // CFDataCreate copies the bytes into a CoreFoundation object owned by the query, which
            // is released on dispose; the managed copy is zeroed in the finally.
            query.Add("kSecValueData", query.Own(Native.CFDataCreate(0, bytes, bytes.Length)));
            using var attributes = query.Dictionary();
            // No result is requested; any non-zero status, including an existing item with the
            // same reference, throws through Check.
            Check(Native.SecItemAdd(attributes.Handle, 0));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    });

    public Task<string?> ReadAsync(string reference) => Task.Run(() =>
    {
        using var query = Query(reference);
        // kCFBooleanTrue comes from CoreFoundation, while the other constants are exported by
        // Security.
        query.Add("kSecReturnData", Native.Constant("kCFBooleanTrue", core: true));
        query.Add("kSecMatchLimit", Native.Constant("kSecMatchLimitOne"));
        using var attributes = query.Dictionary();
        var status = Native.SecItemCopyMatching(attributes.Handle, out var result);
        if (status == -25300) return null; // errSecItemNotFound
        Check(status);
        // Under the Copy naming rule, the caller owns the returned data, so it is wrapped to be
        // released; Owned also rejects a zero handle.
        using var resultItem = new Owned(result);
        var length = Native.CFDataGetLength(result);
        // The length is bounded to 1 through 16384 bytes before a managed buffer is allocated from
        // it.
        if (length is <= 0 or > 16384) throw new MobilePublishingException("The saved Apple key is invalid. Choose its original .p8 file and reconnect.");
        var bytes = new byte[(int)length];
        try
        {
            Marshal.Copy(Native.CFDataGetBytePtr(result), bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    });

    public Task DeleteAsync(string reference) => Task.Run(() =>
    {
        using var query = Query(reference);
        using var attributes = query.Dictionary();
        var status = Native.SecItemDelete(attributes.Handle);
        // Deleting an item that does not exist counts as success, so cleaning up twice does not
        // fail.
        if (status != -25300) Check(status);
    });

    private QueryItems Query(string reference)
    {
        // The platform check runs before any Native member is used, so the framework loads in
        // Native's static fields are never attempted elsewhere.
        if (!OperatingSystem.IsMacOS()) throw new MobilePublishingException("Apple publishing connections are available on macOS.");
        if (!Guid.TryParseExact(reference, "N", out _)) throw new MobilePublishingException("The saved Apple connection is invalid. Reconnect this project.");
        var items = new QueryItems();
        items.Add("kSecClass", Native.Constant("kSecClassGenericPassword"));
        items.Add("kSecAttrService", items.String(_service));
        items.Add("kSecAttrAccount", items.String(reference));
        // Items are kept off iCloud Keychain sync, and with authentication UI set to fail, a
        // locked keychain returns an error status instead of prompting the user; Check reports
        // that status.
        items.Add("kSecAttrSynchronizable", Native.Constant("kCFBooleanFalse", core: true));
        items.Add("kSecUseAuthenticationUI", Native.Constant("kSecUseAuthenticationUIFail"));
        return items;
    }

    private static void Check(int status)
    {
        if (status != 0) throw new MobilePublishingException("Studio could not access the Apple key in macOS Keychain. Unlock your login keychain and allow Studio access in Keychain Access, then try again.");
    }

    /// <summary>
    /// Owns one CoreFoundation reference and releases it with CFRelease on dispose; a zero handle
    /// from a failed create call throws immediately.
    /// </summary>
    private sealed class Owned : IDisposable
    {
        public Owned(nint handle)
        {
            if (handle == 0) throw new MobilePublishingException("macOS could not prepare secure Apple key storage.");
            Handle = handle;
        }

        internal nint Handle { get; }
        public void Dispose() => Native.CFRelease(Handle);
    }

    /// <summary>
    /// Only values passed through Own or String are owned; keys are framework constants and are
    /// never released.
    /// </summary>
    private sealed class QueryItems : IDisposable
    {
        private readonly List<Owned> _owned = [];
        private readonly List<nint> _keys = [];
        private readonly List<nint> _values = [];

        internal nint Own(nint item)
        {
            _owned.Add(new Owned(item));
            return item;
        }

        internal nint String(string value) => Own(Native.CFStringCreateWithCString(0, value, 0x08000100)); // UTF-8

        internal void Add(string key, nint value)
        {
            _keys.Add(Native.Constant(key));
            _values.Add(value);
        }

        /// <summary>
        /// With the CFType callbacks the dictionary retains its keys and values, so releasing the
        /// QueryItems objects after the dictionary is disposed stays balanced.
        /// </summary>
        internal Owned Dictionary() => new(Native.CFDictionaryCreate(
            0, _keys.ToArray(), _values.ToArray(), _keys.Count,
            Native.Symbol("kCFTypeDictionaryKeyCallBacks", core: true),
            Native.Symbol("kCFTypeDictionaryValueCallBacks", core: true)));

        public void Dispose()
        {
            foreach (var item in _owned) item.Dispose();
        }
    }

    private static class Native
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const string Core = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// Both frameworks are loaded by absolute path when Native is first used.
        /// </summary>
        private static readonly nint SecurityHandle = NativeLibrary.Load(Security);
        private static readonly nint CoreHandle = NativeLibrary.Load(Core);

        [DllImport(Security, EntryPoint = "SecItemAdd")] internal static extern int SecItemAdd(nint attributes, nint result);
        [DllImport(Security, EntryPoint = "SecItemCopyMatching")] internal static extern int SecItemCopyMatching(nint query, out nint result);
        [DllImport(Security, EntryPoint = "SecItemDelete")] internal static extern int SecItemDelete(nint query);
        [DllImport(Core, EntryPoint = "CFStringCreateWithCString")] internal static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);
        [DllImport(Core, EntryPoint = "CFDataCreate")] internal static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
        [DllImport(Core, EntryPoint = "CFDataGetLength")] internal static extern nint CFDataGetLength(nint data);
        [DllImport(Core, EntryPoint = "CFDataGetBytePtr")] internal static extern nint CFDataGetBytePtr(nint data);
        [DllImport(Core, EntryPoint = "CFDictionaryCreate")] internal static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);
        [DllImport(Core, EntryPoint = "CFRelease")] internal static extern void CFRelease(nint value);

        internal static nint Symbol(string name, bool core = false) => NativeLibrary.GetExport(core ? CoreHandle : SecurityHandle, name);
        /// <summary>
        /// Symbol gives the address of an exported variable; Constant reads the pointer stored
        /// there, which is the CoreFoundation object itself.
        /// </summary>
        internal static nint Constant(string name, bool core = false) => Marshal.ReadIntPtr(Symbol(name, core));
    }
}
