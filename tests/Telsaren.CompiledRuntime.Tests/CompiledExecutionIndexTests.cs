/*
 * Checks that an integer index too large for 32 bits is refused as out of range by both the read
 * and the write path, names the index in its message, and leaves the array unchanged.
 */
using Telsaren.CompiledRuntime;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime.Tests;

public sealed class CompiledExecutionIndexTests
{
    [Fact]
    public void AnIntegerIndexBeyondThirtyTwoBitsIsOutOfBoundsAndLeavesTheArrayAsItWas()
    {
        using var execution = new CompiledExecution();
        Value array = execution.CreateArrayFilledOwned(Value.Int(3), Value.Int(7));
        // The value is 4294967297, whose low 32 bits equal 1, so element 1 is read back afterwards
        // to show that the refused write did not land there.
        Value index = Value.Int((1L << 32) + 1);

        Assert.Equal(ErrorCategory.IndexOutOfRange, Assert.Throws<RuntimeError>(() => execution.ReadIndexOwned(array, index)).Category);
        var error = Assert.Throws<RuntimeError>(() => execution.SetIndex(array, index, Value.Int(99)));
        Assert.Equal(ErrorCategory.IndexOutOfRange, error.Category);
        Assert.Contains("4294967297", error.Message);
        Assert.Equal(7, execution.ReadIndexOwned(array, Value.Int(1)).AsInt);
        execution.ReleaseValue(array);
    }
}
