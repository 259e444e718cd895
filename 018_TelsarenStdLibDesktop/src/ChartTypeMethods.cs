/*
 * Defines integer codes for eight chart types and exposes them to the VM as a built-in enum class
 * named "ChartType". Each script-visible field carries the value of the matching constant.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// ChartType enum - chart types for data visualization.
/// </summary>
internal static class ChartTypeMethods
{
    /// <summary>
    /// The codes run from 0 to 7 with no gaps; Register copies each one into a field, so changing a
    /// constant here also changes what scripts read.
    /// </summary>
    internal const int Bar = 0;
    internal const int HorizontalBar = 1;
    internal const int Line = 2;
    internal const int Pie = 3;
    internal const int Doughnut = 4;
    internal const int Scatter = 5;
    internal const int StackedBar = 6;
    internal const int StackedHorizontalBar = 7;

    public static void Register(VM.VM vm)
    {
        var cls = new TelsarenClass("ChartType", null) { IsAbstract = true, IsEnum = true };
        cls.AddDeclaredField("Bar", Value.Int(Bar));
        cls.AddDeclaredField("HorizontalBar", Value.Int(HorizontalBar));
        cls.AddDeclaredField("Line", Value.Int(Line));
        cls.AddDeclaredField("Pie", Value.Int(Pie));
        cls.AddDeclaredField("Doughnut", Value.Int(Doughnut));
        cls.AddDeclaredField("Scatter", Value.Int(Scatter));
        cls.AddDeclaredField("StackedBar", Value.Int(StackedBar));
        cls.AddDeclaredField("StackedHorizontalBar", Value.Int(StackedHorizontalBar));
        // Registration comes last, after all eight fields are declared.
        vm.RegisterBuiltInClass(cls);
    }
}
