/*
 * Describes the script-visible surface of the built-in Matrix type by registering its
 * constructors, properties and methods with a BuiltInTypeRegistry. Each entry gives a parameter
 * list, a result type, a static flag and a documentation summary. No arithmetic happens here; the
 * entries describe signatures only. Overloads are separate registrations that share a type and
 * member name and differ in parameters. Many operations come in up to three forms: one returning a
 * new value, one filling and returning an out argument, and an in-place form that changes and
 * returns this Matrix.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Fills r with the Matrix members. The method is private to the partial StdLibMetadata class,
    /// so it runs only when called from elsewhere in that class.
    /// </summary>
    private static void RegisterMatrixMembers(BuiltInTypeRegistry r)
    {
        // Four Constructor overloads follow, told apart by parameter list: none, one Number, one
        // Matrix, or four Numbers. The two one-argument forms have the same count and differ only
        // by type, since radians is a Number and m is a Matrix.
        r.RegisterMethod("Matrix", "Constructor", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Creates an identity 2x2 matrix.");
        r.RegisterMethod("Matrix", "Constructor", new() { Param("radians", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Creates a 2x2 rotation matrix for the specified angle in radians.");
        r.RegisterMethod("Matrix", "Constructor", new() { Param("m", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Creates a copy of another Matrix.");
        // Components are given row-major, so Constructor(1, 2, 3, 4) builds rows (1, 2) and (3,
        // 4). That matrix is the running example in the comments below.
        r.RegisterMethod("Matrix", "Constructor", new() { Param("m00", TypeSymbol.Number), Param("m01", TypeSymbol.Number), Param("m10", TypeSymbol.Number), Param("m11", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Creates a 2x2 matrix with the specified row-major components.");

        // M00 through M11 name components by row, then column, in the same order as the
        // four-Number constructor arguments.
        r.RegisterProperty("Matrix", "M00", TypeSymbol.Double, hasGet: false, isStatic: false, docSummary: "The row 0, column 0 component.");
        r.RegisterProperty("Matrix", "M01", TypeSymbol.Double, hasGet: false, isStatic: false, docSummary: "The row 0, column 1 component.");
        r.RegisterProperty("Matrix", "M10", TypeSymbol.Double, hasGet: false, isStatic: false, docSummary: "The row 1, column 0 component.");
        r.RegisterProperty("Matrix", "M11", TypeSymbol.Double, hasGet: false, isStatic: false, docSummary: "The row 1, column 1 component.");
        // Identity and Zero are the only static properties here, and each is documented as
        // producing a new matrix on every read.
        r.RegisterProperty("Matrix", "Identity", TypeSymbol.Matrix, hasGet: true, isStatic: true, docSummary: "A new identity 2x2 matrix.");
        r.RegisterProperty("Matrix", "Zero", TypeSymbol.Matrix, hasGet: true, isStatic: true, docSummary: "A new 2x2 matrix with all components set to 0.");

        // Copy returns a fresh Matrix, while Set(m) overwrites this one and returns it so that
        // calls can be chained.
        r.RegisterMethod("Matrix", "Copy", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns a new Matrix with the same components.");
        r.RegisterMethod("Matrix", "Set", new() { Param("m", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Copies another Matrix's components into this Matrix and returns this Matrix.");
        r.RegisterMethod("Matrix", "Set", new() { Param("m00", TypeSymbol.Number), Param("m01", TypeSymbol.Number), Param("m10", TypeSymbol.Number), Param("m11", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Sets all four row-major components and returns this Matrix.");
        // SetIdentity, SetZero and SetRotation are the in-place counterparts of the Identity and
        // Zero properties and the static Rotation method.
        r.RegisterMethod("Matrix", "SetIdentity", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Sets this Matrix to identity and returns this Matrix.");
        r.RegisterMethod("Matrix", "SetZero", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Sets all components to 0 and returns this Matrix.");
        r.RegisterMethod("Matrix", "SetRotation", new() { Param("radians", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Sets this Matrix to a 2D rotation matrix and returns this Matrix.");

        // Axes are columns. For rows (1, 2) and (3, 4), AxisX is (1, 3) and AxisY is (2, 4). Each
        // axis has one form that allocates a new Vector2 and one that writes into out.
        r.RegisterMethod("Matrix", "AxisX", new() { }, TypeSymbol.Vector2, isStatic: false, docSummary: "Returns the first column of this Matrix as a new Vector2.");
        r.RegisterMethod("Matrix", "AxisX", new() { Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Writes the first column of this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "AxisY", new() { }, TypeSymbol.Vector2, isStatic: false, docSummary: "Returns the second column of this Matrix as a new Vector2.");
        r.RegisterMethod("Matrix", "AxisY", new() { Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Writes the second column of this Matrix into out and returns out.");
        // GetAxisX and GetAxisY repeat the AxisX and AxisY parameter lists and return types
        // exactly, so either spelling accepts the same calls.
        r.RegisterMethod("Matrix", "GetAxisX", new() { }, TypeSymbol.Vector2, isStatic: false, docSummary: "Alias for AxisX().");
        r.RegisterMethod("Matrix", "GetAxisX", new() { Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Alias for AxisX(out).");
        r.RegisterMethod("Matrix", "GetAxisY", new() { }, TypeSymbol.Vector2, isStatic: false, docSummary: "Alias for AxisY().");
        r.RegisterMethod("Matrix", "GetAxisY", new() { Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Alias for AxisY(out).");

        // Transform has four overloads. The input is either a Vector2 or separate x and y Numbers,
        // and the result is either a new Vector2 or written into out.
        r.RegisterMethod("Matrix", "Transform", new() { Param("v", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Returns v transformed by this Matrix.");
        r.RegisterMethod("Matrix", "Transform", new() { Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Returns the x/y pair transformed by this Matrix.");
        r.RegisterMethod("Matrix", "Transform", new() { Param("v", TypeSymbol.Vector2), Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Writes v transformed by this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "Transform", new() { Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number), Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Writes the transformed x/y pair into out and returns out.");
        // Multiply leaves this Matrix unchanged and either returns the product or writes it into
        // out. MultiplySelf stores the product in this Matrix instead.
        r.RegisterMethod("Matrix", "Multiply", new() { Param("m", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns the matrix product of this Matrix and m.");
        r.RegisterMethod("Matrix", "Multiply", new() { Param("m", TypeSymbol.Matrix), Param("out", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Writes the matrix product of this Matrix and m into out and returns out.");
        r.RegisterMethod("Matrix", "MultiplySelf", new() { Param("m", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Multiplies this Matrix by m in place and returns this Matrix.");
        // Scale and Divide change this Matrix, while Scaled and Divided return a changed copy.
        // Scaling rows (1, 2) and (3, 4) by 2 gives (2, 4) and (6, 8).
        r.RegisterMethod("Matrix", "Scale", new() { Param("scalar", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Multiplies this Matrix by scalar in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Scaled", new() { Param("scalar", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns a copy of this Matrix multiplied by scalar.");
        r.RegisterMethod("Matrix", "Divide", new() { Param("scalar", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Divides this Matrix by scalar in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Divided", new() { Param("scalar", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns a copy of this Matrix divided by scalar.");
        // Negate has only the in-place form, whereas Abs has copy and out forms plus AbsSelf.
        r.RegisterMethod("Matrix", "Negate", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Negates all components in place and returns this Matrix.");
        r.RegisterMethod("Matrix", "Abs", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns a new Matrix with absolute component values.");
        r.RegisterMethod("Matrix", "Abs", new() { Param("out", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Writes absolute component values into out and returns out.");
        r.RegisterMethod("Matrix", "AbsSelf", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Replaces all components with their absolute values and returns this Matrix.");
        // Transposing swaps M01 and M10, so rows (1, 2) and (3, 4) become (1, 3) and (2, 4).
        r.RegisterMethod("Matrix", "Transpose", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns a transposed copy of this Matrix.");
        r.RegisterMethod("Matrix", "Transpose", new() { Param("out", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Writes the transpose of this Matrix into out and returns out.");
        r.RegisterMethod("Matrix", "TransposeSelf", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Transposes this Matrix in place and returns this Matrix.");
        // All three inverse forms document that a zero determinant yields the zero Matrix rather
        // than failing. For example, rows (1, 2) and (2, 4) have determinant 1*4 - 2*2 = 0, so
        // they invert to zero.
        r.RegisterMethod("Matrix", "Inverse", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Returns the inverse of this Matrix. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        r.RegisterMethod("Matrix", "Inverse", new() { Param("out", TypeSymbol.Matrix) }, TypeSymbol.Matrix, isStatic: false, docSummary: "Writes the inverse of this Matrix into out and returns out. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        r.RegisterMethod("Matrix", "InvertSelf", new() { }, TypeSymbol.Matrix, isStatic: false, docSummary: "Replaces this Matrix with its inverse and returns this Matrix. A singular Matrix (zero determinant) inverts to the zero Matrix.");
        // Solve finds x with Matrix * x = b. Like the inverse forms, it is documented to return
        // the zero Vector2 rather than an error when the Matrix is singular, so a zero result does
        // not by itself show that b was zero.
        r.RegisterMethod("Matrix", "Solve", new() { Param("b", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Solves Matrix * x = b for x without forming the inverse. Returns the zero Vector2 when this Matrix is singular.");
        r.RegisterMethod("Matrix", "Solve", new() { Param("b", TypeSymbol.Vector2), Param("out", TypeSymbol.Vector2) }, TypeSymbol.Vector2, isStatic: false, docSummary: "Solves Matrix * x = b for x without forming the inverse, writing the result into out and returning out. Returns the zero Vector2 when this Matrix is singular.");
        // By the usual 2x2 rule this is M00*M11 - M01*M10. For rows (1, 2) and (3, 4) that gives 4
        // - 6 = -2.
        r.RegisterMethod("Matrix", "Determinant", new() { }, TypeSymbol.Double, isStatic: false, docSummary: "Returns this Matrix's determinant.");
        // The caller must supply epsilon, because no overload without it is registered.
        r.RegisterMethod("Matrix", "ApproxEquals", new() { Param("m", TypeSymbol.Matrix), Param("epsilon", TypeSymbol.Number) }, TypeSymbol.Boolean, isStatic: false, docSummary: "Returns True if all components are within epsilon of m.");
        r.RegisterMethod("Matrix", "ToString", new() { }, TypeSymbol.String, isStatic: false, docSummary: "Returns a string representation of this Matrix.");

        // Rotation is the static counterpart of Constructor(radians) and SetRotation.
        r.RegisterMethod("Matrix", "Rotation", new() { Param("radians", TypeSymbol.Number) }, TypeSymbol.Matrix, isStatic: true, docSummary: "Returns a 2x2 rotation matrix for the specified angle in radians.");
        // ArrayOf is the only member that takes an Integer. Its result type is built by
        // TypeSymbol.ArrayOf over Matrix, and each element is documented as a separate new
        // identity matrix.
        r.RegisterMethod("Matrix", "ArrayOf", new() { Param("length", TypeSymbol.Integer) }, TypeSymbol.ArrayOf(TypeSymbol.Matrix), isStatic: true, docSummary: "Returns an array containing length new identity Matrix instances.");
    }
}
