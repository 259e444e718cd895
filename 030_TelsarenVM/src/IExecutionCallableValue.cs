namespace Telsaren.VM;

/// <summary>A written-in-Telsaren callable value exposed through direct hosting.</summary>
public interface IExecutionCallableValue
{
    /// <summary>The exact language-visible display text for this callable.</summary>
    string DisplayString { get; }
}
