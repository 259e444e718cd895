/*
 * Registers the native constructors, shared members and methods of the script Matrix type. Each
 * handler reads its receiver and operands into the immutable M value with Get, computes on M, and
 * then stores the result in one of three places: a new instance built by Make, the receiver itself
 * through Set, or a caller-supplied out object checked by Out. Vector operands and results go
 * through Vector2Methods in the same way. Number, Out and NonZero turn bad script input into a
 * RuntimeError with a matching ErrorCategory.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for Matrix: a 2x2 matrix held row-major in the instance's M00, M01, M10 and
/// M11 fields. Overloads taking an out argument write into it and return it; the *Self methods
/// and the in-place setters change the receiver and return it.
/// </summary>
internal static class MatrixMethods
{
    private const string Type = "Matrix";
    /// <summary>
    /// The order matches M's A, B, C, D. Set writes the fields by index here, but Get reads them by
    /// literal name, so both must change together.
    /// </summary>
    private static readonly string[] Fields = ["M00", "M01", "M10", "M11"];

    /// <summary>
    /// A is M00, B is M01, C is M10 and D is M11.
    /// </summary>
    private readonly record struct M(double A, double B, double C, double D)
    {
        public static readonly M Identity = new(1, 0, 0, 1);
        public double Determinant => A * D - B * C;
        /// <summary>
        /// The receiver is the left operand: a.Times(b) is a·b. Transforming by the product
        /// therefore applies b first and then a.
        /// </summary>
        public M Times(M o) => new(A * o.A + B * o.C, A * o.B + B * o.D, C * o.A + D * o.C, C * o.B + D * o.D);
        public M Scaled(double s) => new(A * s, B * s, C * s, D * s);

        /// <summary>A singular matrix inverts to zero.</summary>
        public M Inverse()
        {
            var det = Determinant;
            // Only an exact zero determinant takes the zero branch; a nearly singular matrix still
            // divides. For example, (2, 0, 0, 4) has det 8 and inverts to (0.5, 0, 0, 0.25).
            return det == 0 ? default : new M(D / det, -B / det, -C / det, A / det);
        }

        public static M Rotation(double radians)
        {
            var (sin, cos) = Math.SinCos(radians);
            // The angle is in radians and the first column is (cos, sin). Rotation(π/2) is about
            // (0, -1, 1, 0), which maps (1, 0) to (0, 1).
            return new M(cos, -sin, sin, cos);
        }
    }

    /// <summary>
    /// Wraps the VM in a VmNativeRegistry, so both overloads take the same registration path.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Constructor handlers get the newly created instance in args[0] and fill it in place.
        registry.RegisterNativeMethod(Type, "Constructor", 0, (_, args) => Set(args[0], M.Identity));
        // A single number is read as a rotation angle. Any other argument must be a Matrix to
        // copy, or Get throws TypeMismatch.
        registry.RegisterNativeMethod(Type, "Constructor", 1, (_, args) =>
            Set(args[0], args[1].IsNumber ? M.Rotation(Number(args[1])) : Get(args[1])));
        // The four numbers are M00, M01, M10 and M11, in row-major order.
        registry.RegisterNativeMethod(Type, "Constructor", 4, (_, args) => Set(args[0], FromNumbers(args, 1)));

        // Each read builds a fresh instance, so a script that changes the result cannot affect
        // later reads.
        registry.RegisterNativeSharedProperty(Type, "Identity", (e, _) => Make(e, M.Identity));
        registry.RegisterNativeSharedProperty(Type, "Zero", (e, _) => Make(e, default));

        registry.RegisterNativeMethod(Type, "Copy", 0, (e, args) => Make(e, Get(args[0])));
        registry.RegisterNativeMethod(Type, "Set", 1, (_, args) => Set(args[0], Get(args[1])));
        registry.RegisterNativeMethod(Type, "Set", 4, (_, args) => Set(args[0], FromNumbers(args, 1)));
        registry.RegisterNativeMethod(Type, "SetIdentity", 0, (_, args) => Set(args[0], M.Identity));
        registry.RegisterNativeMethod(Type, "SetZero", 0, (_, args) => Set(args[0], default));
        registry.RegisterNativeMethod(Type, "SetRotation", 1, (_, args) => Set(args[0], M.Rotation(Number(args[1]))));

        foreach (var prefix in new[] { "", "Get" })
        {
            // AxisX is the first column (M00, M10) and AxisY the second; these are the images of
            // (1, 0) and (0, 1). Each is registered both bare and with a "Get" prefix.
            registry.RegisterNativeMethod(Type, prefix + "AxisX", 0, (e, args) => { var m = Get(args[0]); return Vector2Methods.Make(e, m.A, m.C); });
            registry.RegisterNativeMethod(Type, prefix + "AxisX", 1, (_, args) => { var m = Get(args[0]); return Vector2Methods.Set(Out(args[1]), m.A, m.C); });
            registry.RegisterNativeMethod(Type, prefix + "AxisY", 0, (e, args) => { var m = Get(args[0]); return Vector2Methods.Make(e, m.B, m.D); });
            registry.RegisterNativeMethod(Type, prefix + "AxisY", 1, (_, args) => { var m = Get(args[0]); return Vector2Methods.Set(Out(args[1]), m.B, m.D); });
        }

        // Transform(v), Transform(x, y), Transform(v, out), Transform(x, y, out).
        registry.RegisterNativeMethod(Type, "Transform", 1, (e, args) => Vector2Methods.Make(e, Transform(Get(args[0]), Vector2Methods.Get(args[1]))));
        // Arity 2 is overloaded. A number in args[1] means (x, y) and returns a new vector;
        // anything else means (v, out) and writes into args[2].
        registry.RegisterNativeMethod(Type, "Transform", 2, (e, args) => args[1].IsNumber
            ? Vector2Methods.Make(e, Transform(Get(args[0]), (Number(args[1]), Number(args[2]))))
            : SetVector(Out(args[2]), Transform(Get(args[0]), Vector2Methods.Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Transform", 3, (_, args) =>
            SetVector(Out(args[3]), Transform(Get(args[0]), (Number(args[1]), Number(args[2])))));

        registry.RegisterNativeMethod(Type, "Multiply", 1, (e, args) => Make(e, Get(args[0]).Times(Get(args[1]))));
        // Both operands are read into M values before Set runs, so the out object may be the
        // receiver or the other operand.
        registry.RegisterNativeMethod(Type, "Multiply", 2, (_, args) => Set(Out(args[2]), Get(args[0]).Times(Get(args[1]))));
        registry.RegisterNativeMethod(Type, "MultiplySelf", 1, (_, args) => Set(args[0], Get(args[0]).Times(Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Scale", 1, (_, args) => Set(args[0], Get(args[0]).Scaled(Number(args[1]))));
        registry.RegisterNativeMethod(Type, "Scaled", 1, (e, args) => Make(e, Get(args[0]).Scaled(Number(args[1]))));
        // A zero divisor is rejected before the reciprocal is taken; division is otherwise done as
        // scaling by 1/s.
        registry.RegisterNativeMethod(Type, "Divide", 1, (_, args) => Set(args[0], Get(args[0]).Scaled(1 / NonZero(Number(args[1])))));
        registry.RegisterNativeMethod(Type, "Divided", 1, (e, args) => Make(e, Get(args[0]).Scaled(1 / NonZero(Number(args[1])))));
        registry.RegisterNativeMethod(Type, "Negate", 0, (_, args) => Set(args[0], Get(args[0]).Scaled(-1)));
        registry.RegisterNativeMethod(Type, "Abs", 0, (e, args) => Make(e, Abs(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "Abs", 1, (_, args) => Set(Out(args[1]), Abs(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "AbsSelf", 0, (_, args) => Set(args[0], Abs(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "Transpose", 0, (e, args) => Make(e, Transposed(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "Transpose", 1, (_, args) => Set(Out(args[1]), Transposed(Get(args[0]))));
        registry.RegisterNativeMethod(Type, "TransposeSelf", 0, (_, args) => Set(args[0], Transposed(Get(args[0]))));
        // A singular matrix yields the zero matrix here rather than an error, unlike Divide.
        registry.RegisterNativeMethod(Type, "Inverse", 0, (e, args) => Make(e, Get(args[0]).Inverse()));
        registry.RegisterNativeMethod(Type, "Inverse", 1, (_, args) => Set(Out(args[1]), Get(args[0]).Inverse()));
        registry.RegisterNativeMethod(Type, "InvertSelf", 0, (_, args) => Set(args[0], Get(args[0]).Inverse()));
        // Returns the vector x with receiver·x equal to the given vector.
        registry.RegisterNativeMethod(Type, "Solve", 1, (e, args) => Vector2Methods.Make(e, Solve(Get(args[0]), Vector2Methods.Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Solve", 2, (_, args) => SetVector(Out(args[2]), Solve(Get(args[0]), Vector2Methods.Get(args[1]))));
        registry.RegisterNativeMethod(Type, "Determinant", 0, (_, args) => Value.Dbl(Get(args[0]).Determinant));
        registry.RegisterNativeMethod(Type, "ApproxEquals", 2, (_, args) =>
        {
            // Every element must differ by at most epsilon. An epsilon of 0 needs exact equality,
            // and a NaN element never matches.
            var (a, b, epsilon) = (Get(args[0]), Get(args[1]), Number(args[2]));
            return Value.Bool(Math.Abs(a.A - b.A) <= epsilon && Math.Abs(a.B - b.B) <= epsilon &&
                              Math.Abs(a.C - b.C) <= epsilon && Math.Abs(a.D - b.D) <= epsilon);
        });
        registry.RegisterNativeMethod(Type, "ToString", 0, (_, args) =>
        {
            var m = Get(args[0]);
            // The invariant culture keeps '.' as the decimal separator in any locale; the identity
            // prints as [[1, 0], [0, 1]].
            return Value.Str(string.Create(CultureInfo.InvariantCulture, $"[[{m.A}, {m.B}], [{m.C}, {m.D}]]"));
        });

        // A shared method has no receiver, so the angle is args[0].
        registry.RegisterNativeSharedMethod(Type, "Rotation", 1, (e, args) => Make(e, M.Rotation(Number(args[0]))));
        registry.RegisterNativeSharedMethod(Type, "ArrayOf", 1, (e, args) =>
        {
            var length = args[0].AsInt;
            if (length < 0)
                throw new RuntimeError("Matrix.ArrayOf requires a length of zero or more.", SourceLocation.None, ErrorCategory.InvalidArgument);
            var items = new Value[length];
            for (var i = 0; i < items.Length; i++)
                items[i] = Make(e, M.Identity);
            return e.CreateArray(items);
        });
    }

    /// <summary>
    /// Multiplies the matrix by a column vector: (2, 0, 0, 4) applied to (1, 1) gives (2, 4).
    /// </summary>
    private static (double X, double Y) Transform(M m, (double X, double Y) v) => (m.A * v.X + m.B * v.Y, m.C * v.X + m.D * v.Y);

    /// <summary>Cramer's rule; a singular matrix gives the zero vector.</summary>
    private static (double X, double Y) Solve(M m, (double X, double Y) b)
    {
        var det = m.Determinant;
        // For m = (2, 0, 0, 4) and b = (2, 8), det is 8, giving ((8 - 0) / 8, (16 - 0) / 8) = (1,
        // 2).
        return det == 0 ? (0, 0) : ((b.X * m.D - m.B * b.Y) / det, (m.A * b.Y - b.X * m.C) / det);
    }

    private static M Abs(M m) => new(Math.Abs(m.A), Math.Abs(m.B), Math.Abs(m.C), Math.Abs(m.D));

    /// <summary>
    /// Swaps the off-diagonal elements B and C.
    /// </summary>
    private static M Transposed(M m) => new(m.A, m.C, m.B, m.D);

    /// <summary>
    /// start skips the receiver, so the four numbers are read from args[start] through args[start +
    /// 3].
    /// </summary>
    private static M FromNumbers(ReadOnlySpan<Value> args, int start)
        => new(Number(args[start]), Number(args[start + 1]), Number(args[start + 2]), Number(args[start + 3]));

    private static M Get(Value value)
    {
        // A non-object value, or an object of any class not named Matrix, is a TypeMismatch.
        if (!value.IsObject || value.AsObject.Class.Name != Type)
            throw new RuntimeError($"Expected Matrix, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
        var instance = value.AsObject;
        return new M(instance.GetField("M00").AsNumber, instance.GetField("M01").AsNumber,
            instance.GetField("M10").AsNumber, instance.GetField("M11").AsNumber);
    }

    private static Value Make(ITelsarenExecution execution, M m) => Set(execution.CreateNativeInstance(Type), m);

    /// <summary>
    /// Does not check the class of target. It returns target so that handlers can return the
    /// written object directly.
    /// </summary>
    private static Value Set(Value target, M m)
    {
        var instance = target.AsObject;
        instance.SetField(Fields[0], Value.Dbl(m.A));
        instance.SetField(Fields[1], Value.Dbl(m.B));
        instance.SetField(Fields[2], Value.Dbl(m.C));
        instance.SetField(Fields[3], Value.Dbl(m.D));
        return target;
    }

    private static Value SetVector(Value target, (double X, double Y) v) => Vector2Methods.Set(target, v.X, v.Y);

    /// <summary>
    /// Only checks that an object was given; a vector out argument is checked later by
    /// Vector2Methods.Set.
    /// </summary>
    private static Value Out(Value value) => value.IsObject
        ? value
        : throw new RuntimeError("The out argument is Nothing.", SourceLocation.None, ErrorCategory.NothingReference);

    private static double Number(Value value) => value.IsNumber
        ? value.AsNumber
        : throw new RuntimeError($"Expected a number, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Only an exact zero is rejected.
    /// </summary>
    private static double NonZero(double divisor) => divisor != 0
        ? divisor
        : throw new RuntimeError("Division by zero.", SourceLocation.None, ErrorCategory.DivisionByZero);
}
