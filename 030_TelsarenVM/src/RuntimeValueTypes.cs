/*
 * Decides whether a VM value may be stored as a named Telsaren type, comparing every name without
 * regard to case. IsAssignable strips a trailing "(Of ...)" argument and accepts anything for
 * Object. It then sends class values to class-name checks and other values to per-kind flags. Next
 * it falls back to the Comparable, Iterable and Iterator protocols, and finally to an instance's
 * class chain. IsNothingAllowed separately decides whether Nothing fits a type, rejecting built-in
 * value types, arrays and Void.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Runtime assignability checks of VM values against Telsaren type names.
/// </summary>
internal static class RuntimeValueTypes
{
    /// <summary>
    /// Matches against the instance's class chain, not the instance itself.
    /// </summary>
    private static bool InstanceImplementsInterface(TelsarenInstance obj, string interfaceName)
    {
        return ClassImplementsInterface(obj.Class, interfaceName);
    }

    private static bool ClassImplementsInterface(TelsarenClass klass, string interfaceName)
    {
        // Walks from the class through each superclass, checking only the interfaces each class
        // lists directly; interfaces extending other interfaces are not followed.
        for (var current = klass; current != null; current = current.Superclass)
        {
            foreach (var implemented in current.Interfaces)
            {
                if (string.Equals(implemented.Name, interfaceName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Example: for "List(Of Integer)" the index is 4 and the name ends with ')', giving "List".
    /// For "Dictionary(Of String, List(Of Integer))" the first match is at 10, giving "Dictionary".
    /// A name starting with "(Of " stays whole.
    /// </summary>
    private static string EraseParameterizedTypeName(string typeName)
    {
        var parameterIndex = typeName.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        return parameterIndex > 0 && typeName.EndsWith(')')
            ? typeName[..parameterIndex] : typeName;
    }

    /// <summary>
    /// Maps each built-in type name to one value-kind flag; unknown names return false. "Number"
    /// accepts anything whose IsNumber flag is set.
    /// </summary>
    private static bool IsVmNativeValueAssignableTo(Value value, string typeName)
    {
        if (string.Equals(typeName, "Boolean", StringComparison.OrdinalIgnoreCase)) return value.IsBool;
        if (string.Equals(typeName, "Integer32", StringComparison.OrdinalIgnoreCase)) return value.IsInt32;
        if (string.Equals(typeName, "UInteger32", StringComparison.OrdinalIgnoreCase)) return value.IsUInt32;
        if (string.Equals(typeName, "Integer", StringComparison.OrdinalIgnoreCase)) return value.IsInt;
        if (string.Equals(typeName, "Double", StringComparison.OrdinalIgnoreCase)) return value.IsDouble;
        if (string.Equals(typeName, "Decimal", StringComparison.OrdinalIgnoreCase)) return value.IsDecimal;
        if (string.Equals(typeName, "Number", StringComparison.OrdinalIgnoreCase)) return value.IsNumber;
        if (string.Equals(typeName, "String", StringComparison.OrdinalIgnoreCase)) return value.IsString;
        if (string.Equals(typeName, "DateTime", StringComparison.OrdinalIgnoreCase)) return value.IsDateTime;
        if (string.Equals(typeName, "Colour", StringComparison.OrdinalIgnoreCase)) return value.IsColour;
        if (string.Equals(typeName, "Currency", StringComparison.OrdinalIgnoreCase)) return value.IsCurrency;
        if (string.Equals(typeName, "Duration", StringComparison.OrdinalIgnoreCase)) return value.IsDuration;
        if (string.Equals(typeName, "Array", StringComparison.OrdinalIgnoreCase)) return value.IsArray;
        if (string.Equals(typeName, "Dictionary", StringComparison.OrdinalIgnoreCase)) return value.IsDictionary;
        if (string.Equals(typeName, "Iterator", StringComparison.OrdinalIgnoreCase)) return value.IsIterator;
        if (string.Equals(typeName, "KeyValuePair", StringComparison.OrdinalIgnoreCase)) return value.IsKeyValuePair;
        return string.Equals(typeName, "Task", StringComparison.OrdinalIgnoreCase) && value.IsTask;
    }

    internal static bool IsAssignable(Value value, string typeName)
    {
        var baseTypeName = EraseParameterizedTypeName(typeName);
        // Object is tested first, so every value, Nothing included, is assignable to it.
        if (string.Equals(baseTypeName, "Object", StringComparison.OrdinalIgnoreCase))
            return true;

        // Class values are judged only by their class name and never reach the value-kind flags
        // below.
        if (value.IsClass)
            return IsClassAssignableTo(value.AsClass, baseTypeName);

        // Exact kind matches come before the protocol checks. For example, an Integer value
        // checked against "Number" returns true here.
        if (IsVmNativeValueAssignableTo(value, baseTypeName))
            return true;

        if (string.Equals(baseTypeName, "Comparable", StringComparison.OrdinalIgnoreCase))
        {
            // Built-in comparables are integral, Double, Decimal, String, Currency and Duration
            // values; any other value qualifies only as an instance whose class implements
            // Comparable.
            if (value.IsIntegral || value.IsDouble || value.IsDecimal || value.IsString || value.IsCurrency || value.IsDuration)
                return true;
            return value.IsObject && InstanceImplementsInterface(value.AsObject, "Comparable");
        }

        if (string.Equals(baseTypeName, "Iterable", StringComparison.OrdinalIgnoreCase))
        {
            // Arrays, dictionaries and strings are iterable without declaring it.
            if (value.IsArray || value.IsDictionary || value.IsString)
                return true;
            return value.IsObject && InstanceImplementsInterface(value.AsObject, "Iterable");
        }

        if (string.Equals(baseTypeName, "Iterator", StringComparison.OrdinalIgnoreCase))
        {
            if (value.IsIterator) return true;
            return value.IsObject && InstanceImplementsInterface(value.AsObject, "Iterator");
        }

        // Any other name is treated as a user class or interface, found by walking the instance's
        // class chain; non-object values fail.
        return value.IsObject && IsClassAssignableTo(value.AsObject.Class, baseTypeName);
    }

    /// <summary>
    /// Returns false for any value that is not Nothing; callers test ordinary values with
    /// IsAssignable.
    /// </summary>
    internal static bool IsNothingAllowed(Value value, string typeName)
    {
        if (!value.IsNothing)
            return false;

        var baseTypeName = EraseParameterizedTypeName(typeName);
        var builtInType = TypeSymbol.FromBuiltInName(baseTypeName);
        // A name that is not built in, e.g. a user class, gives null and allows Nothing;
        // "Integer", as a value type, rejects it, while "String" is expected to allow it.
        return builtInType is null || (!builtInType.IsValueType && !builtInType.IsArray && builtInType != TypeSymbol.Void);
    }

    /// <summary>
    /// Handles values that are classes themselves. Number, Comparable and Iterable accept only
    /// fixed lists of built-in class names, narrower than the value checks above, before the chain
    /// walk.
    /// </summary>
    private static bool IsClassAssignableTo(TelsarenClass klass, string typeName)
    {
        if (string.Equals(typeName, "Object", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(typeName, "Number", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(klass.Name, "Integer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(klass.Name, "Integer32", StringComparison.OrdinalIgnoreCase)
                || string.Equals(klass.Name, "UInteger32", StringComparison.OrdinalIgnoreCase)
                || string.Equals(klass.Name, "Double", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(typeName, "Comparable", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(klass.Name, "Integer", StringComparison.OrdinalIgnoreCase)
             || string.Equals(klass.Name, "Double", StringComparison.OrdinalIgnoreCase)
             || string.Equals(klass.Name, "String", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (string.Equals(typeName, "Iterable", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(klass.Name, "Array", StringComparison.OrdinalIgnoreCase)
             || string.Equals(klass.Name, "Dictionary", StringComparison.OrdinalIgnoreCase)
             || string.Equals(klass.Name, "String", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Walks the class and each superclass, matching either its own name or any interface it
        // lists directly.
        for (var current = klass; current != null; current = current.Superclass)
        {
            if (string.Equals(current.Name, typeName, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var implemented in current.Interfaces)
            {
                if (string.Equals(implemented.Name, typeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
