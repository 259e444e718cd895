/*
 * Declares shared lookup tables, two small helpers and the nested bookkeeping types of the
 * bytecode emitter, which visits both expressions and statements. Intrinsic type names and a
 * case-insensitive class-to-event map are fixed static data, built once for all emitter instances.
 * ClassContext and ModuleContext each link to an enclosing context, so nested classes and modules
 * form chains that can be walked outward. TryRegion, FunctionType and UpvalueInfo record the state
 * of the try block, function kind or captured variable being compiled.
 */
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Ten names, all read from TypeSymbol, so renaming a symbol there updates this list.
    /// </summary>
    private static readonly string[] LanguageIntrinsicTypeNames =
    [
        TypeSymbol.Object.Name, TypeSymbol.Boolean.Name, TypeSymbol.Number.Name, TypeSymbol.Integer.Name,
        TypeSymbol.Integer32.Name, TypeSymbol.UInteger32.Name, TypeSymbol.Double.Name, TypeSymbol.Decimal.Name,
        TypeSymbol.String.Name, TypeSymbol.DateTime.Name
    ];

    /// <summary>
    /// Keys match regardless of case, so "window" finds the Window entry.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> FallbackBuiltInEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Application"] = EventSet("AppearanceChanged", "UnhandledException", "UnobservedTaskException"),
        ["CommandLineApplication"] = EventSet("Run"),
        ["WorkerApplication"] = EventSet("Run"),
        ["WorkerJob"] = EventSet("Progress"),
        ["DesktopApplication"] = EventSet("Closing", "Opening", "NewDocument", "OpenDocument", "OpenURL", "ReopenRequested"),
        ["TrayIcon"] = EventSet("AvailabilityChanged"),
        ["Window"] = EventSet("Opening", "Opened", "Activated", "Deactivated", "CancelClosing", "Close", "Resize"),
        ["DesignerComponent"] = EventSet("Attached"),
        ["Control"] = EventSet("Opening", "MouseDown", "MouseUp", "MouseMove", "MouseDrag", "MouseWheel", "MouseEnter", "MouseExit", "FocusReceived", "FocusLost", "DragEnter", "DragOver", "DragExit", "Drop")
    };

    /// <summary>
    /// True when any parameter's type name is a key in the type checker's enum table; an overload
    /// with zero parameters gives false.
    /// </summary>
    bool IsEnumParameter(MemberDescriptor overload)
    {
        return overload.Parameters.Any(parameter => _typeCheckResult.EnumValues.ContainsKey(parameter.Type.Name));
    }

    /// <summary>
    /// Packs channels as 0xAARRGGBB, e.g. a=255, r=0x12, g=0x34, b=0x56 gives 0xFF123456 =
    /// 4279383126; the uint cast keeps a high alpha from turning the long negative.
    /// </summary>
    internal static long PackArgb(byte a, byte r, byte g, byte b)
    {
        return unchecked((uint)((a << 24) | (r << 16) | (g << 8) | b));
    }

    /// <summary>
    /// Pairs a stack index with the original name and its resolved module member.
    /// </summary>
    private readonly record struct ByRefStackTemp(int Index, string OriginalName, ResolvedModuleMemberInfo ModuleMember);

    /// <summary>
    /// Same pairing as ByRefStackTemp, but keyed by a local slot instead of a stack index.
    /// </summary>
    private readonly record struct ByRefLocalTemp(int Slot, string OriginalName, ResolvedModuleMemberInfo ModuleMember);

    /// <summary>
    /// Per-class record; every name set and map compares names ignoring case.
    /// </summary>
    private class ClassContext
    {
        public ClassContext(string name, bool hasSuperclass, bool isAbstract, ClassContext? enclosing)
        {
            Name = name;
            HasSuperclass = hasSuperclass;
            IsAbstract = isAbstract;
            Enclosing = enclosing;
        }

        public string Name { get; }
        public bool HasSuperclass { get; }
        public bool IsAbstract { get; }
        public ClassContext? Enclosing { get; }
        public HashSet<string> DeclaredFields { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DeclaredMethods { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DeclaredMethodArity { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DeclaredMethodNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One method name can map to several (int, int, bool) entries, one per tuple added.
        /// </summary>
        public Dictionary<string, List<(int, int, bool)>> DeclaredMethodArityRanges { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SharedMethodNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<(int, int, bool)>> SharedMethodArityRanges { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> EmittedMethods { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ComputedProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SharedComputedProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SharedFields { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> DeclaredFieldTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// QualifiedName is kept apart from the short Name.
    /// </summary>
    private class ModuleContext
    {
        public ModuleContext(string name, string qualifiedName, ModuleContext? enclosing)
        {
            Name = name;
            QualifiedName = qualifiedName;
            Enclosing = enclosing;
        }

        public string Name { get; }
        public string QualifiedName { get; }
        public ModuleContext? Enclosing { get; }
    }

    /// <summary>
    /// Stores the callback that emits finally code at a given source location, plus the handler
    /// flag and the loop count at entry.
    /// </summary>
    private sealed class TryRegion
    {
        public TryRegion(Action<SourceLocation> emitFinallyForEarlyExit, bool handlerActive, int loopCountAtEntry)
        {
            EmitFinallyForEarlyExit = emitFinallyForEarlyExit;
            HandlerActive = handlerActive;
            LoopCountAtEntry = loopCountAtEntry;
        }

        public Action<SourceLocation> EmitFinallyForEarlyExit { get; }
        public bool HandlerActive { get; }
        public int LoopCountAtEntry { get; }
    }

    /// <summary>
    /// Explicit values 0 to 6 fix each kind's number.
    /// </summary>
    private enum FunctionType
    {
        Script = 0,
        Function = 1,
        Method = 2,
        Constructor = 3,
        Destructor = 4,
        SharedMethod = 5,
        ComputedPropertyGetter = 6,
    }

    /// <summary>
    /// IsLocal and IsConst qualify the slot given by Index.
    /// </summary>
    private struct UpvalueInfo
    {
        public int Index;
        public bool IsLocal;
        public bool IsConst;
    }
}
