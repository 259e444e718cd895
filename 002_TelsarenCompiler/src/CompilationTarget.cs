/*
 * Names compilation target kinds and operating systems; None and Unspecified come first, so each
 * is its enum's default.
 */
namespace Telsaren.Compiler;

public enum CompilationTargetKind
{
    None,
    CommandLine,
    Desktop,
    Web,
    Worker,
    Mobile
}

public enum CompilationTargetOS
{
    Unspecified,
    Windows,
    MacOS,
    Linux
}
