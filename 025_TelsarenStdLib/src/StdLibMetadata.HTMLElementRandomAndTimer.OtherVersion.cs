/*
 * Registers compile-time metadata for three built-in script types, HTMLElement, Random and Timer,
 * on a BuiltInTypeRegistry passed in by the caller. Each private method makes a run of
 * RegisterProperty, RegisterMethod and, for Timer, RegisterEvent calls keyed by the type's name
 * string. Each call gives a member's parameter list, result TypeSymbol, read-only flag where it
 * applies, and the description text shown to script authors. Overloads are made by registering the
 * same member name again with a different parameter list.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds eight properties and twelve methods for HTMLElement. Every property here passes
    /// readOnly: true, so scripts can read them but not assign them. The navigation members return
    /// TypeSymbol.HTMLElement or ArrayOf(HTMLElement), so their results can be chained into further
    /// calls.
    /// </summary>
    private static void RegisterHTMLElementMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("HTMLElement", "TagName", TypeSymbol.String, readOnly: true, description: "The uppercase tag name, such as \"A\" or \"DIV\".");
        r.RegisterProperty("HTMLElement", "Id", TypeSymbol.String, readOnly: true, description: "The element's id attribute value, or an empty string if there is none.");
        r.RegisterProperty("HTMLElement", "TextContent", TypeSymbol.String, readOnly: true, description: "The concatenated text of this element and all its descendants, including script and style text.");
        // The description is the only place this behaviour is stated here; registering the
        // property records the text but does not enforce it.
        r.RegisterProperty("HTMLElement", "VisibleText", TypeSymbol.String, readOnly: true, description: "Approximates visible text: excludes hidden and never-rendered subtrees, separates blocks with newlines and collapses whitespace outside pre elements. Inline display:none and visibility:hidden/collapse are honoured; stylesheets, aria-hidden and layout are not evaluated. Never throws.");
        r.RegisterProperty("HTMLElement", "InnerHTML", TypeSymbol.String, readOnly: true, description: "The HTML markup of this element's children.");
        r.RegisterProperty("HTMLElement", "OuterHTML", TypeSymbol.String, readOnly: true, description: "The HTML markup of this element and its children.");
        // The single String parameter is the attribute's name, such as href, not an address to
        // resolve.
        r.RegisterMethod("HTMLElement", "AbsoluteURL", new() { Param("attributeName", TypeSymbol.String) }, TypeSymbol.String, description: "Resolves a named attribute (e.g. href) against the document's base URL using WHATWG address resolution. Returns an empty string for absent or empty attributes, or the raw value when a relative address has no base or resolution fails. Never throws.");
        r.RegisterMethod("HTMLElement", "Attribute", new() { Param("name", TypeSymbol.String) }, TypeSymbol.String, description: "Returns the value of the named attribute, or an empty string if it is absent. Attribute names are case-insensitive.");
        r.RegisterMethod("HTMLElement", "HasAttribute", new() { Param("name", TypeSymbol.String) }, TypeSymbol.Boolean, description: "Returns True if the element has the named attribute. Attribute names are case-insensitive.");
        // This is registered through RegisterMethod with an empty parameter list, so scripts see a
        // method, unlike the properties above.
        r.RegisterMethod("HTMLElement", "AttributeNames", new(), TypeSymbol.ArrayOf(TypeSymbol.String), description: "Array of the element's attribute names in document order.");
        r.RegisterProperty("HTMLElement", "Parent", TypeSymbol.HTMLElement, readOnly: true, description: "The parent element, or Nothing at the document root.");
        r.RegisterProperty("HTMLElement", "ChildCount", TypeSymbol.Integer, readOnly: true, description: "The number of direct child elements (text nodes are not counted).");
        // The index parameter is an Integer and, per the description, zero-based. For example,
        // with ChildCount 3 the valid indexes are 0, 1 and 2.
        r.RegisterMethod("HTMLElement", "ChildAt", new() { Param("index", TypeSymbol.Integer) }, TypeSymbol.HTMLElement, description: "Returns the direct child element at the given zero-based index. Throws IndexOutOfRangeException if out of bounds.");
        r.RegisterMethod("HTMLElement", "Children", new(), TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Array of the element's direct child elements in document order.");
        r.RegisterMethod("HTMLElement", "Element", new() { Param("name", TypeSymbol.String) }, TypeSymbol.HTMLElement, description: "Returns the first direct child element with the given tag name (case-insensitive), or Nothing.");
        r.RegisterMethod("HTMLElement", "Elements", new() { Param("name", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of all direct child elements with the given tag name (case-insensitive).");
        r.RegisterMethod("HTMLElement", "Descendants", new() { Param("name", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of all descendant elements with the given tag name (case-insensitive), in document order.");
        // SelectFirst and SelectAll take a selector string rather than a tag name, unlike Element,
        // Elements and Descendants.
        r.RegisterMethod("HTMLElement", "SelectFirst", new() { Param("cssSelector", TypeSymbol.String) }, TypeSymbol.HTMLElement, description: "Returns the first element in this element's subtree matching the CSS selector, or Nothing. Throws InvalidArgumentException for an invalid selector.");
        r.RegisterMethod("HTMLElement", "SelectAll", new() { Param("cssSelector", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), description: "Returns an Array of elements in this element's subtree matching the CSS selector, in document order. Throws InvalidArgumentException for an invalid selector.");
        // This takes no parameters and is typed to return String.
        r.RegisterMethod("HTMLElement", "ToString", new(), TypeSymbol.String, description: "Returns the element's OuterHTML.");
    }

    /// <summary>
    /// Random gets two Constructor overloads that differ only in parameter count: none, or one
    /// Integer seed. Each lists TypeSymbol.Random as its result.
    /// </summary>
    private static void RegisterRandomMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Random", "Constructor", new(), TypeSymbol.Random, description: "Creates a new Random instance with a random seed.");
        r.RegisterMethod("Random", "Constructor", new() { Param("seed", TypeSymbol.Integer) }, TypeSymbol.Random, description: "Creates a new Random instance with the given seed for reproducible sequences.");
        // Both bounds are Integer, and the description makes both inclusive. For example,
        // NextInt(1, 6) is described as yielding any of 1 through 6. This differs from the
        // two-argument NextDouble, whose description excludes max.
        r.RegisterMethod("Random", "NextInt", new() { Param("min", TypeSymbol.Integer), Param("max", TypeSymbol.Integer) }, TypeSymbol.Integer, description: "Returns a random Integer between min and max (inclusive).");
        r.RegisterMethod("Random", "NextDouble", new(), TypeSymbol.Double, description: "Returns a random Double in [0.0, 1.0).");
        // This is the second NextDouble overload, told apart from the first by its two Double
        // parameters.
        r.RegisterMethod("Random", "NextDouble", new() { Param("min", TypeSymbol.Double), Param("max", TypeSymbol.Double) }, TypeSymbol.Double, description: "Returns a random Double between min (inclusive) and max (exclusive).");
        r.RegisterMethod("Random", "NextBoolean", new(), TypeSymbol.Boolean, description: "Returns a random Boolean (True or False).");
        // This is read-only, so a script can inspect the seed but cannot reseed an existing
        // instance through this property.
        r.RegisterProperty("Random", "Seed", TypeSymbol.Integer, readOnly: true, description: "The seed this instance was created with.");
    }

    /// <summary>
    /// Timer is the only type in this file that registers an event, and its Interval is the only
    /// property here registered as writable.
    /// </summary>
    private static void RegisterTimerMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Timer", "Constructor", new(), TypeSymbol.Timer, description: "Creates a new Timer with a default interval of one second.");
        // The interval parameter is typed Duration, not a number, so a call must pass a Duration
        // value.
        r.RegisterMethod("Timer", "Constructor", new() { Param("interval", TypeSymbol.Duration) }, TypeSymbol.Timer, description: "Creates a new Timer with the given interval.");
        r.RegisterMethod("Timer", "Start", new(), TypeSymbol.Void, description: "Starts the timer. No effect if already running.");
        r.RegisterMethod("Timer", "Stop", new(), TypeSymbol.Void, description: "Stops the timer. No effect if not running.");
        r.RegisterMethod("Timer", "Reset", new(), TypeSymbol.Void, description: "Stops and restarts the timer, resetting the elapsed time.");
        // readOnly: false lets scripts assign Interval while the timer exists.
        r.RegisterProperty("Timer", "Interval", TypeSymbol.Duration, readOnly: false, description: "The interval between ticks. Changes take effect on the next tick.");
        r.RegisterProperty("Timer", "IsRunning", TypeSymbol.Boolean, readOnly: true, description: "True while the timer is running.");
        // Tick is registered with an empty parameter list, so handlers receive no arguments
        // through this signature.
        r.RegisterEvent("Timer", "Tick", new(), null, description: "Fired each time the interval elapses.");
    }
}
