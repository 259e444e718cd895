/*
 * Wraps the native ada URL library through source-generated P/Invoke. It parses URLs, optionally
 * against a base, reads and replaces their parts, and parses, edits and re-serialises query
 * strings. Native objects are held in Handle, a SafeHandle that records whether it holds a URL or
 * a search-params object so that release calls the matching free function. Strings go in as UTF-8
 * byte arrays pinned with fixed, together with an explicit byte length. They come back as
 * NativeString values that Copy turns into managed strings, and the owned ones are freed in
 * finally blocks after copying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Telsaren.StdLib;

internal static unsafe partial class UrlNative
{
    private const string Library = "ada";
    internal const string Version = "4.0.0";

    /// <summary>
    /// Every import names its C entry point and uses cdecl. Only pointers, integers and sequential
    /// structs cross the boundary, so any change to a signature here must match the native function
    /// exactly.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "ada_get_version"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial nint GetVersion();
    [LibraryImport(Library, EntryPoint = "ada_parse"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial nint Parse(byte* input, nuint length);
    [LibraryImport(Library, EntryPoint = "ada_parse_with_base"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial nint ParseWithBase(byte* input, nuint length, byte* basis, nuint baseLength);
    [LibraryImport(Library, EntryPoint = "ada_is_valid"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial byte IsValid(nint url);
    [LibraryImport(Library, EntryPoint = "ada_free"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void Free(nint url);
    [LibraryImport(Library, EntryPoint = "ada_has_search"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial byte HasSearch(nint url);
    [LibraryImport(Library, EntryPoint = "ada_has_hash"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial byte HasHash(nint url);
    [LibraryImport(Library, EntryPoint = "ada_set_search"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void SetSearch(nint url, byte* value, nuint length);
    [LibraryImport(Library, EntryPoint = "ada_set_hash"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void SetHash(nint url, byte* value, nuint length);
    [LibraryImport(Library, EntryPoint = "ada_clear_search"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void ClearSearch(nint url);
    [LibraryImport(Library, EntryPoint = "ada_clear_hash"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void ClearHash(nint url);
    [LibraryImport(Library, EntryPoint = "ada_parse_search_params"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial nint ParseSearchParams(byte* value, nuint length);
    [LibraryImport(Library, EntryPoint = "ada_free_search_params"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void FreeQuery(nint query);
    [LibraryImport(Library, EntryPoint = "ada_search_params_get_entries"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial nint QueryEntries(nint query);
    [LibraryImport(Library, EntryPoint = "ada_search_params_entries_iter_has_next"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial byte QueryHasNext(nint iterator);
    [LibraryImport(Library, EntryPoint = "ada_free_search_params_entries_iter"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void FreeQueryIterator(nint iterator);
    [LibraryImport(Library, EntryPoint = "ada_search_params_append"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void QueryAppend(nint query, byte* key, nuint keyLength, byte* value, nuint valueLength);
    [LibraryImport(Library, EntryPoint = "ada_search_params_set"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void QuerySet(nint query, byte* key, nuint keyLength, byte* value, nuint valueLength);
    [LibraryImport(Library, EntryPoint = "ada_search_params_remove"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void QueryRemove(nint query, byte* key, nuint length);
    [LibraryImport(Library, EntryPoint = "ada_get_href"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetHref(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_protocol"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetProtocol(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_host"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetHost(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_hostname"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetHostname(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_port"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetPort(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_username"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetUsername(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_password"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetPassword(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_pathname"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetPathname(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_search"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetSearch(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_hash"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetHash(nint url);
    [LibraryImport(Library, EntryPoint = "ada_get_origin"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString GetOrigin(nint url);
    [LibraryImport(Library, EntryPoint = "ada_free_owned_string"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void FreeOwnedString(NativeString value);
    [LibraryImport(Library, EntryPoint = "ada_search_params_entries_iter_next"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativePair QueryNext(nint iterator);
    [LibraryImport(Library, EntryPoint = "ada_search_params_to_string"), UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial NativeString QueryString(nint query);

    /// <summary>
    /// The resolver must be installed before the first native call, because the library is loaded
    /// on that call. A static constructor runs once, so the registration is not repeated for the
    /// assembly.
    /// </summary>
    static UrlNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(UrlNative).Assembly, ResolveLibrary);
        // A version mismatch throws from the type initializer, which leaves every later use of
        // UrlNative failing with a TypeInitializationException.
        if (Marshal.PtrToStringUTF8(GetVersion()) != Version)
        {
            throw new InvalidOperationException(
                $"The installed Ada URL parser does not match Telsaren's required version {Version}.");
        }
    }

    /// <summary>
    /// Returns a Handle only when the native parser produced a non-null result that it also reports
    /// as valid. Otherwise the result is released and null comes back.
    /// </summary>
    internal static Handle? TryParse(string text, string? basis = null)
    {
        // The byte count, not the character count, is passed, so non-ASCII text is measured
        // correctly. The appended NUL is excluded from the length: "a" becomes two bytes and 1 is
        // passed.
        byte[] input = System.Text.Encoding.UTF8.GetBytes(text + "\0");
        byte[]?
            basisBytes = basis is null ? null : System.Text.Encoding.UTF8.GetBytes(basis + "\0");
        fixed (byte* inputPtr = input)
        fixed (byte* basisPtr = basisBytes)
        {
            // The handle is created as a URL handle (query false), so disposal calls Free rather
            // than FreeQuery.
            Handle handle = new(basis is null
                    ? Parse(inputPtr, (nuint)(input.Length - 1))
                    : ParseWithBase(
                        inputPtr,
                        (nuint)(input.Length - 1),
                        basisPtr,
                        (nuint)(basisBytes!.Length - 1)),
                false);
            if (!handle.IsInvalid && IsValid(handle.Value) != 0)
            {
                return handle;
            }

            // Dispose releases a parsed-but-invalid URL. A zero or -1 pointer counts as invalid
            // for this SafeHandle base, so release is skipped for it.
            handle.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Maps component numbers 0 to 9 to href, protocol, host, hostname, port, username, password,
    /// pathname, search and hash. Any other number throws ArgumentOutOfRangeException. The result
    /// is copied right away, and no free call is made for these strings.
    /// </summary>
    internal static string Component(Handle owner, int component) =>
        (component switch
        {
            0 => GetHref(owner.Value),
            1 => GetProtocol(owner.Value),
            2 => GetHost(owner.Value),
            3 => GetHostname(owner.Value),
            4 => GetPort(owner.Value),
            5 => GetUsername(owner.Value),
            6 => GetPassword(owner.Value),
            7 => GetPathname(owner.Value),
            8 => GetSearch(owner.Value),
            9 => GetHash(owner.Value),
            _ => throw new ArgumentOutOfRangeException(nameof(component))
        }).Copy();

    /// <summary>
    /// The origin is an owned native string. It is copied first and then freed in finally, so the
    /// memory is returned even if Copy throws.
    /// </summary>
    internal static string Origin(Handle owner)
    {
        NativeString value = GetOrigin(owner.Value);
        try
        {
            return value.Copy();
        }
        finally
        {
            FreeOwnedString(value);
        }
    }

    internal static bool HasQuery(Handle owner) => HasSearch(owner.Value) != 0;

    internal static bool HasFragment(Handle owner) => HasHash(owner.Value) != 0;

    /// <summary>
    /// The setter receives the value with a leading "?", and no NUL is added because the full array
    /// length is passed. SetFragment does the same with "#".
    /// </summary>
    internal static void SetQuery(Handle owner, string encoded)
    {
        byte[] value = System.Text.Encoding.UTF8.GetBytes("?" + encoded);
        fixed (byte* ptr = value) SetSearch(owner.Value, ptr, (nuint)value.Length);
    }

    internal static void SetFragment(Handle owner, string encoded)
    {
        byte[] value = System.Text.Encoding.UTF8.GetBytes("#" + encoded);
        fixed (byte* ptr = value) SetHash(owner.Value, ptr, (nuint)value.Length);
    }

    internal static void RemoveQuery(Handle owner) => ClearSearch(owner.Value);

    internal static void RemoveFragment(Handle owner) => ClearHash(owner.Value);

    /// <summary>
    /// The "?" prefix falls inside the passed length, and only the trailing NUL is excluded. The
    /// handle is marked as a query handle, so it is later freed with FreeQuery. A Handle is
    /// returned even when the native result is null, and callers can check IsInvalid.
    /// </summary>
    internal static Handle? ParseQuery(string encoded)
    {
        byte[] value = System.Text.Encoding.UTF8.GetBytes("?" + encoded + "\0");
        fixed (byte* ptr = value)
        {
            return new Handle(ParseSearchParams(ptr, (nuint)(value.Length - 1)), true);
        }
    }

    /// <summary>
    /// Pairs are collected in the iterator's order, including repeated keys. The iterator is freed
    /// in finally, so an overflow in Copy does not leak it.
    /// </summary>
    internal static List<KeyValuePair<string, string>> Pairs(Handle query)
    {
        var values = new List<KeyValuePair<string, string>>();
        nint iterator = QueryEntries(query.Value);
        try
        {
            while (QueryHasNext(iterator) != 0)
            {
                NativePair value = QueryNext(iterator);
                values.Add(new KeyValuePair<string, string>(value.Key.Copy(), value.Value.Copy()));
            }
        }
        finally
        {
            FreeQueryIterator(iterator);
        }

        return values;
    }

    internal static void Append(Handle query, string name, string value) =>
        EditQuery(query, name, value, true);

    internal static void Set(Handle query, string name, string value) =>
        EditQuery(query, name, value, false);

    /// <summary>
    /// Append adds another pair, while Set goes to the native set call. Both send the name and
    /// value as exact-length UTF-8 with no terminator.
    /// </summary>
    private static void EditQuery(Handle query, string name, string value, bool append)
    {
        byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(name);
        byte[] valueBytes = System.Text.Encoding.UTF8.GetBytes(value);
        // For an empty string the byte array is empty, and fixed then yields a null pointer. This
        // is passed along with length 0.
        fixed (byte* key = keyBytes)
        fixed (byte* data = valueBytes)
        {
            if (append)
            {
                QueryAppend(
                    query.Value,
                    key,
                    (nuint)keyBytes.Length,
                    data,
                    (nuint)valueBytes.Length);
            }
            else
            {
                QuerySet(
                    query.Value,
                    key,
                    (nuint)keyBytes.Length,
                    data,
                    (nuint)valueBytes.Length);
            }
        }
    }

    /// <summary>
    /// The name is sent as exact-length UTF-8, with an empty name giving a null pointer and length
    /// 0.
    /// </summary>
    internal static void Remove(Handle query, string name)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
        fixed (byte* ptr = bytes) QueryRemove(query.Value, ptr, (nuint)bytes.Length);
    }

    /// <summary>
    /// The serialised query comes back as an owned string and is freed after copying, as in Origin.
    /// </summary>
    internal static string SerialiseQuery(Handle query)
    {
        NativeString value = QueryString(query.Value);
        try
        {
            return value.Copy();
        }
        finally
        {
            FreeOwnedString(value);
        }
    }

    /// <summary>
    /// Returning zero lets the runtime fall back to its default probing, both for other library
    /// names and when the bundled file is missing. On a linux-x64 runtime the path is
    /// runtimes/linux-x64/native/libada.so under the application base directory.
    /// </summary>
    private static IntPtr ResolveLibrary(string name, Assembly assembly, DllImportSearchPath? _)
    {
        if (name != Library) return IntPtr.Zero;
        string native = OperatingSystem.IsWindows()
            ? "ada.dll"
            : OperatingSystem.IsMacOS()
                ? "libada.dylib"
                : "libada.so";
        string path = Path.Combine(
            AppContext.BaseDirectory,
            "runtimes",
            RuntimeInformation.RuntimeIdentifier,
            "native",
            native);
        return File.Exists(path) ? NativeLibrary.Load(path) : IntPtr.Zero;
    }

    /// <summary>
    /// Native functions return this struct by value, so its field order and types must stay as they
    /// are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeString
    {
        internal readonly byte* Data;
        internal readonly nuint Length;

        /// <summary>
        /// A zero length returns "" without reading Data, which may then be null. The checked cast
        /// throws OverflowException for lengths above int.MaxValue.
        /// </summary>
        internal string Copy() =>
            Length == 0
                ? ""
                : System.Text.Encoding.UTF8.GetString(Data, checked((int)Length));
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativePair
    {
        internal readonly NativeString Key;
        internal readonly NativeString Value;
    }

    /// <summary>
    /// Owns one native object. The _query flag set at construction decides which free function
    /// ReleaseHandle calls.
    /// </summary>
    internal sealed class Handle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly bool _query;

        /// <summary>
        /// Passing true makes the SafeHandle own the pointer, so Dispose or finalisation releases
        /// it once.
        /// </summary>
        internal Handle(nint value, bool query = false) : base(true)
        {
            _query = query;
            SetHandle(value);
        }

        internal nint Value => DangerousGetHandle();

        /// <summary>
        /// Returning true reports a successful release, since neither free function returns a
        /// status.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (_query) FreeQuery(handle);
            else Free(handle);
            return true;
        }
    }
}
