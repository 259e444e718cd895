/*
 * Defines the VM's runtime exception. It carries a source location, an error category and a
 * user-visible exception type name, which is derived from the category unless one is given. It can
 * also hold extra fields, a host payload and the call stack where it arose. Every constructor
 * passes its message through SanitiseInternalNames, so generated member names are rewritten before
 * the message is stored. QuitException is a separate execution-control signal that carries only an
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Telsaren.Compiler;

namespace Telsaren.VM
{
    public class RuntimeError : Exception
    {
        public SourceLocation Location { get; }
        public ErrorCategory Category { get; }

        /// <summary>
        /// The VB-style exception type name that can be matched by user catch blocks,
        /// e.g. "DivisionByZeroException".
        /// </summary>
        public string ExceptionTypeName { get; }

        /// <summary>
        /// The full diagnostic message including exception type, e.g.
        /// "DivisionByZeroException: Division by zero" or
        /// "TypeMismatchException: Cannot add String and Integer."
        /// </summary>
        public string DiagnosticMessage => $"{ExceptionTypeName}: {Message}";

        /// <summary>Extra fields attached to the exception instance (e.g. StatusCode).</summary>
        public System.Collections.Generic.Dictionary<string, Value>? ExtraFields { get; init; }

        /// <summary>Opaque host-managed payload (e.g. a database result handle associated with this exception).</summary>
        public object? HostPayload { get; init; }

        /// <summary>
        /// Settable after construction, so the origin stack can be attached once the error is
        /// caught.
        /// </summary>
        public IReadOnlyList<DebugFrame>? OriginCallStack { get; set; }
        internal bool WasReportedToDebugger { get; set; }

        public RuntimeError(string message)
            : this(message, SourceLocation.None)
        {
        }

        /// <summary>
        /// With no category given, Category is General and the type name falls through to
        /// "RuntimeException".
        /// </summary>
        public RuntimeError(string message, SourceLocation location)
            : base(SanitiseInternalNames(message))
        {
            Location = location;
            Category = ErrorCategory.General;
            ExceptionTypeName = GetExceptionTypeName(Category);
        }

        public RuntimeError(string message, SourceLocation location, ErrorCategory category)
            : this(message, location, category, exceptionTypeName: null)
        {
        }

        public RuntimeError(string message, SourceLocation location, ErrorCategory category, string? exceptionTypeName)
            : base(SanitiseInternalNames(message))
        {
            Location = location;
            Category = category;
            // A null, empty or whitespace name falls back to the name derived from the category.
            ExceptionTypeName = string.IsNullOrWhiteSpace(exceptionTypeName)
                ? GetExceptionTypeName(category)
                : exceptionTypeName;
        }

        public RuntimeError(string message, SourceLocation location, Exception innerException)
            : base(SanitiseInternalNames(message), innerException)
        {
            Location = location;
            Category = ErrorCategory.General;
            ExceptionTypeName = GetExceptionTypeName(Category);
        }

        /// <summary>
        /// Produces the location, then the type-prefixed message, e.g. "&lt;location&gt;:
        /// TypeMismatchException: Cannot add String and Integer."
        /// </summary>
        public override string ToString() => $"{Location}: {DiagnosticMessage}";

        /// <summary>Returns the VB exception type name for a given error category.</summary>
        public static string GetExceptionTypeName(ErrorCategory category) => category switch
        {
            ErrorCategory.DivisionByZero  => "DivisionByZeroException",
            ErrorCategory.IndexOutOfRange => "IndexOutOfRangeException",
            ErrorCategory.TypeMismatch    => "TypeMismatchException",
            ErrorCategory.NothingReference => "NothingReferenceException",
            ErrorCategory.InvalidArgument => "InvalidArgumentException",
            ErrorCategory.KeyNotFound     => "KeyNotFoundException",
            ErrorCategory.IO              => "IOException",
            ErrorCategory.Network         => "NetworkException",
            ErrorCategory.RegEx           => "RegExException",
            ErrorCategory.Shell           => "ShellException",
            ErrorCategory.Database        => "DatabaseException",
            ErrorCategory.TaskCancelled   => "TaskCancelledException",
            ErrorCategory.Socket          => "SocketException",
            ErrorCategory.Serial          => "SerialException",
            _ => "RuntimeException"
        };

        /// <summary>
        /// Matches a generated event or handler name plus an optional slash suffix and keeps only
        /// the identifier. For example, "'$handler_Click/2'" becomes "'Click'", because the suffix
        /// stops at the quote.
        /// </summary>
        private static readonly Regex EventInternalNameRegex =
            new(@"\$(?:event|handler)_([A-Za-z_][A-Za-z0-9_]*)(?:/[^'\s\)\.;:]*)?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Same pattern for generated property accessors, so "$get_Name" becomes "Name".
        /// </summary>
        private static readonly Regex AccessorInternalNameRegex =
            new(@"\$(?:get|set)_([A-Za-z_][A-Za-z0-9_]*)(?:/[^'\s\)\.;:]*)?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Catches any remaining quoted identifier that starts with '$', e.g. "'$tmp0'", and
        /// replaces the whole quoted name with "'internal member'".
        /// </summary>
        private static readonly Regex QuotedInternalIdentifierRegex =
            new(@"'\$[A-Za-z_][A-Za-z0-9_]*'",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static string SanitiseInternalNames(string? message)
        {
            // Null, empty or '$'-free messages are returned unchanged without running any regex.
            if (string.IsNullOrEmpty(message) || !message.Contains('$', StringComparison.Ordinal))
                return message!;

            // Show generated member names by their source names in diagnostics.
            var clean = EventInternalNameRegex.Replace(message, "$1");
            // The event and accessor passes run first, so their quoted forms are already plain
            // names before the generic quoted pass runs.
            clean = AccessorInternalNameRegex.Replace(clean, "$1");
            return QuotedInternalIdentifierRegex.Replace(clean, "'internal member'");
        }
    }

    /// <summary>
    /// Carries only an exit code; its message is the default Exception text.
    /// </summary>
    internal class QuitException : Exception, IExecutionControlSignal
    {
        public int ExitCode { get; }

        public QuitException(int exitCode)
        {
            ExitCode = exitCode;
        }
    }
}
