/*
 * Holds a set of PNG app icons: an optional default image plus one image per pixel size, kept
 * sorted by size. The constructor copies every byte array it is given, and the accessors hand out
 * fresh copies, so outside code cannot change the stored bytes. Changes never modify an instance:
 * WithDefault and WithRepresentation build a new set through the constructor, so each new per-size
 * image is validated and copied again. ContentEquals compares sets by their bytes, not by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Models;

public sealed class ApplicationIconSet
{
    public static IReadOnlyList<int> SupportedSizes { get; } = Array.AsReadOnly(new[] { 16, 20, 24, 32, 40, 48, 64, 128, 256, 512, 1024 });

    public static ApplicationIconSet Empty { get; } = new();

    private readonly byte[]? _defaultPng;
    private readonly SortedDictionary<int, byte[]> _representations;

    public ApplicationIconSet(byte[]? defaultPng = null, IReadOnlyDictionary<int, byte[]>? representations = null)
    {
        _defaultPng = defaultPng?.ToArray();
        _representations = new SortedDictionary<int, byte[]>();
        if (representations is null)
            return;

        foreach (var (size, png) in representations)
        {
            // Each per-size image is passed to ValidatePng together with its size before it is
            // stored; the default image is not passed to it.
            Services.ApplicationIconResolver.ValidatePng(png, size);
            _representations.Add(size, png.ToArray());
        }
    }

    public byte[]? DefaultPng => _defaultPng?.ToArray();

    public IReadOnlyDictionary<int, byte[]> Representations =>
        _representations.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());

    /// <summary>
    /// A zero-length default counts as no default, so new ApplicationIconSet(new byte[0]) is empty.
    /// </summary>
    public bool IsEmpty => (_defaultPng is null || _defaultPng.Length == 0) && _representations.Count == 0;

    public bool HasRepresentation(int size) => _representations.ContainsKey(size);

    public ApplicationIconSet WithDefault(byte[] png) => new(png, _representations);

    /// <summary>
    /// A null png removes that size; for example, WithRepresentation(32, null) on a set holding 16
    /// and 32 returns a set holding only 16.
    /// </summary>
    public ApplicationIconSet WithRepresentation(int size, byte[]? png)
    {
        var representations = new Dictionary<int, byte[]>(_representations);
        if (png is null)
        {
            representations.Remove(size);
        }
        else
        {
            representations[size] = png;
        }

        return new ApplicationIconSet(_defaultPng, representations);
    }

    public bool ContentEquals(ApplicationIconSet? other)
    {
        if (other is null) return false;
        if (!EqualBytes(_defaultPng, other._defaultPng)) return false;
        if (_representations.Count != other._representations.Count) return false;
        // The counts are equal and every key here is found in other, so the two sets of sizes
        // match exactly.
        return _representations.All(pair => other._representations.TryGetValue(pair.Key, out var otherPng) && EqualBytes(pair.Value, otherPng));
    }

    private static bool EqualBytes(byte[]? left, byte[]? right)
    {
        if (left is null) return right is null;
        return right is not null && left.AsSpan().SequenceEqual(right);
    }
}
