using Telsaren.VM.Debugging;

namespace Telsaren.VM;

/// <summary>Registration of the host timer Duration bridge.</summary>
public interface IExecutionTimerRegistry
{
    /// <summary>Installs the fixed instance Timer API and stores its host
    /// Duration converter without exposing host concepts to Telsaren code.</summary>
    void ConfigureTimerDuration(Func<Value, string, bool, TimeSpan> converter);
}

/// <summary>Registration of host binary integer vectorization.</summary>
public interface IExecutionIntegerBinaryRegistry
{
    /// <summary>Registers a recognized operation for pairwise integer host vectorization.</summary>
    void RegisterIntegerBinary(string name, Func<long, long, long> operation);
}

/// <summary>Registration of host Float vectorization.</summary>
public interface IExecutionDoubleUnaryRegistry
{
    /// <summary>Registers a recognized operation for Float host vectorization.</summary>
    void RegisterDoubleUnary(string name, Func<double, Value> operation);
}
