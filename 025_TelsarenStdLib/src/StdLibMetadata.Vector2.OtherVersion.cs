/*
 * Declares the Vector2 members visible to the Telsaren compiler by recording them in a
 * BuiltInTypeRegistry: constructors, properties and methods, each with parameter names and types,
 * a return type, boolean flags and a description string. No vector math runs here; the one method
 * only makes registration calls, one after another, all naming "Vector2" as the owning type.
 * Several names are registered more than once with different parameter lists, so the registry
 * receives overload sets rather than single entries. The method flag is false for constructors and
 * for entries whose descriptions refer to this Vector2, and true for the factory and all-operands
 * forms grouped at the end.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every call passes the literal "Vector2" as the owning type, so renaming the type means
    /// changing each string in this method.
    /// </summary>
    static void RegisterVector2Members(BuiltInTypeRegistry r)
    {
        // Three Constructor overloads, told apart by their parameter lists: none, two Number
        // components, or one Vector2 to copy. All three return Vector2 and pass false for the
        // flag.
        r.RegisterMethod("Vector2", "Constructor", [], TypeSymbol.Vector2, false, "Creates a Vector2 at (0, 0).");
        r.RegisterMethod("Vector2", "Constructor", [
            Param("x", TypeSymbol.Number),
            Param("y", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Creates a Vector2 with the specified X and Y components.");
        r.RegisterMethod("Vector2", "Constructor", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Creates a copy of another Vector2.");

        // Component properties report TypeSymbol.Double, while parameters that supply components
        // elsewhere use TypeSymbol.Number. Both boolean arguments are false here and true for the
        // four properties that follow.
        r.RegisterProperty("Vector2", "X", TypeSymbol.Double, false, false, "The X component.");
        r.RegisterProperty("Vector2", "Y", TypeSymbol.Double, false, false, "The Y component.");
        // Zero, One, UnitX and UnitY pass true for both booleans. Their descriptions promise a new
        // Vector2 on each read, for example (1, 0) for UnitX, so mutating one result through Add
        // or Set should not affect the next read.
        r.RegisterProperty("Vector2", "Zero", TypeSymbol.Vector2, true, true, "A new Vector2 with X and Y set to 0.");
        r.RegisterProperty("Vector2", "One", TypeSymbol.Vector2, true, true, "A new Vector2 with X and Y set to 1.");
        r.RegisterProperty("Vector2", "UnitX", TypeSymbol.Vector2, true, true, "A new Vector2 pointing along the positive X axis.");
        r.RegisterProperty("Vector2", "UnitY", TypeSymbol.Vector2, true, true, "A new Vector2 pointing along the positive Y axis.");

        // Set(v) and Set(x, y) share a name and a Vector2 return type, and differ only in their
        // parameter lists.
        r.RegisterMethod("Vector2", "Copy", [], TypeSymbol.Vector2, false,
            "Returns a new Vector2 with the same components.");
        r.RegisterMethod("Vector2", "Set", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Copies another Vector2's components into this Vector2 and returns this Vector2.");
        r.RegisterMethod("Vector2", "Set", [
            Param("x", TypeSymbol.Number),
            Param("y", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Sets both components and returns this Vector2.");
        // From Add through Clamp, every entry declares Vector2 as its return type, and its
        // description says this Vector2 is returned. That lets script code chain calls such as
        // v.Add(a).Multiply(2), with each step working on the same receiver.
        r.RegisterMethod("Vector2", "Add", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Adds v to this Vector2 in place and returns this Vector2.");
        // Per its description, with this = (1, 1), v = (2, 0) and scalar = 3, the receiver becomes
        // (1 + 6, 1 + 0) = (7, 1).
        r.RegisterMethod("Vector2", "AddScaled", [
            Param("v", TypeSymbol.Vector2),
            Param("scalar", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Adds v multiplied by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Subtract", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Subtracts v from this Vector2 in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Multiply", [
            Param("scalar", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Multiplies this Vector2 by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Divide", [
            Param("scalar", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Divides this Vector2 by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "MultiplyComponents", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Multiplies this Vector2 by v component-wise in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "DivideComponents", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Divides this Vector2 by v component-wise in place and returns this Vector2.");
        // Example: (3, 4) becomes (-4, 3).
        r.RegisterMethod("Vector2", "LeftPerpendicular", [], TypeSymbol.Vector2, false,
            "Rotates this Vector2 90 degrees counter-clockwise in place ((x, y) becomes (-y, x)) and returns this Vector2.");
        r.RegisterMethod("Vector2", "Negate", [], TypeSymbol.Vector2, false,
            "Negates both components in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Normalize", [], TypeSymbol.Vector2, false,
            "Normalizes this Vector2 in place and returns this Vector2.");
        // Example: (3, 4) becomes (4, -3), the opposite direction from LeftPerpendicular.
        r.RegisterMethod("Vector2", "RightPerpendicular", [], TypeSymbol.Vector2, false,
            "Rotates this Vector2 90 degrees clockwise in place ((x, y) becomes (y, -x)) and returns this Vector2.");
        r.RegisterMethod("Vector2", "Rotate", [
            Param("radians", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Rotates this Vector2 in place by radians and returns this Vector2.");
        // maxLength is a Number. Unlike most of its neighbours, the description does not say "in
        // place", but it still says this Vector2 is returned.
        r.RegisterMethod("Vector2", "ClampLength", [
            Param("maxLength", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Limits this Vector2's length to maxLength and returns this Vector2.");
        r.RegisterMethod("Vector2", "Clamp", [
            Param("min", TypeSymbol.Vector2),
            Param("max", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, false, "Clamps this Vector2 component-wise in place and returns this Vector2.");

        // Normalized, Rotated and WithLength pair with the in-place methods above. Per their
        // descriptions, they return a copy rather than this Vector2.
        r.RegisterMethod("Vector2", "Normalized", [], TypeSymbol.Vector2, false,
            "Returns a normalized copy of this Vector2.");
        r.RegisterMethod("Vector2", "Rotated", [
            Param("radians", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Returns a rotated copy of this Vector2.");
        r.RegisterMethod("Vector2", "WithLength", [
            Param("length", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Returns a copy of this Vector2 with the requested length.");
        // Example: from (0, 0) to target (10, 20) with amount 0.25, the interpolation gives (2.5,
        // 5).
        r.RegisterMethod("Vector2", "LerpTo", [
            Param("target", TypeSymbol.Vector2),
            Param("amount", TypeSymbol.Number),
        ], TypeSymbol.Vector2, false, "Returns the linear interpolation from this Vector2 to target.");
        // The scalar queries from here to AngleTo return TypeSymbol.Double. For (3, 4), Length is
        // 5 and LengthSquared is 25, which avoids a square root when only comparing sizes.
        r.RegisterMethod("Vector2", "Length", [], TypeSymbol.Double, false,
            "Returns this Vector2's length.");
        r.RegisterMethod("Vector2", "LengthSquared", [], TypeSymbol.Double, false,
            "Returns this Vector2's squared length.");
        r.RegisterMethod("Vector2", "DistanceTo", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Double, false, "Returns the distance from this Vector2 to v.");
        r.RegisterMethod("Vector2", "DistanceSquaredTo", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Double, false, "Returns the squared distance from this Vector2 to v.");
        r.RegisterMethod("Vector2", "Dot", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Double, false, "Returns the dot product of this Vector2 and v.");
        // The scalar 2D cross product is x1*y2 - y1*x2. For (1, 0) and (0, 1), that gives 1*1 -
        // 0*0 = 1.
        r.RegisterMethod("Vector2", "Cross", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Double, false, "Returns the scalar 2D cross product of this Vector2 and v.");
        r.RegisterMethod("Vector2", "Angle", [], TypeSymbol.Double, false,
            "Returns the angle of this Vector2 in radians.");
        r.RegisterMethod("Vector2", "AngleTo", [
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Double, false, "Returns the signed angle in radians from this Vector2 to v.");
        // ApproxEquals is the only entry returning TypeSymbol.Boolean. Its description compares
        // each component separately against epsilon, not the distance between the two vectors.
        r.RegisterMethod("Vector2", "ApproxEquals", [
            Param("v", TypeSymbol.Vector2),
            Param("epsilon", TypeSymbol.Number),
        ], TypeSymbol.Boolean, false, "Returns True if both components are within epsilon of v.");
        r.RegisterMethod("Vector2", "ToString", [], TypeSymbol.String, false,
            "Returns a string representation of this Vector2.");

        // Every entry from here to the end passes true for the flag, and its description names all
        // operands as parameters.
        r.RegisterMethod("Vector2", "FromAngle", [
            Param("radians", TypeSymbol.Number),
        ], TypeSymbol.Vector2, true, "Returns a unit Vector2 for the specified angle in radians.");
        // ArrayOf takes an Integer rather than a Number and returns
        // TypeSymbol.ArrayOf(TypeSymbol.Vector2). Per the description, length 3 yields three
        // separate zero Vector2 instances.
        r.RegisterMethod("Vector2", "ArrayOf", [
            Param("length", TypeSymbol.Integer),
        ], TypeSymbol.ArrayOf(TypeSymbol.Vector2), true,
            "Returns an array containing length new zero Vector2 instances.");
        // Dot now exists twice: one Vector2 parameter with the flag false, and two with the flag
        // true. Cross follows the same pattern below.
        r.RegisterMethod("Vector2", "Dot", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Double, true, "Returns the dot product of a and b.");
        r.RegisterMethod("Vector2", "Cross", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Double, true, "Returns the scalar 2D cross product of a and b.");
        // This Cross and the next differ only in parameter order (Number then Vector2, or Vector2
        // then Number). Unlike Cross(a, b), both return Vector2 rather than Double.
        r.RegisterMethod("Vector2", "Cross", [
            Param("scalar", TypeSymbol.Number),
            Param("v", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, true, "Returns the 2D vector cross product of scalar and v.");
        r.RegisterMethod("Vector2", "Cross", [
            Param("v", TypeSymbol.Vector2),
            Param("scalar", TypeSymbol.Number),
        ], TypeSymbol.Vector2, true, "Returns the 2D vector cross product of v and scalar.");
        r.RegisterMethod("Vector2", "Distance", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Double, true, "Returns the distance between a and b.");
        r.RegisterMethod("Vector2", "DistanceSquared", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Double, true, "Returns the squared distance between a and b.");
        // Lerp is the all-operands counterpart of LerpTo. For a = (0, 0), b = (4, 8) and amount
        // 0.5, it gives (2, 4).
        r.RegisterMethod("Vector2", "Lerp", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
            Param("amount", TypeSymbol.Number),
        ], TypeSymbol.Vector2, true, "Returns the linear interpolation from a to b.");
        r.RegisterMethod("Vector2", "Min", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, true, "Returns the component-wise minimum of a and b.");
        r.RegisterMethod("Vector2", "Max", [
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, true, "Returns the component-wise maximum of a and b.");
        // Clamp with three parameters returns a result, while the two-parameter Clamp above
        // changes the receiver. Example: value (5, -2), min (0, 0) and max (3, 3) give (3, 0).
        r.RegisterMethod("Vector2", "Clamp", [
            Param("value", TypeSymbol.Vector2),
            Param("min", TypeSymbol.Vector2),
            Param("max", TypeSymbol.Vector2),
        ], TypeSymbol.Vector2, true, "Returns value clamped component-wise between min and max.");
    }
}
