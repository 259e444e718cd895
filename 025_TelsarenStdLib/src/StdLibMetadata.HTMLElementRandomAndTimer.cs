/*
 * Declares the script-visible surface of three built-in types (HTMLElement, Random and Timer) by
 * recording properties, methods, constructors and an event in a BuiltInTypeRegistry under each
 * type's name string. Nothing here implements behaviour: each registration supplies a name,
 * parameter descriptors, a result TypeSymbol and the description text shown to script authors. The
 * three Register methods are independent of each other and only add entries to the registry passed
 * in, so the runtime implementations must keep to the contracts these descriptions state.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every entry is keyed by the literal "HTMLElement", so a misspelled type name here would
    /// attach the member to a different or unknown type rather than fail at this call.
    /// </summary>
    private static void RegisterHTMLElementMembers(BuiltInTypeRegistry r)
    {
        // Identity
        r.RegisterProperty("HTMLElement", "TagName", TypeSymbol.String, hasGetter: true, description: "The uppercase tag name, such as \"A\" or \"DIV\".");
        r.RegisterProperty("HTMLElement", "Id", TypeSymbol.String, hasGetter: true, description: "The element's id attribute value, or an empty string if there is none.");

        // Content
        r.RegisterProperty("HTMLElement", "TextContent", TypeSymbol.String, hasGetter: true, description: "The concatenated text of this element and all its descendants, including script and style text.");
        // This description is the only statement of which hiding rules VisibleText honours, so it
        // must change whenever the implementation does.
        r.RegisterProperty("HTMLElement", "VisibleText", TypeSymbol.String, hasGetter: true, description: "Approximates visible text: excludes hidden and never-rendered subtrees, separates blocks with newlines and collapses whitespace outside pre elements. Inline display:none and visibility:hidden/collapse are honoured; stylesheets, aria-hidden and layout are not evaluated. Never throws.");
        r.RegisterProperty("HTMLElement", "InnerHTML", TypeSymbol.String, hasGetter: true, description: "The HTML markup of this element's children.");
        r.RegisterProperty("HTMLElement", "OuterHTML", TypeSymbol.String, hasGetter: true, description: "The HTML markup of this element and its children.");

        // Links
        r.RegisterMethod("HTMLElement", "AbsoluteURL", new List<ParameterDescriptor>
        {
            Param("attributeName", TypeSymbol.String)
        }, TypeSymbol.String, description: "Resolves a named attribute (e.g. href) against the document's base URL using WHATWG address resolution. Returns an empty string for absent or empty attributes, or the raw value when a relative address has no base or resolution fails. Never throws.");

        // Attributes
        r.RegisterMethod("HTMLElement", "Attribute", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.String, description: "Returns the value of the named attribute, or an empty string if it is absent. Attribute names are case-insensitive.");

        r.RegisterMethod("HTMLElement", "HasAttribute", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.Boolean, description: "Returns True if the element has the named attribute. Attribute names are case-insensitive.");

        // Registered as a method with an empty parameter list rather than as a property, so
        // scripts call it with parentheses, unlike ChildCount.
        r.RegisterMethod("HTMLElement", "AttributeNames", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.String), description: "Array of the element's attribute names in document order.");

        // Tree navigation
        r.RegisterProperty("HTMLElement", "Parent", TypeSymbol.HTMLElement, hasGetter: true, description: "The parent element, or Nothing at the document root.");
        // Counts the same set of children that ChildAt indexes and Children returns, so valid
        // indexes run from 0 to ChildCount - 1; for three child elements, ChildAt(3) is out of
        // range.
        r.RegisterProperty("HTMLElement", "ChildCount", TypeSymbol.Integer, hasGetter: true, description: "The number of direct child elements (text nodes are not counted).");

        r.RegisterMethod("HTMLElement", "ChildAt", new List<ParameterDescriptor>
        {
            Param("index", TypeSymbol.Integer)
        }, TypeSymbol.HTMLElement, description: "Returns the direct child element at the given zero-based index. Throws IndexOutOfRangeException if out of bounds.");

        r.RegisterMethod("HTMLElement", "Children", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Array of the element's direct child elements in document order.");

        // Element and Elements look only at direct children, while Descendants searches the whole
        // subtree; all three compare tag names case-insensitively.
        r.RegisterMethod("HTMLElement", "Element", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.HTMLElement, description: "Returns the first direct child element with the given tag name (case-insensitive), or Nothing.");

        r.RegisterMethod("HTMLElement", "Elements", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of all direct child elements with the given tag name (case-insensitive).");

        r.RegisterMethod("HTMLElement", "Descendants", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of all descendant elements with the given tag name (case-insensitive), in document order.");

        // CSS selectors
        r.RegisterMethod("HTMLElement", "SelectFirst", new List<ParameterDescriptor>
        {
            Param("cssSelector", TypeSymbol.String)
        }, TypeSymbol.HTMLElement, description: "Returns the first element in this element's subtree matching the CSS selector, or Nothing. Throws InvalidArgumentException for an invalid selector.");

        // SelectFirst should return the first item SelectAll would return for the same selector,
        // since both are described as searching this element's subtree in document order.
        r.RegisterMethod("HTMLElement", "SelectAll", new List<ParameterDescriptor>
        {
            Param("cssSelector", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of elements in this element's subtree matching the CSS selector, in document order. Throws InvalidArgumentException for an invalid selector.");

        // Conversion
        r.RegisterMethod("HTMLElement", "ToString", new List<ParameterDescriptor>(), TypeSymbol.String, description: "Returns the element's OuterHTML.");
    }

    /// <summary>
    /// Constructors are registered under the method name "Constructor" and returning the Random
    /// type itself, and the two overloads are told apart only by their parameter lists.
    /// </summary>
    private static void RegisterRandomMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Random", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Random, description: "Creates a new Random instance with a random seed.");
        r.RegisterMethod("Random", "Constructor", new List<ParameterDescriptor>
        {
            Param("seed", TypeSymbol.Integer)
        }, TypeSymbol.Random, description: "Creates a new Random instance with the given seed for reproducible sequences.");

        // Both bounds are inclusive, so NextInt(1, 6) may return 6, unlike the ranged NextDouble
        // overload below.
        r.RegisterMethod("Random", "NextInt", new List<ParameterDescriptor>
        {
            Param("min", TypeSymbol.Integer),
            Param("max", TypeSymbol.Integer)
        }, TypeSymbol.Integer, description: "Returns a random Integer between min and max (inclusive).");

        r.RegisterMethod("Random", "NextDouble", new List<ParameterDescriptor>(), TypeSymbol.Double, description: "Returns a random Double in [0.0, 1.0).");

        // The upper bound is exclusive here, so NextDouble(1.0, 6.0) can return 1.0 but is
        // described as never returning 6.0; this overload shares its name with the parameterless
        // one and differs only in its two Double parameters.
        r.RegisterMethod("Random", "NextDouble", new List<ParameterDescriptor>
        {
            Param("min", TypeSymbol.Double),
            Param("max", TypeSymbol.Double)
        }, TypeSymbol.Double, description: "Returns a random Double between min (inclusive) and max (exclusive).");

        r.RegisterMethod("Random", "NextBoolean", new List<ParameterDescriptor>(), TypeSymbol.Boolean, description: "Returns a random Boolean (True or False).");

        // For an instance made by the seeded constructor, this reports the seed that was passed,
        // which lets a script recreate the same sequence.
        r.RegisterProperty("Random", "Seed", TypeSymbol.Integer, hasGetter: true, description: "The seed this instance was created with.");
    }

    private static void RegisterTimerMembers(BuiltInTypeRegistry r)
    {
        // Default and explicit-interval constructors are overloads of "Constructor", and the
        // explicit one takes a Duration, not a number of seconds.
        r.RegisterMethod("Timer", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Timer, description: "Creates a new Timer with a default interval of one second.");
        r.RegisterMethod("Timer", "Constructor", new List<ParameterDescriptor>
        {
            Param("interval", TypeSymbol.Duration)
        }, TypeSymbol.Timer, description: "Creates a new Timer with the given interval.");

        // Start and Stop are documented as idempotent, so calling either twice in a row leaves
        // IsRunning as a single call would.
        r.RegisterMethod("Timer", "Start", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Starts the timer. No effect if already running.");
        r.RegisterMethod("Timer", "Stop", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Stops the timer. No effect if not running.");
        r.RegisterMethod("Timer", "Reset", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Stops and restarts the timer, resetting the elapsed time.");

        r.RegisterProperty("Timer", "Interval", TypeSymbol.Duration, false, false, description: "The interval between ticks. Changes take effect on the next tick.");
        r.RegisterProperty("Timer", "IsRunning", TypeSymbol.Boolean, hasGetter: true, description: "True while the timer is running.");

        // Registered with an empty parameter list, so Tick handlers receive no arguments and must
        // read any state they need, such as IsRunning, from the timer itself.
        r.RegisterEvent("Timer", "Tick", new List<ParameterDescriptor>(), null, description: "Fired each time the interval elapses.");
    }
}
