/*
 * Declares the script-visible surface of the Vector2 built-in type by registering constructors,
 * properties, instance methods and type-level methods with a BuiltInTypeRegistry. Each call
 * records a name, a parameter list built with Param, a result TypeSymbol, a flag and a
 * description. Parameters are typed Number, while component properties and scalar results are
 * typed Double. Several names are registered more than once with different parameter lists, so
 * callers are matched by argument count, type and order.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// The flag after the result type is false for members that act on this Vector2. It is true for
    /// members that take all their operands as arguments, such as the two-argument Dot. Dot, Cross
    /// and Clamp each appear in both forms, told apart by that flag and their parameters.
    /// </summary>
    private static void RegisterVector2Members(BuiltInTypeRegistry r)
    {
        // Three Constructor overloads differ by arity: none, two Number components, or one Vector2
        // to copy. A call with one Vector2 argument therefore reaches the copy form.
        r.RegisterMethod("Vector2", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Creates a Vector2 at (0, 0).");
        r.RegisterMethod("Vector2", "Constructor", new List<ParameterDescriptor>
        {
            Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Creates a Vector2 with the specified X and Y components.");
        r.RegisterMethod("Vector2", "Constructor", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Creates a copy of another Vector2.");

        // X and Y are registered with both flags false, as Double component values. Zero, One,
        // UnitX and UnitY below use true for both flags.
        r.RegisterProperty("Vector2", "X", TypeSymbol.Double, false, false, "The X component.");
        r.RegisterProperty("Vector2", "Y", TypeSymbol.Double, false, false, "The Y component.");
        // Each of these four is described as returning a new Vector2. Add, Normalize and the other
        // in-place methods change their receiver, so a fresh instance per access keeps one
        // script's changes out of the next read of Zero.
        r.RegisterProperty("Vector2", "Zero", TypeSymbol.Vector2, true, true, "A new Vector2 with X and Y set to 0.");
        r.RegisterProperty("Vector2", "One", TypeSymbol.Vector2, true, true, "A new Vector2 with X and Y set to 1.");
        r.RegisterProperty("Vector2", "UnitX", TypeSymbol.Vector2, true, true, "A new Vector2 pointing along the positive X axis.");
        r.RegisterProperty("Vector2", "UnitY", TypeSymbol.Vector2, true, true, "A new Vector2 pointing along the positive Y axis.");

        // Copy is the explicit way to get an independent Vector2 before calling one of the
        // in-place methods that follow.
        r.RegisterMethod("Vector2", "Copy", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Returns a new Vector2 with the same components.");
        // Set has two overloads, one copying from another Vector2 and one taking x and y. Like the
        // other mutators, it returns this Vector2, so calls can chain, for example v.Set(1,
        // 2).Multiply(3) leaves v at (3, 6).
        r.RegisterMethod("Vector2", "Set", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Copies another Vector2's components into this Vector2 and returns this Vector2.");
        r.RegisterMethod("Vector2", "Set", new List<ParameterDescriptor>
        {
            Param("x", TypeSymbol.Number), Param("y", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Sets both components and returns this Vector2.");
        // From Add through Clamp, every method changes the receiver and returns it rather than
        // producing a new vector. With v = (1, 2), v.AddScaled((3, 4), 2) makes v equal to (7,
        // 10).
        r.RegisterMethod("Vector2", "Add", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Adds v to this Vector2 in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "AddScaled", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2), Param("scalar", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Adds v multiplied by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Subtract", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Subtracts v from this Vector2 in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Multiply", new List<ParameterDescriptor>
        {
            Param("scalar", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Multiplies this Vector2 by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Divide", new List<ParameterDescriptor>
        {
            Param("scalar", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Divides this Vector2 by scalar in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "MultiplyComponents", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Multiplies this Vector2 by v component-wise in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "DivideComponents", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Divides this Vector2 by v component-wise in place and returns this Vector2.");
        // As described, the perpendicular rotations map (3, 4) to (-4, 3) for LeftPerpendicular.
        // RightPerpendicular maps (3, 4) to (4, -3).
        r.RegisterMethod("Vector2", "LeftPerpendicular", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Rotates this Vector2 90 degrees counter-clockwise in place ((x, y) becomes (-y, x)) and returns this Vector2.");
        r.RegisterMethod("Vector2", "Negate", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Negates both components in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "Normalize", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Normalizes this Vector2 in place and returns this Vector2.");
        r.RegisterMethod("Vector2", "RightPerpendicular", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Rotates this Vector2 90 degrees clockwise in place ((x, y) becomes (y, -x)) and returns this Vector2.");
        r.RegisterMethod("Vector2", "Rotate", new List<ParameterDescriptor>
        {
            Param("radians", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Rotates this Vector2 in place by radians and returns this Vector2.");
        // ClampLength takes one Number and limits the length. The instance Clamp takes min and max
        // vectors and works per component, so the two are different operations despite similar
        // names.
        r.RegisterMethod("Vector2", "ClampLength", new List<ParameterDescriptor>
        {
            Param("maxLength", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Limits this Vector2's length to maxLength and returns this Vector2.");
        r.RegisterMethod("Vector2", "Clamp", new List<ParameterDescriptor>
        {
            Param("min", TypeSymbol.Vector2), Param("max", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, false, "Clamps this Vector2 component-wise in place and returns this Vector2.");
        // Normalized, Rotated, WithLength and LerpTo are the copy-returning counterparts of the
        // in-place methods, leaving the receiver unchanged. Use Normalized where a caller must
        // keep the original, and Normalize where mutation is intended.
        r.RegisterMethod("Vector2", "Normalized", new List<ParameterDescriptor>(), TypeSymbol.Vector2, false, "Returns a normalized copy of this Vector2.");
        r.RegisterMethod("Vector2", "Rotated", new List<ParameterDescriptor>
        {
            Param("radians", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Returns a rotated copy of this Vector2.");
        r.RegisterMethod("Vector2", "WithLength", new List<ParameterDescriptor>
        {
            Param("length", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Returns a copy of this Vector2 with the requested length.");
        r.RegisterMethod("Vector2", "LerpTo", new List<ParameterDescriptor>
        {
            Param("target", TypeSymbol.Vector2), Param("amount", TypeSymbol.Number)
        }, TypeSymbol.Vector2, false, "Returns the linear interpolation from this Vector2 to target.");
        // From Length through AngleTo, each method returns a Double rather than a Vector2, so
        // these calls end a chain of in-place operations. Example: (3, 4).Length() is 5 and
        // LengthSquared() is 25.
        r.RegisterMethod("Vector2", "Length", new List<ParameterDescriptor>(), TypeSymbol.Double, false, "Returns this Vector2's length.");
        r.RegisterMethod("Vector2", "LengthSquared", new List<ParameterDescriptor>(), TypeSymbol.Double, false, "Returns this Vector2's squared length.");
        r.RegisterMethod("Vector2", "DistanceTo", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Double, false, "Returns the distance from this Vector2 to v.");
        r.RegisterMethod("Vector2", "DistanceSquaredTo", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Double, false, "Returns the squared distance from this Vector2 to v.");
        r.RegisterMethod("Vector2", "Dot", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Double, false, "Returns the dot product of this Vector2 and v.");
        // The instance Cross returns a Double, the scalar 2D cross product. For (1, 0) crossed
        // with (0, 1) that is 1*1 - 0*0 = 1.
        r.RegisterMethod("Vector2", "Cross", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Double, false, "Returns the scalar 2D cross product of this Vector2 and v.");
        r.RegisterMethod("Vector2", "Angle", new List<ParameterDescriptor>(), TypeSymbol.Double, false, "Returns the angle of this Vector2 in radians.");
        r.RegisterMethod("Vector2", "AngleTo", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Double, false, "Returns the signed angle in radians from this Vector2 to v.");
        // ApproxEquals is the only Vector2 member here typed to return Boolean. It compares each
        // component against epsilon separately rather than comparing lengths.
        r.RegisterMethod("Vector2", "ApproxEquals", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2), Param("epsilon", TypeSymbol.Number)
        }, TypeSymbol.Boolean, false, "Returns True if both components are within epsilon of v.");
        r.RegisterMethod("Vector2", "ToString", new List<ParameterDescriptor>(), TypeSymbol.String, false, "Returns a string representation of this Vector2.");

        // FromAngle and the members after it carry the true flag, so they are called with all
        // operands as arguments instead of on a receiver.
        r.RegisterMethod("Vector2", "FromAngle", new List<ParameterDescriptor>
        {
            Param("radians", TypeSymbol.Number)
        }, TypeSymbol.Vector2, true, "Returns a unit Vector2 for the specified angle in radians.");
        // ArrayOf types its length as Integer, unlike the Number used for other numeric
        // parameters. It declares an array-of-Vector2 result built with TypeSymbol.ArrayOf.
        r.RegisterMethod("Vector2", "ArrayOf", new List<ParameterDescriptor>
        {
            Param("length", TypeSymbol.Integer)
        }, TypeSymbol.ArrayOf(TypeSymbol.Vector2), true, "Returns an array containing length new zero Vector2 instances.");
        // This two-argument Dot shares its name with the one-argument instance Dot. They are
        // distinguished by the flag and by arity.
        r.RegisterMethod("Vector2", "Dot", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Double, true, "Returns the dot product of a and b.");
        r.RegisterMethod("Vector2", "Cross", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Double, true, "Returns the scalar 2D cross product of a and b.");
        // These two Cross overloads take the same types in opposite order, (Number, Vector2) and
        // (Vector2, Number). Only argument order selects between them. Unlike the Vector2-pair
        // Cross, they are typed to return a Vector2.
        r.RegisterMethod("Vector2", "Cross", new List<ParameterDescriptor>
        {
            Param("scalar", TypeSymbol.Number), Param("v", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, true, "Returns the 2D vector cross product of scalar and v.");
        r.RegisterMethod("Vector2", "Cross", new List<ParameterDescriptor>
        {
            Param("v", TypeSymbol.Vector2), Param("scalar", TypeSymbol.Number)
        }, TypeSymbol.Vector2, true, "Returns the 2D vector cross product of v and scalar.");
        r.RegisterMethod("Vector2", "Distance", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Double, true, "Returns the distance between a and b.");
        r.RegisterMethod("Vector2", "DistanceSquared", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Double, true, "Returns the squared distance between a and b.");
        // Lerp is the three-argument form of LerpTo. Interpolating from (0, 0) to (2, 4) with
        // amount 0.5 gives (1, 2).
        r.RegisterMethod("Vector2", "Lerp", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2),
            Param("b", TypeSymbol.Vector2),
            Param("amount", TypeSymbol.Number)
        }, TypeSymbol.Vector2, true, "Returns the linear interpolation from a to b.");
        r.RegisterMethod("Vector2", "Min", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, true, "Returns the component-wise minimum of a and b.");
        r.RegisterMethod("Vector2", "Max", new List<ParameterDescriptor>
        {
            Param("a", TypeSymbol.Vector2), Param("b", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, true, "Returns the component-wise maximum of a and b.");
        // This Clamp takes value, min and max and is described as returning value clamped. The
        // instance Clamp registered earlier takes two vectors and changes the receiver in place.
        r.RegisterMethod("Vector2", "Clamp", new List<ParameterDescriptor>
        {
            Param("value", TypeSymbol.Vector2),
            Param("min", TypeSymbol.Vector2),
            Param("max", TypeSymbol.Vector2)
        }, TypeSymbol.Vector2, true, "Returns value clamped component-wise between min and max.");
    }
}
