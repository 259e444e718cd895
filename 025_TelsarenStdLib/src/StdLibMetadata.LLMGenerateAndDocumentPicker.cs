/*
 * Adds descriptors to a BuiltInTypeRegistry passed in by the caller: four Generate-style overloads
 * for any type and method name, and the members of the mobile document picker type. Each helper
 * only calls registry methods and keeps no state of its own, so everything registered lives in the
 * registry. Every picker method returns a Task type, and its one property is shared and has a
 * getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using System.Collections.Immutable;

namespace Telsaren.StdLib;

/// <summary>Complete handwritten compiler-visible API surface for the standard library.</summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers one method name four times, covering each combination of the optional options and
    /// token parameters after messages. The caller supplies messagesType, so one helper serves
    /// several message shapes. All four overloads share one return type and summary.
    /// </summary>
    static void RegisterGenerateOverloads(BuiltInTypeRegistry r, string typeName, string methodName, TypeSymbol messagesType)
    {
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("options", TypeSymbol.LLMRequestOptions)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
        r.RegisterMethod(typeName, methodName, [Param("messages", messagesType), Param("options", TypeSymbol.LLMRequestOptions), Param("token", TypeSymbol.CancellationToken)], TypeSymbol.Task, summary:"Generates one streamed provider response and returns its canonical result.");
    }

    /// <summary>Descriptors only; every method is Task-returning per the no-GUI-blocking policy.</summary>
    static void RegisterMobileDocumentPickerMembers(BuiltInTypeRegistry r)
    {
        string type = TypeSymbol.MobileDocumentPicker.Name;
        // These parameter and return-type descriptors are built once and reused across overloads,
        // so editing one changes every overload that uses it.
        var token = Param("token", TypeSymbol.CancellationToken);
        var extensions = Param("extensions", TypeSymbol.ArrayOf(TypeSymbol.String));
        var one = TypeSymbol.TaskOf(TypeSymbol.FileSystemItem);
        var many = TypeSymbol.TaskOf(TypeSymbol.ArrayOf(TypeSymbol.FileSystemItem));
        r.SetTypeCapabilities(type, false, false);
        // ImportFile and ImportFiles each take no arguments, then extensions, then extensions plus
        // token. There is no token-only overload, so a caller who wants cancellation must also
        // pass an extensions array.
        r.RegisterMethod(type, "ImportFile", [], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFile", [extensions], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFile", [extensions, token], one, true, "Picks and imports one file into ApplicationData. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [extensions], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFiles", [extensions, token], many, true, "Picks and imports files as one batch. Returns an empty array if the picker is dismissed.");
        // ImportFolder takes no extensions filter, so its only optional parameter is the token.
        r.RegisterMethod(type, "ImportFolder", [], one, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
        r.RegisterMethod(type, "ImportFolder", [token], one, true, "Picks and recursively imports one folder. Returns Nothing if the picker is dismissed.");
        // The property is registered as shared, so it belongs to the type rather than to a picker
        // instance.
        r.RegisterProperty(type, "ImportBytesCopied", TypeSymbol.Integer, getter:true, shared:true, description: "Bytes copied into staging by the current or last import. Resets when a new import starts.");
    }
}
