namespace Telsaren.StdLib.Desktop.PdfA3;

// The PDF object model PdfReader fills and PdfWriter serialises: the direct values of a classic
// PDF file, its numbered objects and its trailer.

/// <summary>A PDF the A-3 transform cannot read or write.</summary>
internal sealed class PdfA3TransformException(string message) : Exception(message);

internal abstract class PdfValue;

internal sealed class PdfName(string name) : PdfValue
{
    public string Name { get; } = name;
}

/// <summary>A string's raw bytes, and whether it was written in hexadecimal.</summary>
internal sealed class PdfString(byte[] bytes, bool hex) : PdfValue
{
    public byte[] Bytes { get; } = bytes;
    public bool Hex { get; } = hex;
}

/// <summary>An integer keeps its exact value; a real number is held as a double.</summary>
internal sealed class PdfNumber : PdfValue
{
    public PdfNumber(long value) => IntegerValue = value;

    public PdfNumber(double value) => RealValue = value;

    public long? IntegerValue { get; }
    public double? RealValue { get; }
}

internal sealed class PdfBoolean(bool value) : PdfValue
{
    public bool Value { get; } = value;
}

internal sealed class PdfNull : PdfValue
{
    public static readonly PdfNull Instance = new();

    private PdfNull()
    {
    }
}

/// <summary>An indirect reference: "number generation R".</summary>
internal sealed class PdfReference(int objectNumber, int generation) : PdfValue
{
    public int ObjectNumber { get; } = objectNumber;
    public int Generation { get; } = generation;
}

internal sealed class PdfArray : PdfValue
{
    public List<PdfValue> Items { get; } = [];

    public void Add(PdfValue value) => Items.Add(value);
}

/// <summary>Entries keep the order they were first set in; setting a key again replaces its value.</summary>
internal sealed class PdfDictionary : PdfValue
{
    private readonly List<KeyValuePair<PdfName, PdfValue>> _entries = [];

    public IReadOnlyList<KeyValuePair<PdfName, PdfValue>> Entries => _entries;

    public PdfValue? Get(string key) =>
        _entries.FirstOrDefault(entry => entry.Key.Name == key).Value;

    public void Set(string key, PdfValue value)
    {
        var index = _entries.FindIndex(entry => entry.Key.Name == key);
        var entry = new KeyValuePair<PdfName, PdfValue>(new PdfName(key), value);
        if (index < 0) _entries.Add(entry);
        else _entries[index] = entry;
    }
}

internal sealed class PdfStream : PdfValue
{
    public PdfDictionary Dictionary { get; init; } = new();
    public byte[] Data { get; init; } = [];
}

/// <summary>A PDF's version, its numbered objects in ascending order, and its trailer.</summary>
internal sealed class PdfDocument
{
    public int MinorVersion { get; init; }
    public PdfDictionary Trailer { get; init; } = new();
    public SortedDictionary<int, PdfValue> Objects { get; } = [];

    public void AddObject(int number, PdfValue value) => Objects[number] = value;

    public PdfValue? GetObject(int number) => Objects.GetValueOrDefault(number);
}
