/*
 * An immutable file, line and column position, compared field by field, with the file name
 * compared ordinally.
 */
namespace Telsaren.Compiler;

public readonly struct SourceLocation(string file, int line, int column) : IEquatable<SourceLocation>
{
    public static readonly SourceLocation None = new("<unknown>", 0, 0);

    public string File { get; } = file;

    public int Line { get; } = line;

    public int Column { get; } = column;

    public bool Equals(SourceLocation other)
    {
        return File == other.File && Line == other.Line && Column == other.Column;
    }

    public override bool Equals(object? obj) => obj is SourceLocation other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(File, Line, Column);

    public override string ToString() => Line == 0 ? File : $"{File}:{Line}:{Column}";

    public static bool operator ==(SourceLocation left, SourceLocation right) => left.Equals(right);

    public static bool operator !=(SourceLocation left, SourceLocation right) => !left.Equals(right);
}
