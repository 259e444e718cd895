/*
 * Lays out Objective-C global blocks in unmanaged memory for macOS native calls. It also turns a
 * list of discovered speech voices into unique display labels, with a lookup from a label or a
 * plain voice name back to a voice identifier. MacObjectiveCBlock looks up the global block class
 * once in its static constructor and shares one descriptor with every block it builds. The
 * catalogue filters and deduplicates voices, qualifies names that clash, then appends bracketed
 * tokens until no two labels match ignoring case. TryResolve reads a frozen map that the
 * constructor builds last.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Builds Objective-C global blocks that pass their receiver context to native code.
/// </summary>
internal static class MacObjectiveCBlock
{
    /// <summary>
    /// Only Size is nonzero, so blocks carry no copy or dispose helpers and no signature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
        public nint Copy;
        public nint Dispose;
        public nint Signature;
    }

    /// <summary>
    /// The context pointer sits right after the 32-byte header (isa, flags, reserved, invoke,
    /// descriptor), so a block is 32 plus one pointer, which is 40 bytes with 8-byte pointers.
    /// </summary>
    internal const int ContextOffset = 32;
    /// <summary>
    /// The Blocks ABI global flag; the runtime treats a global block as static and does not copy or
    /// release it.
    /// </summary>
    private const int BlockIsGlobal = 1 << 28;

    private static readonly nint GlobalBlockClass;
    private static readonly nint Descriptor;

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    private static extern nint dlsym(nint handle, string symbol);

    static MacObjectiveCBlock()
    {
        GlobalBlockClass = dlsym(new nint(-2), "_NSConcreteGlobalBlock");
        // Leaves Descriptor zero, and CreatePointer then returns zero on every call.
        if (GlobalBlockClass == 0)
        {
            return;
        }

        // Allocated once for the process and shared by every block.
        var descriptor = Marshal.AllocHGlobal(Unsafe.SizeOf<BlockDescriptor>());
        Marshal.StructureToPtr(new BlockDescriptor
        {
            Reserved = 0,
            Size = (nuint)ContextOffset + (nuint)nint.Size,
            Copy = 0,
            Dispose = 0,
            Signature = 0
        }, descriptor, false);
        Descriptor = descriptor;
    }

    private static nint CreatePointer(nint invoke, nint context)
    {
        if (GlobalBlockClass == 0)
        {
            return 0;
        }

        // The fixed offsets 8, 12, 16 and 24 assume 8-byte pointers.
        var blockPointer = Marshal.AllocHGlobal(ContextOffset + nint.Size);
        Marshal.WriteIntPtr(blockPointer, 0, GlobalBlockClass);
        Marshal.WriteInt32(blockPointer, 8, BlockIsGlobal);
        Marshal.WriteInt32(blockPointer, 12, 0);
        Marshal.WriteIntPtr(blockPointer, 16, invoke);
        Marshal.WriteIntPtr(blockPointer, 24, Descriptor);
        Marshal.WriteIntPtr(blockPointer, ContextOffset, context);
        return blockPointer;
    }

    internal static nint ResolveSymbol(string symbol) => dlsym(new nint(-2), symbol);

    /// <summary>
    /// A global block calling invoke, whose context is a new handle the owner points at itself
    /// (selfHandle.Target); zero where blocks cannot be made.
    /// </summary>
    internal static nint Create(nint invoke, out GCHandle selfHandle)
    {
        // The target starts null so the block can be built before its owner sets
        // selfHandle.Target; the invoke code can read the handle back at ContextOffset.
        selfHandle = GCHandle.Alloc(null);
        var block = CreatePointer(invoke, GCHandle.ToIntPtr(selfHandle));
        // Frees the handle on failure, so a zero result leaves the caller nothing to release.
        if (block == 0) selfHandle.Free();
        return block;
    }

    /// <summary>Whether the Objective-C object answers the selector.</summary>
    internal static bool RespondsToSelector(nint instance, string selector) =>
        instance != 0 && MacObjectiveC.SendBool(instance, "respondsToSelector:", MacObjectiveC.GetSelector(selector));
}

internal sealed record MacSpeechVoice(
    string Identifier,
    string Name,
    string Language,
    long Quality);

internal sealed record MacSpeechVoiceEntry(
    string Label,
    MacSpeechVoice Voice);

internal sealed class MacSpeechVoiceCatalogue
{
    /// <summary>
    /// Labels, name grouping and the final lookup all ignore case, so "ava" resolves like "Ava".
    /// </summary>
    private static readonly StringComparer LabelComparer = StringComparer.OrdinalIgnoreCase;

    private readonly FrozenDictionary<string, string> _identifiers;

    internal IReadOnlyList<MacSpeechVoiceEntry> Entries { get; }

    internal IReadOnlyList<string> Labels { get; }

    internal MacSpeechVoiceCatalogue(IEnumerable<MacSpeechVoice> discovered)
    {
        // Drops voices with blank names or identifiers, or with names or identifiers containing
        // NUL; the first voice per identifier wins.
        var voices = discovered
            .Where(voice => !string.IsNullOrWhiteSpace(voice.Identifier) &&
                            !voice.Identifier.Contains('\0') &&
                            !string.IsNullOrWhiteSpace(voice.Name) &&
                            !voice.Name.Contains('\0'))
            .DistinctBy(voice => voice.Identifier, StringComparer.Ordinal)
            .ToArray();
        // The first voice with each name, ignoring case, keeps that plain name as a lookup key.
        var legacyIdentifiers = new Dictionary<string, string>(LabelComparer);
        foreach (var voice in voices)
        {
            legacyIdentifiers.TryAdd(voice.Name, voice.Identifier);
        }

        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sameName in voices.GroupBy(voice => voice.Name, LabelComparer))
        {
            foreach (var sameLanguage in sameName.GroupBy(voice => voice.Language, LabelComparer))
            {
                foreach (var voice in sameLanguage)
                {
                    var label = voice.Name;
                    // Two "Ava" voices in en-US and fr-FR become "Ava (en-US)" and "Ava (fr-FR)";
                    // two en-US Enhanced ones both become "Ava (en-US, Enhanced)".
                    if (sameName.Count() > 1)
                    {
                        var language = string.IsNullOrWhiteSpace(voice.Language)
                            ? "Unknown language"
                            : voice.Language;
                        var qualifier = sameLanguage.Count() > 1
                            ? language + ", " + QualityName(voice.Quality)
                            : language;
                        label += " (" + qualifier + ")";
                    }

                    labels.Add(voice.Identifier, label);
                }
            }
        }

        // Repeats until no label collides with another label or with another voice's plain name.
        for (var depth = 0; ; depth++)
        {
            var identifiersToDisambiguate = labels
                .GroupBy(pair => pair.Value, LabelComparer)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group.Select(pair => pair.Key))
                .ToHashSet(StringComparer.Ordinal);
            foreach (var voice in voices)
            {
                // Stops a qualified label from shadowing a name key, e.g. a voice actually named
                // "Ava (en-US)".
                if (legacyIdentifiers.ContainsKey(labels[voice.Identifier]) &&
                    !LabelComparer.Equals(labels[voice.Identifier], voice.Name))
                {
                    identifiersToDisambiguate.Add(voice.Identifier);
                }
            }

            if (identifiersToDisambiguate.Count == 0)
            {
                break;
            }

            foreach (var identifier in identifiersToDisambiguate)
            {
                // The first pass appends the raw identifier; if ids "x" and "X" still clash
                // ignoring case, later passes append hex, giving "[78]" and "[58]".
                var token = depth == 0
                    ? identifier
                    : Convert.ToHexString(Encoding.UTF8.GetBytes(identifier));
                labels[identifier] += " [" + token + "]";
            }
        }

        // The ordinal tiebreak gives a stable order for labels equal ignoring case.
        var entries = voices
            .Select(voice => new MacSpeechVoiceEntry(labels[voice.Identifier], voice))
            .OrderBy(entry => entry.Label, LabelComparer)
            .ThenBy(entry => entry.Label, StringComparer.Ordinal)
            .ToArray();
        Entries = Array.AsReadOnly(entries);
        Labels = Array.AsReadOnly(entries.Select(entry => entry.Label).ToArray());

        // Labels are added after the plain names, so both forms resolve.
        foreach (var entry in entries)
        {
            legacyIdentifiers[entry.Label] = entry.Voice.Identifier;
        }

        _identifiers = legacyIdentifiers.ToFrozenDictionary(LabelComparer);
    }

    internal bool TryResolve(string selector, out string identifier) =>
        _identifiers.TryGetValue(selector, out identifier);

    /// <summary>
    /// Codes outside 1 to 3 print as, e.g., "Quality 7" using invariant digits.
    /// </summary>
    private static string QualityName(long quality) => quality switch
    {
        1 => "Default",
        2 => "Enhanced",
        3 => "Premium",
        _ => "Quality " + quality.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
