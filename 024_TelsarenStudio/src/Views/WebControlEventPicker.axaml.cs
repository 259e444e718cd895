/*
 * Builds the list of events a web control offers in the studio's event picker, each with a
 * formatted signature. Create chooses the event names: a few control types are handled directly,
 * and the rest come from the control contracts after the type is mapped to a canonical name.
 * CreateItem then resolves each name against the web catalog and formats it. CreateAvailable
 * removes events that already have a handler in the page code. The formatting helpers prefer a
 * declared type name over the resolved type symbol.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.StdLib;

namespace Telsaren.Studio.Views
{
    /// <summary>
    /// Display model for one picker entry; Signature combines the separately kept Parameters and
    /// ReturnType text.
    /// </summary>
    public class EventDefinitionItem
    {
        public string Name { get; init; } = "";
        public string Signature { get; init; } = "";
        public string Source { get; init; } = "";
        public string? Description { get; init; }
        public string Parameters { get; init; } = "";
        public string? ReturnType { get; init; }
    }

    internal static class WebControlEventPickerItems
    {
        public static List<EventDefinitionItem> Create(string controlType)
        {
            // Timer matches case-insensitively, while the other special cases below need an exact
            // match.
            if (controlType.Equals("Timer", StringComparison.OrdinalIgnoreCase))
                return [CreateItem("Timer", "Tick")];
            if (controlType is "NavigationBarItem" or "NavigationBarSeparator")
                return [];
            if (controlType == "NavigationBarAction")
                return [CreateItem(controlType, "Pressed")];
            if (controlType == "AudioPlayer")
                return new[] { "PlaybackStarted", "PlaybackCompleted", "PlaybackError" }
                    .Select(name => CreateItem(controlType, name))
                    .ToList();
            // An unrecognised control type yields an empty list rather than an exception.
            var canonicalType = Telsaren.Studio.Models.WebLayout.WebControlContracts.CanonicalType(controlType);
            if (canonicalType == null)
                return [];
            var result = new List<EventDefinitionItem>();
            foreach (var name in Telsaren.Studio.Models.WebLayout.WebControlContracts.Events(canonicalType))
            {
                // An event that is declared on another type is looked up under that owner, so both
                // the catalog lookup and Source name the owner; with no owner the canonical type
                // is used.
                var declaringType = Telsaren.StdLib.Web.Controls.WebControlDescriptors.EventOwner(canonicalType, name)
                    ?? canonicalType;
                result.Add(CreateItem(declaringType, name));
            }
            return result;
        }

        private static EventDefinitionItem CreateItem(string declaringType, string eventName)
        {
            var descriptor = StdLibMetadata.WebCatalog.GetMember(declaringType, eventName);
            // A missing member, or a member that is not an event, throws, so every name passed in
            // must exist as an event in the catalog.
            if (descriptor?.Kind != MemberDescriptorKind.Event)
                throw new InvalidOperationException($"Web control event metadata is missing for {declaringType}.{eventName}.");
            var parameters = string.Join(", ", descriptor.Parameters.Select(FormatParameter));
            var returnType = FormatReturnType(descriptor);
            // For example, one parameter x of declared type Integer and a void type give the
            // signature "Name(x As Integer)" with no suffix.
            var suffix = returnType == null ? "" : " As " + returnType;
            return new EventDefinitionItem
            {
                Name = descriptor.Name,
                Signature = $"{descriptor.Name}({parameters}){suffix}",
                Source = declaringType,
                Description = descriptor.Description,
                Parameters = parameters,
                ReturnType = returnType,
            };
        }

        public static List<EventDefinitionItem> CreateAvailable(string controlType, string controlName, string pageCode)
        {
            // A handler counts as present when the page declares a method named control name,
            // underscore, event name, such as Button1_Click.
            var declaredMethods = Telsaren.Studio.Services.WebHandlerSource.DeclaredMethodNames(pageCode);
            return Create(controlType)
                .Where(item => !declaredMethods.Contains(controlName + "_" + item.Name))
                .ToList();
        }

        private static string FormatParameter(ParameterDescriptor parameter)
        {
            var prefix = "";
            if (parameter.IsByRef) prefix += "ByRef ";
            if (parameter.IsOptional) prefix += "Optional ";
            if (parameter.IsParamArray) prefix += "ParamArray ";
            var array = parameter.IsArray ? "()" : "";
            // A blank or whitespace-only default value is treated as having no default.
            var defaultValue = string.IsNullOrWhiteSpace(parameter.DefaultValue) ? "" : " = " + parameter.DefaultValue;
            return $"{prefix}{parameter.Name}{array} As {FormatType(parameter)}{defaultValue}";
        }

        private static string FormatType(ParameterDescriptor parameter) =>
            string.IsNullOrWhiteSpace(parameter.DeclaredTypeName) ? parameter.Type.ToString() : parameter.DeclaredTypeName!;

        private static string? FormatReturnType(MemberDescriptor descriptor)
        {
            // A void event returns null, so the signature gets no " As" suffix.
            if (descriptor.Type == TypeSymbol.Void) return null;
            var name = !string.IsNullOrWhiteSpace(descriptor.DeclaredReturnTypeName)
                ? descriptor.DeclaredReturnTypeName!
                : descriptor.Type.ToString();
            // An array return gets "()" appended, so String becomes String().
            return descriptor.IsArrayReturn
                ? name + "()"
                : name;
        }
    }

}
