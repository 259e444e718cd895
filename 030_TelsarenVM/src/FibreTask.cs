using Telsaren.Compiler;
using Telsaren.VM.Debugging;
namespace Telsaren.VM;

/// <summary>A Telsaren language concurrency primitive. Fibres are not OS threads.</summary>
public enum FibreState { Running, Suspended, Completed, Faulted }

/// <summary>Execution state exposed by a Telsaren Task.</summary>
public enum TaskState { Running, Completed, Faulted, Cancelled }
