/*
 * Declares, for the Telsaren compiler's built-in type registry, the script-visible surface of the
 * 2x2 Matrix type: constructors, component and preset properties, instance operations and two
 * static factories. Every entry is one call on the registry passed in, giving type name, member
 * name, ordered parameter list, result type and doc text, so nothing here computes matrix values.
 * Many operations come as a pair of overloads: one returns a fresh value, and the other takes an
 * out argument, writes into it and returns it. Separate Self-style methods change the receiver
 * instead.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    // ---- Matrix ---------------------------------------------------
    // 2x2 matrix with row-major components: Matrix(m00, m01, m10, m11).

    private static void RegisterMatrixMembers(BuiltInTypeRegistry r)
    {
        // All four constructors share the member name Constructor and differ only by parameter
        // list: none, one Number, one Matrix, or four Numbers. A single Number is read as an
        // angle, so Matrix(0) is a rotation by zero radians, not the zero matrix; Zero or SetZero
        // give that.
        r.RegisterMethod("Matrix", "Constructor", [], TypeSymbol.Matrix, doc: "Creates an identity 2x2 matrix.");
        r.RegisterMethod("Matrix", "Constructor", [Param("radians", TypeSymbol.Number)], TypeSymbol.Matrix, doc: "Creates a 2x2 rotation matrix for the specified angle in radians.");
        r.RegisterMethod("Matrix", "Constructor", [Param("m", TypeSymbol.Matrix)], TypeSymbol.Matrix, doc: "Creates a copy of another Matrix.");
        // Arguments are row-major, so Matrix(1, 2, 3, 4) has row 0 = (1, 2) and row 1 = (3, 4),
        // giving M01 = 2 and M10 = 3.
        r.RegisterMethod("Matrix", "Constructor", [Param("m00", TypeSymbol.Number), Param("m01", TypeSymbol.Number),
            Param("m10", TypeSymbol.Number), Param("m11", TypeSymbol.Number)],
            TypeSymbol.Matrix, doc: "Creates a 2x2 matrix with the specified row-major components.");

        // Components are declared as Double, while every parameter that supplies a component value
        // in this registration is typed Number.
        r.RegisterProperty("Matrix", "M00", TypeSymbol.Double, doc: "The row 0, column 0 component.");
        r.RegisterProperty("Matrix", "M01", TypeSymbol.Double, doc: "The row 0, column 1 component.");
        r.RegisterProperty("Matrix", "M10", TypeSymbol.Double, doc: "The row 1, column 0 component.");
        r.RegisterProperty("Matrix", "M11", TypeSymbol.Double, doc: "The row 1, column 1 component.");

        // Identity and Zero pass two extra true flags that the component properties leave at their
        // defaults. Their doc text promises a new instance on each read, so editing the returned
        // value does not affect later reads.
        r.RegisterProperty("Matrix", "Identity", TypeSymbol.Matrix, true, true, doc: "A new identity 2x2 matrix.");
        r.RegisterProperty("Matrix", "Zero", TypeSymbol.Matrix, true, true, doc: "A new 2x2 matrix with all components set to 0.");

        // Copy always yields a separate Matrix, while both Set overloads overwrite the receiver
        // and return it, which allows chained calls.
        r.RegisterMethod("Matrix", "Copy", [], TypeSymbol.Matrix, doc: "Returns a new Matrix with the same components.");
        r.RegisterMethod("Matrix", "Set", [Param("m", TypeSymbol.Matrix)], TypeSymbol.Matrix, doc: "Copies another Matrix's components into this Matrix and returns this Matrix.");
        r.RegisterMethod("Matrix", "Set", [Param("m00", TypeSymbol.Number), Param("m01", TypeSymbol.Number),
            Param("m10", TypeSymbol.Number), Param("m11", TypeSymbol.Number)],
            TypeSymbol.Matrix, doc: "Sets all four row-major components and returns this Matrix.");
        r.RegisterMethod("Matrix", "SetIdentity", [], TypeSymbol.Matrix, doc: "Sets this Matrix to identity and returns this Matrix.");
        r.RegisterMethod("Matrix", "SetZero", [], TypeSymbol.Matrix, doc: "Sets all components to 0 and returns this Matrix.");
        // SetRotation builds the same matrix as the one-Number constructor and the static
        // Rotation, but writes it into the receiver.
        r.RegisterMethod("Matrix", "SetRotation", [Param("radians", TypeSymbol.Number)], TypeSymbol.Matrix, doc: "Sets this Matrix to a 2D rotation matrix and returns this Matrix.");

        // With row-major storage the first column is (M00, M10). For Matrix(1, 2, 3, 4), AxisX
        // gives (1, 3) and AxisY gives (2, 4).
        r.RegisterMethod("Matrix", "AxisX", [], TypeSymbol.Vector2, doc: "Returns the first column of this Matrix as a new Vector2.");
        // The out parameter has the same Vector2 type as the result, so a caller can reuse one
        // vector across calls instead of allocating a new one each time.
        r.RegisterMethod("Matrix", "AxisX", [Param("out", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Writes the first column of this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "AxisY", [], TypeSymbol.Vector2, doc: "Returns the second column of this Matrix as a new Vector2.");
        r.RegisterMethod("Matrix", "AxisY", [Param("out", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Writes the second column of this Matrix into out and returns out.");

        // The aliases repeat the exact parameter lists of AxisX and AxisY, so either name accepts
        // the same argument shapes.
        r.RegisterMethod("Matrix", "GetAxisX", [], TypeSymbol.Vector2, doc: "Alias for AxisX().");
        r.RegisterMethod("Matrix", "GetAxisX", [Param("out", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Alias for AxisX(out).");
        r.RegisterMethod("Matrix", "GetAxisY", [], TypeSymbol.Vector2, doc: "Alias for AxisY().");
        r.RegisterMethod("Matrix", "GetAxisY", [Param("out", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Alias for AxisY(out).");

        r.RegisterMethod("Matrix", "Transform", [Param("v", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Returns v transformed by this Matrix.");
        // The (x, y) and (v, out) overloads both take two arguments and are told apart only by
        // parameter types, Number versus Vector2.
        r.RegisterMethod("Matrix", "Transform", [Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number)],
            TypeSymbol.Vector2, doc: "Returns the x/y pair transformed by this Matrix.");
        r.RegisterMethod("Matrix", "Transform", [Param("v", TypeSymbol.Vector2), Param("out", TypeSymbol.Vector2)],
            TypeSymbol.Vector2, doc: "Writes v transformed by this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "Transform", [Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number),
            Param("out", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Writes the transformed x/y pair into out and returns out.");

        // The product is this Matrix times m, and matrix products do not commute, so a.Multiply(b)
        // generally differs from b.Multiply(a).
        r.RegisterMethod("Matrix", "Multiply", [Param("m", TypeSymbol.Matrix)], TypeSymbol.Matrix,
            doc: "Returns the matrix product of this Matrix and m.");
        r.RegisterMethod("Matrix", "Multiply", [Param("m", TypeSymbol.Matrix), Param("out", TypeSymbol.Matrix)],
            TypeSymbol.Matrix, doc: "Writes the matrix product of this Matrix and m into out and returns out.");
        r.RegisterMethod("Matrix", "MultiplySelf", [Param("m", TypeSymbol.Matrix)], TypeSymbol.Matrix,
            doc: "Multiplies this Matrix by m in place and returns this Matrix.");
        // Scale and Divide change the receiver, while Scaled and Divided return copies. Abs and
        // Transpose below follow the same split between copy, out and Self forms.
        r.RegisterMethod("Matrix", "Scale", [Param("scalar", TypeSymbol.Number)], TypeSymbol.Matrix,
            doc: "Multiplies this Matrix by scalar in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Scaled", [Param("scalar", TypeSymbol.Number)], TypeSymbol.Matrix,
            doc: "Returns a copy of this Matrix multiplied by scalar.");
        r.RegisterMethod("Matrix", "Divide", [Param("scalar", TypeSymbol.Number)], TypeSymbol.Matrix,
            doc: "Divides this Matrix by scalar in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Divided", [Param("scalar", TypeSymbol.Number)], TypeSymbol.Matrix,
            doc: "Returns a copy of this Matrix divided by scalar.");
        // Negate is registered only in its in-place form, with no copy or out overload.
        r.RegisterMethod("Matrix", "Negate", [], TypeSymbol.Matrix, doc: "Negates all components in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Abs", [], TypeSymbol.Matrix, doc: "Returns a new Matrix with absolute component values.");
        r.RegisterMethod("Matrix", "Abs", [Param("out", TypeSymbol.Matrix)], TypeSymbol.Matrix,
            doc: "Writes absolute component values into out and returns out.");
        r.RegisterMethod("Matrix", "AbsSelf", [], TypeSymbol.Matrix,
            doc: "Replaces all components with their absolute values and returns this Matrix.");
        r.RegisterMethod("Matrix", "Transpose", [], TypeSymbol.Matrix, doc: "Returns a transposed copy of this Matrix.");
        r.RegisterMethod("Matrix", "Transpose", [Param("out", TypeSymbol.Matrix)], TypeSymbol.Matrix,
            doc: "Writes the transpose of this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "TransposeSelf", [], TypeSymbol.Matrix,
            doc: "Transposes this Matrix in place and returns this Matrix.");
        // A 2x2 determinant is M00*M11 - M01*M10. Matrix(1, 2, 2, 4) gives 4 - 4 = 0, so its
        // inverse is reported as the zero Matrix rather than as an error. Callers that must detect
        // this should test Determinant first.
        r.RegisterMethod("Matrix", "Inverse", [], TypeSymbol.Matrix,
            doc: "Returns the inverse of this Matrix. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        r.RegisterMethod("Matrix", "Inverse", [Param("out", TypeSymbol.Matrix)], TypeSymbol.Matrix,
            doc: "Writes the inverse of this Matrix into out and returns out. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        r.RegisterMethod("Matrix", "InvertSelf", [], TypeSymbol.Matrix,
            doc: "Replaces this Matrix with its inverse and returns this Matrix. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        // Solve follows the same singular rule and returns (0, 0). An invertible Matrix with b =
        // (0, 0) also yields (0, 0), so a zero result alone does not show singularity.
        r.RegisterMethod("Matrix", "Solve", [Param("b", TypeSymbol.Vector2)], TypeSymbol.Vector2,
            doc: "Solves Matrix * x = b for x without forming the inverse. Returns the zero Vector2 when this Matrix is singular.");
        r.RegisterMethod("Matrix", "Solve", [Param("b", TypeSymbol.Vector2), Param("out", TypeSymbol.Vector2)],
            TypeSymbol.Vector2, doc: "Solves Matrix * x = b for x without forming the inverse, writing the result into out and returning out. Returns the zero Vector2 when this Matrix is singular.");
        r.RegisterMethod("Matrix", "Determinant", [], TypeSymbol.Double, doc: "Returns this Matrix's determinant.");
        // The comparison is component by component. With epsilon 0.01, Matrix(1, 0, 0, 1) and
        // Matrix(1.005, 0, 0, 1) match, but a 0.02 gap in any single component fails.
        r.RegisterMethod("Matrix", "ApproxEquals", [Param("m", TypeSymbol.Matrix), Param("epsilon", TypeSymbol.Number)],
            TypeSymbol.Boolean, doc: "Returns True if all components are within epsilon of m.");
        r.RegisterMethod("Matrix", "ToString", [], TypeSymbol.String, doc: "Returns a string representation of this Matrix.");

        // isStatic: true makes Rotation and ArrayOf callable on the type rather than on an
        // instance.
        r.RegisterMethod("Matrix", "Rotation", [Param("radians", TypeSymbol.Number)], TypeSymbol.Matrix, isStatic: true,
            doc: "Returns a 2x2 rotation matrix for the specified angle in radians.");
        // length is typed Integer, unlike the Number parameters elsewhere. The result type is
        // built with TypeSymbol.ArrayOf, so ArrayOf(3) gives an array of Matrix holding three
        // separate identity matrices.
        r.RegisterMethod("Matrix", "ArrayOf", [Param("length", TypeSymbol.Integer)],
            TypeSymbol.ArrayOf(TypeSymbol.Matrix), isStatic: true,
            doc: "Returns an array containing length new identity Matrix instances.");
    }
}
