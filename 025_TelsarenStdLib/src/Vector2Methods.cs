/*
 * Implements the script Vector2 type on top of a plain instance whose X and Y fields hold doubles.
 * Get reads those fields into a tuple after checking the class name, the static helpers do the
 * arithmetic on tuples, and Set or Make write a result back into the receiver or into a new native
 * instance. InPlace registers methods that overwrite and return the receiver, while the remaining
 * instance and shared methods build new vectors or return numbers. Make and Set are internal, so
 * other natives can produce vectors the same way.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for Vector2: a 2D vector held in the instance's X and Y fields. The in-place
/// methods change the receiver and return it; the others return new vectors.
/// </summary>
internal static class Vector2Methods
{
    private const string Type = "Vector2";

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod(Type, "Constructor", 0, (_, args) => Set(args[0], 0, 0));
        // Copies X and Y from another Vector2; a non-Vector2 argument raises TypeMismatch in Get.
        registry.RegisterNativeMethod(Type, "Constructor", 1, (_, args) => Set(args[0], Get(args[1])));
        registry.RegisterNativeMethod(Type, "Constructor", 2, (_, args) => Set(args[0], Number(args[1]), Number(args[2])));

        // Each read of these shared properties creates a new instance, so changing one in place
        // never affects later reads.
        registry.RegisterNativeSharedProperty(Type, "Zero", (e, _) => Make(e, 0, 0));
        registry.RegisterNativeSharedProperty(Type, "One", (e, _) => Make(e, 1, 1));
        registry.RegisterNativeSharedProperty(Type, "UnitX", (e, _) => Make(e, 1, 0));
        registry.RegisterNativeSharedProperty(Type, "UnitY", (e, _) => Make(e, 0, 1));

        registry.RegisterNativeMethod(Type, "Copy", 0, (e, args) => Make(e, Get(args[0])));
        registry.RegisterNativeMethod(Type, "Set", 1, (_, args) => Set(args[0], Get(args[1])));
        registry.RegisterNativeMethod(Type, "Set", 2, (_, args) => Set(args[0], Number(args[1]), Number(args[2])));
        InPlace(registry, "Add", 1, (v, a) => (v.X + Get(a[1]).X, v.Y + Get(a[1]).Y));
        InPlace(registry, "AddScaled", 2, (v, a) => (v.X + Get(a[1]).X * Number(a[2]), v.Y + Get(a[1]).Y * Number(a[2])));
        // Example: (5, 3).Subtract((1, 1)) changes the receiver to (4, 2) and returns it.
        InPlace(registry, "Subtract", 1, (v, a) => (v.X - Get(a[1]).X, v.Y - Get(a[1]).Y));
        InPlace(registry, "Multiply", 1, (v, a) => (v.X * Number(a[1]), v.Y * Number(a[1])));
        // Division by zero raises a script DivisionByZero error instead of producing infinities.
        InPlace(registry, "Divide", 1, (v, a) => (v.X / NonZero(Number(a[1])), v.Y / NonZero(Number(a[1]))));
        InPlace(registry, "MultiplyComponents", 1, (v, a) => (v.X * Get(a[1]).X, v.Y * Get(a[1]).Y));
        InPlace(registry, "DivideComponents", 1, (v, a) => (v.X / NonZero(Get(a[1]).X), v.Y / NonZero(Get(a[1]).Y)));
        // Left is a counterclockwise quarter turn, (1, 0) to (0, 1); right is clockwise, (1, 0) to
        // (0, -1).
        InPlace(registry, "LeftPerpendicular", 0, (v, _) => (-v.Y, v.X));
        InPlace(registry, "RightPerpendicular", 0, (v, _) => (v.Y, -v.X));
        InPlace(registry, "Negate", 0, (v, _) => (-v.X, -v.Y));
        InPlace(registry, "Normalize", 0, (v, _) => Normalized(v));
        InPlace(registry, "Rotate", 1, (v, a) => Rotated(v, Number(a[1])));
        // Example: (3, 4) clamped to length 2 becomes (1.2, 1.6); a vector already short enough
        // stays as it is.
        InPlace(registry, "ClampLength", 1, (v, a) => ClampLength(v, Number(a[1])));
        // Math.Clamp throws when a min component is greater than the matching max component.
        InPlace(registry, "Clamp", 2, (v, a) => Clamp(v, Get(a[1]), Get(a[2])));

        registry.RegisterNativeMethod(Type, "Normalized", 0, (e, args) => Make(e, Normalized(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "Rotated", 1, (e, args) => Make(e, Rotated(Get(args[0]), Number(args[1]))));
        registry.RegisterNativeMethod(Type, "WithLength", 1, (e, args) =>
        {
            // A zero vector normalizes to (0, 0), so WithLength leaves it zero whatever length is
            // asked for.
            var unit = Normalized(Get(args[0]));
            var length = Number(args[1]);
            return Make(e, unit.X * length, unit.Y * length);
        });
        // Amount is not clamped: 0 gives this vector, 1 gives the target, 0.5 the midpoint, and
        // values outside 0 to 1 extrapolate.
        registry.RegisterNativeMethod(Type, "LerpTo", 2, (e, args) => Make(e, Lerp(Get(args[0]), Get(args[1]), Number(args[2]))));
        registry.RegisterNativeMethod(Type, "Length", 0, (_, args) => Value.Dbl(Length(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "LengthSquared", 0, (_, args) => Value.Dbl(Dot(Get(args[0]), Get(args[0]))));
        registry.RegisterNativeMethod(Type, "DistanceTo", 1, (_, args) => Value.Dbl(Length(Difference(Get(args[0]), Get(args[1])))));
        registry.RegisterNativeMethod(Type, "DistanceSquaredTo", 1, (_, args) =>
        {
            var d = Difference(Get(args[0]), Get(args[1]));
            return Value.Dbl(Dot(d, d));
        });
        registry.RegisterNativeMethod(Type, "Dot", 1, (_, args) => Value.Dbl(Dot(Get(args[0]), Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Cross", 1, (_, args) => Value.Dbl(Cross(Get(args[0]), Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Angle", 0, (_, args) => Value.Dbl(Angle(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "AngleTo", 1, (_, args) =>
        {
            var (a, b) = (Get(args[0]), Get(args[1]));
            // Signed angle in radians from a to b, positive counterclockwise. Example: from (1, 0)
            // to (0, 1) gives pi/2, and the reverse gives -pi/2.
            return Value.Dbl(Math.Atan2(Cross(a, b), Dot(a, b)));
        });
        registry.RegisterNativeMethod(Type, "ApproxEquals", 2, (_, args) =>
        {
            var (a, b, epsilon) = (Get(args[0]), Get(args[1]), Number(args[2]));
            // Each component is compared separately with an inclusive tolerance, so this is a box
            // test rather than a distance test.
            return Value.Bool(Math.Abs(a.X - b.X) <= epsilon && Math.Abs(a.Y - b.Y) <= epsilon);
        });
        registry.RegisterNativeMethod(Type, "ToString", 0, (_, args) =>
        {
            var v = Get(args[0]);
            // Invariant culture keeps the decimal point a period in every locale. Example: "(1.5,
            // -2)".
            return Value.Str(string.Create(CultureInfo.InvariantCulture, $"({v.X}, {v.Y})"));
        });

        // Gives the unit vector at the angle in radians, measured from the positive X axis.
        registry.RegisterNativeSharedMethod(Type, "FromAngle", 1, (e, args) => Make(e, Math.Cos(Number(args[0])), Math.Sin(Number(args[0]))));
        registry.RegisterNativeSharedMethod(Type, "ArrayOf", 1, (e, args) =>
        {
            var length = args[0].AsInt;
            if (length < 0)
                throw new RuntimeError("Vector2.ArrayOf requires a length of zero or more.", SourceLocation.None, ErrorCategory.InvalidArgument);
            // Every element is a separate new zero vector, so changing one never changes another;
            // a length of 0 gives an empty array.
            var items = new Value[length];
            for (var i = 0; i < items.Length; i++)
                items[i] = Make(e, 0, 0);
            return e.CreateArray(items);
        });
        registry.RegisterNativeSharedMethod(Type, "Dot", 2, (_, args) => Value.Dbl(Dot(Get(args[0]), Get(args[1]))));
        // Cross(a, b) is the scalar cross product; a number on either side gives the vector
        // product: Cross(s, v) = (-s*v.Y, s*v.X) and Cross(v, s) = (s*v.Y, -s*v.X).
        registry.RegisterNativeSharedMethod(Type, "Cross", 2, (e, args) =>
        {
            // The left argument is tested first, so two numbers reach Get on the right one and
            // fail with TypeMismatch.
            if (args[0].IsNumber)
            {
                var (s, v) = (Number(args[0]), Get(args[1]));
                return Make(e, -s * v.Y, s * v.X);
            }

            if (args[1].IsNumber)
            {
                var (v, s) = (Get(args[0]), Number(args[1]));
                return Make(e, s * v.Y, -s * v.X);
            }

            // Example: Cross((1, 0), (0, 1)) is 1, and swapping the arguments gives -1.
            return Value.Dbl(Cross(Get(args[0]), Get(args[1])));
        });
        registry.RegisterNativeSharedMethod(Type, "Distance", 2, (_, args) => Value.Dbl(Length(Difference(Get(args[0]), Get(args[1])))));
        registry.RegisterNativeSharedMethod(Type, "DistanceSquared", 2, (_, args) =>
        {
            var d = Difference(Get(args[0]), Get(args[1]));
            return Value.Dbl(Dot(d, d));
        });
        registry.RegisterNativeSharedMethod(Type, "Lerp", 3, (e, args) => Make(e, Lerp(Get(args[0]), Get(args[1]), Number(args[2]))));
        registry.RegisterNativeSharedMethod(Type, "Min", 2, (e, args) =>
        {
            var (a, b) = (Get(args[0]), Get(args[1]));
            // Component-wise: Min((1, 5), (3, 2)) is (1, 2), so the result can match neither
            // input.
            return Make(e, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        });
        registry.RegisterNativeSharedMethod(Type, "Max", 2, (e, args) =>
        {
            var (a, b) = (Get(args[0]), Get(args[1]));
            return Make(e, Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        });
        registry.RegisterNativeSharedMethod(Type, "Clamp", 3, (e, args) => Make(e, Clamp(Get(args[0]), Get(args[1]), Get(args[2]))));
    }

    private static void InPlace(IExecutionNativeRegistry registry, string name, int arity, Func<(double X, double Y), ReadOnlySpan<Value>, (double X, double Y)> change)
        => registry.RegisterNativeMethod(Type, name, arity, (_, args) => Set(args[0], change(Get(args[0]), args)));

    internal static (double X, double Y) Get(Value value)
    {
        // The class name must be exactly Vector2, and anything else, Nothing included, raises
        // TypeMismatch.
        if (!value.IsObject || value.AsObject.Class.Name != Type)
            throw new RuntimeError($"Expected Vector2, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
        var instance = value.AsObject;
        return (instance.GetField("X").AsNumber, instance.GetField("Y").AsNumber);
    }

    internal static Value Make(ITelsarenExecution execution, (double X, double Y) v) => Make(execution, v.X, v.Y);

    internal static Value Make(ITelsarenExecution execution, double x, double y) => Set(execution.CreateNativeInstance(Type), x, y);

    private static Value Set(Value target, (double X, double Y) v) => Set(target, v.X, v.Y);

    internal static Value Set(Value target, double x, double y)
    {
        target.AsObject.SetField("X", Value.Dbl(x));
        target.AsObject.SetField("Y", Value.Dbl(y));
        // Returns the same Value so in-place methods and constructors hand back the receiver
        // itself.
        return target;
    }

    private static double Number(Value value) => value.IsNumber
        ? value.AsNumber
        : throw new RuntimeError($"Expected a number, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static double NonZero(double divisor) => divisor != 0
        ? divisor
        : throw new RuntimeError("Division by zero.", SourceLocation.None, ErrorCategory.DivisionByZero);

    private static double Dot((double X, double Y) a, (double X, double Y) b) => a.X * b.X + a.Y * b.Y;

    private static double Cross((double X, double Y) a, (double X, double Y) b) => a.X * b.Y - a.Y * b.X;

    private static double Length((double X, double Y) v) => Math.Sqrt(Dot(v, v));

    private static double Angle((double X, double Y) v) => Math.Atan2(v.Y, v.X);

    /// <summary>
    /// Gives b minus a, the vector from a to b; the distance members use only its length.
    /// </summary>
    private static (double X, double Y) Difference((double X, double Y) a, (double X, double Y) b) => (b.X - a.X, b.Y - a.Y);

    /// <summary>A zero vector stays zero.</summary>
    private static (double X, double Y) Normalized((double X, double Y) v)
    {
        var length = Length(v);
        return length == 0 ? (0, 0) : (v.X / length, v.Y / length);
    }

    private static (double X, double Y) Rotated((double X, double Y) v, double radians)
    {
        var (sin, cos) = Math.SinCos(radians);
        // Standard rotation by the angle in radians. Example: (1, 0) rotated by pi/2 gives about
        // (0, 1), with a tiny floating-point error in X.
        return (v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    private static (double X, double Y) ClampLength((double X, double Y) v, double maxLength)
    {
        var length = Length(v);
        // The zero test leaves a zero vector unchanged and avoids dividing by a zero length.
        return length <= maxLength || length == 0 ? v : (v.X / length * maxLength, v.Y / length * maxLength);
    }

    private static (double X, double Y) Clamp((double X, double Y) v, (double X, double Y) min, (double X, double Y) max)
        => (Math.Clamp(v.X, min.X, max.X), Math.Clamp(v.Y, min.Y, max.Y));

    private static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double amount)
        => (a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount);
}
