/*
 * Registers the script-visible MarkdownViewer class on the VM as a subclass of Control, along with
 * its constructor, properties and methods. Each setter writes to one of two places. Styling values
 * go into the per-instance WebControlState; most of them pass through descriptor validation
 * (FromVm), an optional coercion and synchronisation. Content, scroll and selection go into a
 * WebMarkdownViewerData that GetData creates lazily and caches on that same state. Changes that
 * affect the rendered output are wrapped in session.RecordDirtyStateFromAction, usually to enqueue
 * a document rebuild. StyleOf merges state and the light or dark palette into
 * MarkdownStyleOptions, converting colours between "#RRGGBB[AA]" strings and packed ARGB integers.
 */
using Telsaren.Compiler;
using Telsaren.MarkdownCore;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;
using System.Globalization;
using Markdig.Syntax;

namespace Telsaren.StdLib.Web.MarkdownViewer;

internal static partial class WebMarkdownViewerMethods
{
    /// <summary>
    /// These names are the per-colour overrides that follow the light/dark palette; changing the
    /// style name or calling ResetColourOverrides removes all of them, plus BackgroundColour and
    /// SelectionColour.
    /// </summary>
    private static readonly string[] ThemeColourProperties =
        ["TextColour", "HeadingColour", "LinkColour", "VisitedLinkColour", "StrongColour",
         "EmphasisColour", "InlineCodeTextColour", "InlineCodeBackgroundColour",
         "CodeBlockBackgroundColour", "CodeBlockBorderColour", "BlockquoteBorderColour",
         "BlockquoteTextColour", "RuleColour", "BorderColour"];
    /// <summary>
    /// Builds the class object, makes it inherit from Control, declares its three events and
    /// registers it. Every member registration after that names the class by the string
    /// "MarkdownViewer".
    /// </summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        // The global "Control" class must already be registered before this runs, because its
        // value from TryGetGlobal is used as the base class.
        var control = new TelsarenClass("MarkdownViewer"); vm.TryGetGlobal("Control", out var baseValue); control.InheritFrom(baseValue.AsClass);
        control.DeclareEvent("LinkPressed"); control.DeclareEvent("Rendered"); control.DeclareEvent("RenderFailed");
        vm.RegisterBuiltInClass(control);
        // The constructor takes no script arguments; args[0] is the new instance. Initialise marks
        // its control state as a MarkdownViewer before any property is touched.
        vm.RegisterNativeMethod("MarkdownViewer", "Constructor", 0, (args, _) => { WebControlState.ForInstance(vm, args[0].AsObject).Initialise("MarkdownViewer"); return Value.None; });
        // Each helper attaches one group of members: content, style, read-only derived values,
        // then methods.
        RegisterContent(vm, session); RegisterStyle(vm, session); RegisterDerived(vm, session); RegisterMethods(vm, session);
    }
    /// <summary>
    /// MarkdownText and AllowRawHTML are checked here by IsString or IsBool instead of through a
    /// descriptor, and are kept in the viewer data instead of WebControlState.
    /// </summary>
    private static void RegisterContent(VM.VM vm, WebRuntimeSession session)
    {
        // The text is stored in the viewer data, which rendering reads, and mirrored into the
        // instance fields so the script can read back the value it assigned.
        vm.RegisterNativePropertySetter("MarkdownViewer", "MarkdownText", (args, _) =>
        { if (!args[1].IsString) throw TypeMismatch("MarkdownText"); GetData(vm, session, args[0].AsObject).MarkdownText = args[1].AsString; session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject)); args[0].AsObject.Fields["MarkdownText"] = Value.Str(args[1].AsString); return Value.None; });
        // A non-boolean value throws before anything changes. A valid one updates the data, queues
        // a rebuild of the document and mirrors the value into the instance field.
        vm.RegisterNativePropertySetter("MarkdownViewer", "AllowRawHTML", (args, _) =>
        { if (!args[1].IsBool) throw TypeMismatch("AllowRawHTML"); var data = GetData(vm, session, args[0].AsObject); data.AllowRawHtml = args[1].AsBool; session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject)); args[0].AsObject.Fields["AllowRawHTML"] = Value.Bool(args[1].AsBool); return Value.None; });
        // BasePath gets only descriptor validation, storage and synchronisation, with no coercion.
        RegisterStoreAndRestyle(vm, session, "BasePath");
        RegisterStoreAndRestyle(vm, session, "MaximumImageDownloadSize", CoerceMaximumImageDownloadSize);
    }
    /// <summary>
    /// The value is range-checked by its descriptor, optionally coerced, stored and then
    /// synchronised. Coercion runs after validation, so a coerce function only narrows a value the
    /// descriptor has already accepted.
    /// </summary>
    private static void RegisterStoreAndRestyle(VM.VM vm, WebRuntimeSession session, string name, Func<WebPropertyValue, WebPropertyValue>? coerce = null)
    {
        // In each setter, args[0] is the receiving instance and args[1] is the assigned value.
        vm.RegisterNativePropertySetter("MarkdownViewer", name, (args, _) =>
        {
            var state = WebControlState.ForInstance(vm, args[0].AsObject);
            // A wrong value kind or an out-of-range value throws here, before the state or the
            // browser copy changes.
            var value = FromVm(args[1], state, name);
            if (coerce is not null) value = coerce(value);
            state.SetProperty(name, value);
            // Synchronisation receives the coerced value, so the state and the synchronised copy
            // always agree.
            UpdateSynchronisedProperty(session, args[0].AsObject, name, value);
            return Value.None;
        });
    }
    /// <summary>
    /// For example, 1048576 passes through unchanged, while -1 throws InvalidArgument.
    /// </summary>
    private static WebPropertyValue CoerceMaximumImageDownloadSize(WebPropertyValue value)
    {
        var result = value.IntegerValue;
        // The value is held as a long, so anything outside 0..int.MaxValue is rejected here rather
        // than clamped.
        if (result is < 0 or > int.MaxValue)
            throw new RuntimeError($"MarkdownViewer.MaximumImageDownloadSize must be between 0 and {int.MaxValue}.", SourceLocation.None, ErrorCategory.InvalidArgument);
        return WebPropertyValue.Integer(result);
    }
    private static void RegisterStyle(VM.VM vm, WebRuntimeSession session)
    {
        // CodeFontName is coerced after descriptor validation, so a blank name is replaced with
        // the monospace fallback.
        RegisterStoreAndRestyle(vm, session, "CodeFontName", CoerceCodeFontName);
        // These four flags are only type- and range-checked by the descriptor and then stored.
        RegisterStoreAndRestyle(vm, session, "OpenLinksInBrowser");
        RegisterStoreAndRestyle(vm, session, "PreserveScrollPosition");
        RegisterStoreAndRestyle(vm, session, "WrapText");
        RegisterStoreAndRestyle(vm, session, "HasBorder");
        // Negative sizes are clamped to zero rather than rejected. For example, a Padding of -5 is
        // stored as 0.
        RegisterStoreAndRestyle(vm, session, "Padding", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        // These values are clamped the same way as Padding, so a BorderThickness of -3 is stored
        // as 0.
        RegisterStoreAndRestyle(vm, session, "BorderThickness", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        RegisterStoreAndRestyle(vm, session, "CornerRadius", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        // A font size is never allowed below 1, so 0.5 is stored as 1.
        RegisterStoreAndRestyle(vm, session, "BaseFontSize", value => WebPropertyValue.Double(Math.Max(1, value.DoubleValue)));
        // LineSpacing may be exactly zero: its floor is 0, not 1, so -1.5 is stored as 0.
        RegisterStoreAndRestyle(vm, session, "LineSpacing", value => WebPropertyValue.Double(Math.Max(0, value.DoubleValue)));
        RegisterStoreAndRestyle(vm, session, "Heading1Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading2Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading3Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading4Scale", CoerceHeadingScale);
        // CodeFontSize shares the floor of 1 used for BaseFontSize; for example, 0 becomes 1.
        RegisterStoreAndRestyle(vm, session, "CodeFontSize", value => WebPropertyValue.Double(Math.Max(1, value.DoubleValue)));
        // Choosing a named style drops every explicit colour override, so the palette colours from
        // the new style take effect.
        vm.RegisterNativePropertySetter("MarkdownViewer", "MarkdownStyleName", (args, _) =>
        {
            var state = WebControlState.ForInstance(vm, args[0].AsObject);
            // The name is truncated or limited to 64 characters, as WebPropertyValue.String
            // applies for the maximum length.
            state.SetProperty("MarkdownStyleName", WebPropertyValue.String(args[1].AsString, 64));
            // Once these overrides are removed, ExplicitOrPalette in StyleOf finds no explicit
            // value and falls back to the palette entry.
            state.RemoveProperty("BackgroundColour"); state.RemoveProperty("SelectionColour");
            foreach (var colour in ThemeColourProperties) state.RemoveProperty(colour);
            // The rebuild is queued after the removals, so the new document is built without the
            // old overrides.
            session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject));
            return Value.None;
        });
        // This covers the 14 theme names plus BackgroundColour and SelectionColour, giving 16
        // setters.
        foreach (var name in ThemeColourProperties.Concat(new[] { "BackgroundColour", "SelectionColour" }))
        {
            // A C# foreach variable is a fresh variable on each iteration, so each lambda keeps
            // its own colour name.
            vm.RegisterNativePropertySetter("MarkdownViewer", name, (args, _) =>
            {
                var state = WebControlState.ForInstance(vm, args[0].AsObject); var value = FromVm(args[1], state, name); state.SetProperty(name, value); UpdateSynchronisedProperty(session, args[0].AsObject, name, value);
                // Instead of queuing a document rebuild, a colour change is passed to
                // UpdateDisplayedStyle together with the viewer data.
                UpdateDisplayedStyle(session, args[0].AsObject, state, GetData(vm, session, args[0].AsObject)); return Value.None;
            });
            // The getters report the palette colour for the current dark-mode flag, not an
            // explicit override. BackgroundColour and SelectionColour get no getter here.
            if (name is not ("BackgroundColour" or "SelectionColour")) vm.RegisterNativeProperty("MarkdownViewer", name, (args, _) =>
                Value.Str(ArgbToWebColour(MarkdownPaletteColour(name, GetData(vm, session, args[0].AsObject).ReportedDarkMode))));
        }
    }
    /// <summary>
    /// A blank or whitespace-only font name falls back to a monospace stack, so the code font is
    /// never empty.
    /// </summary>
    private static WebPropertyValue CoerceCodeFontName(WebPropertyValue value) => WebPropertyValue.String(string.IsNullOrWhiteSpace(value.StringValue) ? "Menlo, Consolas, monospace" : value.StringValue, WebControlDescriptors.Property("MarkdownViewer", "CodeFontName").MaximumStringLength);
    /// <summary>
    /// Heading scales are floored at 0.1. For example, 0 becomes 0.1, which keeps headings visible.
    /// </summary>
    private static WebPropertyValue CoerceHeadingScale(WebPropertyValue value) => WebPropertyValue.Double(Math.Max(.1, value.DoubleValue));
    /// <summary>
    /// Only the 14 names in ThemeColourProperties are mapped. BackgroundColour or SelectionColour
    /// would reach the throwing default arm, and the getter loop excludes both.
    /// </summary>
    private static uint MarkdownPaletteColour(string name, bool dark)
    {
        var palette = dark ? MarkdownViewerDefaults.DarkDefaults : MarkdownViewerDefaults.LightDefaults;
        return name switch
        {
            "TextColour" => palette.TextColour,
            "HeadingColour" => palette.HeadingColour,
            "LinkColour" => palette.LinkColour,
            "VisitedLinkColour" => palette.VisitedLinkColour,
            "StrongColour" => palette.StrongColour,
            "EmphasisColour" => palette.EmphasisColour,
            "InlineCodeTextColour" => palette.InlineCodeTextColour,
            "InlineCodeBackgroundColour" => palette.InlineCodeBackgroundColour,
            "CodeBlockBackgroundColour" => palette.CodeBlockBackgroundColour,
            "CodeBlockBorderColour" => palette.CodeBlockBorderColour,
            "BlockquoteBorderColour" => palette.BlockquoteBorderColour,
            "BlockquoteTextColour" => palette.BlockquoteTextColour,
            "RuleColour" => palette.RuleColour,
            "BorderColour" => palette.BorderColour,
            _ => throw new InvalidOperationException("Unknown MarkdownViewer colour '" + name + "'.")
        };
    }

    /// <summary>
    /// These members compute or read their values on every access; nothing here caches a result.
    /// </summary>
    private static void RegisterDerived(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeProperty("MarkdownViewer", "PlainText", (args, _) => Value.Str(CurrentPlainText(vm, session, args[0].AsObject)));
        vm.RegisterNativeProperty("MarkdownViewer", "HTML", (args, _) => Value.Str(CurrentHtml(vm, session, args[0].AsObject)));
        vm.RegisterNativeProperty("MarkdownViewer", "HTMLDocument", (args, _) => Value.Str(CurrentHtmlDocument(vm, session, args[0].AsObject)));
        // A null selection reads back as an empty string.
        vm.RegisterNativeProperty("MarkdownViewer", "SelectedText", (args, _) => Value.Str(GetData(vm, session, args[0].AsObject).SelectedText ?? string.Empty));
        vm.RegisterNativeProperty("MarkdownViewer", "ScrollX", (args, _) => Value.Dbl(GetData(vm, session, args[0].AsObject).ScrollX));
        vm.RegisterNativeProperty("MarkdownViewer", "ScrollY", (args, _) => Value.Dbl(GetData(vm, session, args[0].AsObject).ScrollY));
        // A non-finite input (NaN or an infinity) becomes 0, and negatives are clamped to 0; for
        // example, -20 becomes 0 and 150.5 stays 150.5. These setters change only the viewer data;
        // they neither mark the session dirty nor queue anything.
        vm.RegisterNativePropertySetter("MarkdownViewer", "ScrollX", (args, _) =>
        { var data = GetData(vm, session, args[0].AsObject); data.ScrollX = double.IsFinite(args[1].AsDouble) ? Math.Max(0, args[1].AsDouble) : 0; return Value.None; });
        vm.RegisterNativePropertySetter("MarkdownViewer", "ScrollY", (args, _) =>
        { var data = GetData(vm, session, args[0].AsObject); data.ScrollY = double.IsFinite(args[1].AsDouble) ? Math.Max(0, args[1].AsDouble) : 0; return Value.None; });
    }
    /// <summary>
    /// Each conversion works from the stored Markdown text and raw-HTML flag, not from
    /// RenderedDocument. It therefore reflects the latest assignment even before a render has
    /// happened.
    /// </summary>
    private static string CurrentPlainText(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var data = GetData(vm, session, instance);
        return MarkdownDocumentService.ToPlainText(data.MarkdownText, data.AllowRawHtml);
    }

    private static string CurrentHtml(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var data = GetData(vm, session, instance);
        return MarkdownDocumentService.ToHtml(data.MarkdownText, data.AllowRawHtml);
    }

    private static string CurrentHtmlDocument(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var data = GetData(vm, session, instance);
        // GetOrCreateState returns the state that GetData also uses, so StyleOf sees the same
        // properties the setters wrote.
        var state = session.GetOrCreateState(instance);
        return MarkdownDocumentService.ToHtmlDocument(data.MarkdownText, data.AllowRawHtml, StyleOf(state, data));
    }

    /// <summary>
    /// Each colour uses the explicit property when one is set, otherwise the palette entry for the
    /// reported dark mode. Background and selection colours are always read from state.
    /// </summary>
    internal static MarkdownStyleOptions StyleOf(WebControlState state, WebMarkdownViewerData data)
    {
        // The dark-mode flag reported for the viewer decides which default palette fills any
        // colour without an explicit override.
        var palette = data.ReportedDarkMode ? MarkdownViewerDefaults.DarkDefaults : MarkdownViewerDefaults.LightDefaults;
        return new()
        {
            Padding = (int)state.GetProperty("Padding").IntegerValue,
            BaseFontSize = state.GetProperty("BaseFontSize").DoubleValue,
            LineSpacing = state.GetProperty("LineSpacing").DoubleValue,
            Heading1Scale = state.GetProperty("Heading1Scale").DoubleValue,
            Heading2Scale = state.GetProperty("Heading2Scale").DoubleValue,
            Heading3Scale = state.GetProperty("Heading3Scale").DoubleValue,
            Heading4Scale = state.GetProperty("Heading4Scale").DoubleValue,
            CodeFontSize = state.GetProperty("CodeFontSize").DoubleValue,
            CodeFontName = state.GetProperty("CodeFontName").StringValue,
            BackgroundColour = WebColourToArgb(state.GetProperty("BackgroundColour").StringValue),
            TextColour = ExplicitOrPalette(state, "TextColour", palette.TextColour),
            HeadingColour = ExplicitOrPalette(state, "HeadingColour", palette.HeadingColour),
            LinkColour = ExplicitOrPalette(state, "LinkColour", palette.LinkColour),
            VisitedLinkColour = ExplicitOrPalette(state, "VisitedLinkColour", palette.VisitedLinkColour),
            StrongColour = ExplicitOrPalette(state, "StrongColour", palette.StrongColour),
            EmphasisColour = ExplicitOrPalette(state, "EmphasisColour", palette.EmphasisColour),
            InlineCodeTextColour = ExplicitOrPalette(state, "InlineCodeTextColour", palette.InlineCodeTextColour),
            InlineCodeBackgroundColour = ExplicitOrPalette(state, "InlineCodeBackgroundColour", palette.InlineCodeBackgroundColour),
            CodeBlockBackgroundColour = ExplicitOrPalette(state, "CodeBlockBackgroundColour", palette.CodeBlockBackgroundColour),
            CodeBlockBorderColour = ExplicitOrPalette(state, "CodeBlockBorderColour", palette.CodeBlockBorderColour),
            BlockquoteBorderColour = ExplicitOrPalette(state, "BlockquoteBorderColour", palette.BlockquoteBorderColour),
            BlockquoteTextColour = ExplicitOrPalette(state, "BlockquoteTextColour", palette.BlockquoteTextColour),
            RuleColour = ExplicitOrPalette(state, "RuleColour", palette.RuleColour),
            BorderColour = ExplicitOrPalette(state, "BorderColour", palette.BorderColour),
            SelectionColour = WebColourToArgb(state.GetProperty("SelectionColour").StringValue)
        };
    }

    /// <summary>
    /// HasExplicitProperty separates an assigned value from a default. For example, after
    /// LinkColour is set to "#00FF00" this returns 0xFF00FF00; before that it returns the palette
    /// entry.
    /// </summary>
    private static uint ExplicitOrPalette(WebControlState state, string name, uint paletteValue)
        => state.HasExplicitProperty(name) ? WebColourToArgb(state.GetProperty(name).StringValue) : paletteValue;
    private static void RegisterMethods(VM.VM vm, WebRuntimeSession session)
    {
        // Clear resets the text to empty, turns raw HTML off and clears the selection. It then
        // removes the stored MarkdownText property and rewrites both instance fields, so the
        // script reads back "" and false. Style and scroll settings are left as they were.
        vm.RegisterNativeMethod("MarkdownViewer", "Clear", 0, (args, _) =>
        { var data = GetData(vm, session, args[0].AsObject); data.MarkdownText = string.Empty; data.AllowRawHtml = false; data.ClearSelectionState(); WebControlState.ForInstance(vm, args[0].AsObject).RemoveProperty("MarkdownText"); args[0].AsObject.Fields["MarkdownText"] = Value.Str(string.Empty); args[0].AsObject.Fields["AllowRawHTML"] = Value.Bool(false); session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject)); return Value.None; });
        // This only queues a rebuild from the data as it is; nothing is changed first.
        vm.RegisterNativeMethod("MarkdownViewer", "RefreshMarkdown", 0, (args, _) => { session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject)); return Value.None; });
        vm.RegisterNativeMethod("MarkdownViewer", "ToPlainText", 0, (args, _) => Value.Str(CurrentPlainText(vm, session, args[0].AsObject)));
        vm.RegisterNativeMethod("MarkdownViewer", "ToHTML", 0, (args, _) => Value.Str(CurrentHtml(vm, session, args[0].AsObject)));
        vm.RegisterNativeMethod("MarkdownViewer", "ToHTMLDocument", 0, (args, _) => Value.Str(CurrentHtmlDocument(vm, session, args[0].AsObject)));
        // ScrollY is zeroed in both the state and the data. RecordDirtyStateFromAction is called
        // with no action, so the session is only marked dirty; no rebuild is queued and ScrollX is
        // kept.
        vm.RegisterNativeMethod("MarkdownViewer", "ScrollToTop", 0, (args, _) => { WebControlState.ForInstance(vm, args[0].AsObject).SetProperty("ScrollY", WebPropertyValue.Double(0)); GetData(vm, session, args[0].AsObject).ScrollY = 0; session.RecordDirtyStateFromAction(); return Value.None; });
        // SelectAll does nothing until a document has been rendered, because the selection text
        // comes from the rendered snapshot.
        vm.RegisterNativeMethod("MarkdownViewer", "SelectAll", 0, (args, _) => { var data = GetData(vm, session, args[0].AsObject); var rendered = data.RenderedDocument; if (rendered is null) return Value.None; session.RecordDirtyStateFromAction(() => { data.SelectedText = rendered.Snapshot.DisplayText.Text; session.EnqueueControlEvent(args[0].AsObject, "MarkdownViewer", "SelectedTextChanged"); }); return Value.None; });
        // The SelectedTextChanged event is raised even when nothing was selected.
        vm.RegisterNativeMethod("MarkdownViewer", "ClearSelection", 0, (args, _) => { var data = GetData(vm, session, args[0].AsObject); session.RecordDirtyStateFromAction(() => { data.ClearSelectionState(); session.EnqueueControlEvent(args[0].AsObject, "MarkdownViewer", "SelectedTextChanged"); }); return Value.None; });
        // The return value reports whether there was any text to copy; an empty or null selection
        // returns false and raises no event.
        vm.RegisterNativeMethod("MarkdownViewer", "CopySelectedText", 0, (args, _) => { var text = GetData(vm, session, args[0].AsObject).SelectedText; if (string.IsNullOrEmpty(text)) return Value.Bool(false); session.EnqueueControlEvent(args[0].AsObject, "MarkdownViewer", "CopyToClipboard", Value.Str(text)); return Value.Bool(true); });
        // This makes the same removals as the MarkdownStyleName setter but leaves the style name
        // itself unchanged.
        vm.RegisterNativeMethod("MarkdownViewer", "ResetColourOverrides", 0, (args, _) => { var state = WebControlState.ForInstance(vm, args[0].AsObject); state.RemoveProperty("BackgroundColour"); state.RemoveProperty("SelectionColour"); foreach (var colour in ThemeColourProperties) state.RemoveProperty(colour); session.RecordDirtyStateFromAction(() => session.EnqueueMarkdownDocumentForActiveControl(args[0].AsObject)); return Value.None; });
    }

    /// <summary>
    /// This lazily creates the per-instance data once and caches it on the state, so later calls
    /// return the same object.
    /// </summary>
    internal static WebMarkdownViewerData GetData(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        // Once created, the data is returned from the state on every later call.
        if (state.MarkdownViewerData is not null) return state.MarkdownViewerData;
        // This covers a GetData call that comes before the instance's state has been initialised
        // as a MarkdownViewer.
        if (!state.IsMarkdownViewer) state.Initialise("MarkdownViewer");
        // The variable is declared before it is assigned so that the build callback can capture
        // it. That callback runs only after construction, when data is non-null.
        WebMarkdownViewerData? data = null;
        // The four callbacks let the data queue a rebuild, raise events, parse Markdown and build
        // the browser document. The build callback parses through ParseCached, using the data's
        // current text and raw-HTML flag at the moment it runs.
        data = new WebMarkdownViewerData(
            () => { session.EnqueueMarkdownDocumentForActiveControl(instance); },
            (name, args) => session.EnqueueControlEvent(instance, "MarkdownViewer", name, args),
            (markdown, allowRawHtml) => MarkdownDocumentService.Parse(markdown, allowRawHtml),
            (revision, styleRevision, imageToken) => WebMarkdownDocumentBuilder.Build(state.Id, revision, styleRevision, imageToken, data!.ParseCached(data.MarkdownText, data.AllowRawHtml), state));
        // The data is cached on the state before the finalizer is registered, so any nested
        // GetData call finds it.
        state.MarkdownViewerData = data;
        // The data is disposed when the script instance is finalised.
        vm.RegisterNativeFinalizer(instance, (_, _) => data.Dispose());
        return data;
    }

    private static long RequireInt(Value value, string name) => value.IsInt ? value.AsInt : throw TypeMismatch(name);
    /// <summary>
    /// The message is prefixed with the class name, for example "MarkdownViewer.WrapText received a
    /// value of the wrong type."
    /// </summary>
    private static RuntimeError TypeMismatch(string name) => new("MarkdownViewer." + name + " received a value of the wrong type.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static WebPropertyValue FromVm(Value value, WebControlState state, string name)
    {
        // The descriptor supplies the expected value kind, the maximum string length and the range
        // check.
        var descriptor = WebControlDescriptors.Property("MarkdownViewer", name);
        // The VM value must match the descriptor's kind. A non-finite double falls through to the
        // type-mismatch arm instead of reaching the range check.
        var result = descriptor.ValueKind switch
        {
            WebControlValueKind.String when value.IsString => WebPropertyValue.String(value.AsString, descriptor.MaximumStringLength),
            WebControlValueKind.Boolean when value.IsBool => WebPropertyValue.Boolean(value.AsBool),
            WebControlValueKind.Integer when value.IsInt => WebPropertyValue.Integer(value.AsInt),
            WebControlValueKind.Double when value.IsDouble && double.IsFinite(value.AsDouble) => WebPropertyValue.Double(value.AsDouble),
            _ => throw TypeMismatch(name)
        };
        // The range check runs on the converted value and throws InvalidArgument, a separate
        // category from the type errors above.
        if (!descriptor.IsValid(result))
            throw new RuntimeError("MarkdownViewer." + name + " is outside its permitted Web value range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        return result;
    }

    /// <summary>
    /// Parses exactly the given hex digits with invariant culture; for example, "80" gives 128.
    /// byte.Parse throws FormatException on non-hex input.
    /// </summary>
    private static byte ParseHexByte(ReadOnlySpan<char> digits)
        => byte.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The colour is written as #RRGGBB when fully opaque and as #RRGGBBAA otherwise. For example,
    /// 0x80FF0000 becomes "#FF000080".
    /// </summary>
    private static string ArgbToWebColour(long value)
    {
        // Inside unchecked, the long-to-uint cast keeps the low 32 bits instead of throwing when
        // the build uses checked arithmetic.
        unchecked
        {
            var colour = (uint)value;
            // Each shift moves one channel into the low byte, and the byte cast keeps only that
            // byte; for 0xFF336699, alpha is 255, so the result is "#336699".
            byte alpha = (byte)(colour >> 24), red = (byte)(colour >> 16), green = (byte)(colour >> 8), blue = (byte)colour;
            return alpha == 255 ? $"#{red:X2}{green:X2}{blue:X2}"
                                : $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";
        }
    }

    /// <summary>
    /// This expects "#" followed by 6 or 8 hex digits; with 6 digits the alpha defaults to 255. For
    /// example, "#FF000080" becomes 0x80FF0000.
    /// </summary>
    private static uint WebColourToArgb(string webColour)
    {
        // The first character is skipped as the "#", so the rest is read as pairs of hex digits.
        var bytes = webColour.AsSpan(1);
        byte red = ParseHexByte(bytes[..2]), green = ParseHexByte(bytes.Slice(2, 2)), blue = ParseHexByte(bytes.Slice(4, 2));
        // Any length other than 8 gives full opacity; for example, "#336699" becomes 0xFF336699.
        int alpha = bytes.Length == 8 ? ParseHexByte(bytes.Slice(6, 2)) : 255;
        unchecked
        {
            // Packs the channels as alpha, red, green, blue from the high byte down, which
            // reverses the shifts in ArgbToWebColour.
            return ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue;
        }
    }
}
