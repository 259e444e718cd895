using Telsaren.Compiler;

namespace Telsaren.VM;

public class TelsarenFunction : TelsarenObject
{
    public string Name { get; }
    /// <summary>Friendly, single-line, non-mangled label for traces and diagnostics.</summary>
    public string DisplayName { get; set; }
    /// <summary>Maximum number of arguments (full parameter count).</summary>
    public int Arity { get; }
    /// <summary>Minimum number of arguments (required params only). Trailing optional params have defaults.</summary>
    public int MinArity { get; set; }
    /// <summary>True if function has param array — last param is Array&lt;T&gt;, collects rest args.</summary>
    public bool HasParamArray { get; set; }
    /// <summary>True if the function (or lambda) was declared with the Async keyword.</summary>
    public bool IsAsync { get; set; }
    public int UpvalueCount { get; set; }
    public string[] ParameterNames { get; set; }
    public string[] ParameterTypeNames { get; set; }
    public byte[] ParameterFlags { get; set; }
    public string ReturnTypeName { get; set; }
    public List<string> ReferencedTypeNames { get; set; }
    public string[] GenericTypeParameterNames { get; set; }
    public Chunk Chunk { get; }

    public override TelsarenClass? Class => null;

    public TelsarenFunction(string name, int arity)
    {
        Name = name;
        DisplayName = name;
        Arity = arity;
        // MinArity must be lowered explicitly when trailing optional parameters exist.
        MinArity = arity;              // default: all params required
        Chunk = new Chunk();
    }

    /// <summary>
    /// Recursively freeze this function and all child functions for buffered execution.
    /// Must be called after compilation is complete, before VM execution.
    /// </summary>
    public void FreezeRecursive()
    {
        // This guard stops repeated freezing when a child function is shared by several parents
        // or reachable again through constants.
        if (Chunk.IsFrozen) return; // already frozen

        Chunk.Freeze();

        // Recurse into child functions stored as constants
        var constants = Chunk.FrozenConstants;
        // Only direct function constants are visited here. Each child's own FreezeRecursive call
        // handles deeper nesting.
        for (int i = 0; i < constants.Length; i++)
        {
            if (constants[i] is TelsarenFunction childFn)
                childFn.FreezeRecursive();
        }
    }

    /// <summary>
    /// A null or empty name prints as "&lt;fn&gt;".
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? "<fn>" : $"<fn {Name}>";
}
