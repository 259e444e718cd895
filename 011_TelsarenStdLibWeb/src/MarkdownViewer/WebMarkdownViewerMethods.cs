/*
 * Registers the script-visible MarkdownViewer class on the VM and connects its properties and
 * methods to a per-instance WebMarkdownViewerData, which is held on the session's WebControlState.
 * Most setters convert the VM value through FromVm against the control's property descriptor,
 * apply a per-property coercion, store the result in the control state and then call StyleChanged.
 * The content setters instead pass their value straight to the data object. Getters and export
 * methods first call GetData, which creates the data object lazily, wires its callbacks to the
 * session queues and to a document builder, and registers a finalizer that disposes it. Colours
 * are stored as "#RRGGBB" or "#RRGGBBAA" strings and converted to packed ARGB on demand, with
 * unset theme colours falling back to the light or dark palette.
 */
using System.Globalization;
using System.Linq;
using Markdig.Syntax;
using Telsaren.Compiler;
using Telsaren.MarkdownCore;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.MarkdownViewer;

internal static partial class WebMarkdownViewerMethods
{
    /// <summary>
    /// The fourteen colour properties that have light and dark palette defaults, matching the names
    /// MarkdownPaletteColour accepts. RegisterStyle uses them to add getters, and
    /// ResetColourOverrides resets them. BackgroundColour and SelectionColour are deliberately
    /// absent, so they get no getter here and keep their value on reset.
    /// </summary>
    internal static readonly IReadOnlyList<string> ThemeColourProperties =
    [
        "BorderColour", "TextColour", "HeadingColour", "LinkColour",
        "VisitedLinkColour", "StrongColour", "EmphasisColour",
        "InlineCodeTextColour", "InlineCodeBackgroundColour",
        "CodeBlockBackgroundColour", "CodeBlockBorderColour",
        "BlockquoteBorderColour", "BlockquoteTextColour", "RuleColour"
    ];

    /// <summary>
    /// Registration order matters: the class is declared, inherits from Control and lists its
    /// events before it is registered, and only then are the native members attached by the class
    /// name "MarkdownViewer".
    /// </summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        MarkdownSectionMethods.Register(vm);
        TelsarenClass viewerClass = new("MarkdownViewer", null);

        // Requires the global Control class to be registered before this runs, because the viewer
        // inherits its base members from it.
        vm.TryGetGlobal("Control", out Value baseClass);
        viewerClass.InheritFrom(baseClass.AsClass);
        viewerClass.DeclareEvent("LinkPressed");
        viewerClass.DeclareEvent("Rendered");
        viewerClass.DeclareEvent("RenderFailed");
        viewerClass.DeclareEvent("CopyActionCompleted");

        vm.RegisterBuiltInClass(viewerClass);
        // Declared with zero script arguments; args[0] is the receiving instance. Only the control
        // state is initialised here, and the data object is left for GetData to create on first
        // use.
        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "Constructor",
            0,
            (_, args) =>
            {
                WebControlState state = session.GetOrCreateState(args[0].AsObject);
                state.Initialise("MarkdownViewer");
                return Value.NothingValue;
            });

        // Each group adds setters, getters or methods under the same class name, so their order
        // among themselves is not significant.
        RegisterContent(vm, session);
        RegisterStyle(vm, session);
        RegisterDerived(vm, session);
        RegisterMethods(vm, session);
    }

    /// <summary>
    /// MarkdownText and AllowRawHTML skip FromVm and the descriptor range check and go directly to
    /// the data object. A value of the wrong VM type raises a TypeMismatch error.
    /// </summary>
    private static void RegisterContent(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            "MarkdownText",
            (_, args) =>
            {
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                data.SetMarkdown(args[1].IsString ? args[1].AsString : throw TypeMismatch("MarkdownText"));
                return Value.NothingValue;
            });

        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            "AllowRawHTML",
            (_, args) =>
            {
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                // Passes the new raw-HTML flag to the data object, which decides how to re-project
                // the current content.
                data.ReprojectFromOptions(args[1].IsBool ? args[1].AsBool : throw TypeMismatch("AllowRawHTML"));
                return Value.NothingValue;
            });

        // BasePath is only type- and range-checked by FromVm and then stored unchanged before the
        // restyle.
        RegisterStoreAndRestyle(vm, session, "BasePath");
        RegisterStoreAndRestyle(vm, session, "MaximumImageDownloadSize", CoerceMaximumImageDownloadSize);
    }

    /// <summary>
    /// Builds a setter for one stored property. FromVm checks the type and descriptor range first,
    /// then the optional coercion runs, so a coerced result is not checked against the descriptor
    /// again. The value is stored before StyleChanged, so the restyle reads the new value. Each
    /// registration captures its own name and coerce delegate.
    /// </summary>
    private static void RegisterStoreAndRestyle(
        VM.VM vm,
        WebRuntimeSession session,
        string name,
        Func<WebPropertyValue, WebPropertyValue>? coerce = null)
    {
        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            name,
            (_, args) =>
            {
                WebControlState state = session.GetOrCreateState(args[0].AsObject);
                WebPropertyValue value = FromVm(args[1], state, name);
                if (coerce is not null)
                    value = coerce(value);

                state.SetProperty(name, value);
                // The document is restyled with the new value.
                GetData(vm, session, args[0].AsObject).StyleChanged();

                return Value.NothingValue;
            });
    }

    /// <summary>
    /// Rejects values outside 0 to int.MaxValue with an InvalidArgument error instead of clamping
    /// them. For example, 1048576 passes through unchanged, while 3000000000 or -1 throws.
    /// </summary>
    private static WebPropertyValue CoerceMaximumImageDownloadSize(
        WebPropertyValue value)
    {
        long bytes = value.IntegerValue;
        if (bytes < 0 || bytes > int.MaxValue)
        {
            throw new RuntimeError(
                $"MarkdownViewer.MaximumImageDownloadSize must be between 0 and {int.MaxValue}.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }

        return WebPropertyValue.Integer(bytes);
    }

    /// <summary>
    /// Style properties are clamped rather than rejected. Each setter stores the value and queues a
    /// restyle through RegisterStoreAndRestyle or its own lambda.
    /// </summary>
    private static void RegisterStyle(VM.VM vm, WebRuntimeSession session)
    {
        // A blank font name is replaced by a monospace fallback stack, so the stored name is never
        // empty.
        RegisterStoreAndRestyle(vm, session, "CodeFontName", CoerceCodeFontName);
        RegisterStoreAndRestyle(vm, session, "OpenLinksInBrowser");
        RegisterStoreAndRestyle(vm, session, "NativeExternalLinks");
        RegisterStoreAndRestyle(vm, session, "PreserveScrollPosition");
        RegisterStoreAndRestyle(vm, session, "WrapText");
        RegisterStoreAndRestyle(vm, session, "HasBorder");
        // Negative sizes become zero; for example, a Padding of -5 is stored as 0.
        RegisterStoreAndRestyle(vm, session, "Padding", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        RegisterStoreAndRestyle(vm, session, "BorderThickness", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        RegisterStoreAndRestyle(vm, session, "CornerRadius", value => WebPropertyValue.Integer(Math.Max(0, value.IntegerValue)));
        // Font sizes have a floor of 1, so a BaseFontSize of 0.5 is stored as 1.0. LineSpacing, on
        // the next line, has a floor of 0.
        RegisterStoreAndRestyle(vm, session, "BaseFontSize", value => WebPropertyValue.Double(Math.Max(1, value.DoubleValue)));
        RegisterStoreAndRestyle(vm, session, "LineSpacing", value => WebPropertyValue.Double(Math.Max(0, value.DoubleValue)));
        // All four heading scales share the 0.1 floor in CoerceHeadingScale.
        RegisterStoreAndRestyle(vm, session, "Heading1Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading2Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading3Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "Heading4Scale", CoerceHeadingScale);
        RegisterStoreAndRestyle(vm, session, "CodeFontSize", value => WebPropertyValue.Double(Math.Max(1, value.DoubleValue)));
        // Unlike the other style setters, this one can also raise an event after storing its
        // value.
        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            "MarkdownStyleName",
            (_, args) =>
            {
                WebControlState state = session.GetOrCreateState(args[0].AsObject);
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                WebPropertyValue value = FromVm(args[1], state, "MarkdownStyleName");
                // MarkdownCore has no named styles: any name is stored and the restyle still
                // queued, and RenderFailed reports that the defaults were used.
                bool valid = value.StringValue.Length == 0;
                state.SetProperty("MarkdownStyleName", value);
                data.StyleChanged();
                // Only an empty name counts as valid. A name such as "Dark" is still stored and
                // restyled, and it also queues RenderFailed carrying the message string as its
                // argument.
                if (!valid)
                {
                    session.EnqueueControlEvent(args[0].AsObject, "MarkdownViewer", "RenderFailed",
                        Value.Str("MarkdownStyleName is not supported; native MarkdownCore defaults were used."));
                }
                return Value.NothingValue;
            });

        // Registers setters for sixteen colour names, the fourteen theme colours plus
        // BackgroundColour and SelectionColour. Each lambda captures its own iteration's name,
        // because a foreach variable is fresh on each pass.
        foreach (string name in ThemeColourProperties.Concat(["BackgroundColour", "SelectionColour"]))
        {
            vm.RegisterNativePropertySetter(
                "MarkdownViewer",
                name,
                (_, args) =>
                {
                    WebControlState state = session.GetOrCreateState(args[0].AsObject);
                    WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                    WebPropertyValue value = FromVm(args[1], state, name);
                    state.SetProperty(name, value);
                    data.StyleChanged();
                    return Value.NothingValue;
                });
            // The two non-theme colours get a setter only; no getter is registered for them here.
            if (name is not ("BackgroundColour" or "SelectionColour"))
            {
                vm.RegisterNativeProperty(
                    "MarkdownViewer",
                    name,
                    (_, args) =>
                    {
                        // The discarded GetData call ensures the state is initialised before the
                        // read. The getter converts the stored string directly and does not
                        // consult the light or dark palette the way StyleOf does.
                        GetData(vm, session, args[0].AsObject);
                        return Value.Colour(WebColourToArgb(
                            session.GetOrCreateState(args[0].AsObject).GetProperty(name).StringValue));
                    });
            }
        }
    }

    /// <summary>
    /// Replaces an empty or whitespace name with the fallback stack, then rebuilds the value using
    /// the descriptor's maximum string length.
    /// </summary>
    private static WebPropertyValue CoerceCodeFontName(WebPropertyValue value)
    {
        string font = string.IsNullOrWhiteSpace(value.StringValue)
            ? "Menlo, Consolas, monospace"
            : value.StringValue;

        return WebPropertyValue.String(
            font,
            WebControlDescriptors.Property("MarkdownViewer", "CodeFontName")
                .MaximumStringLength);
    }

    /// <summary>
    /// Sets a floor of 0.1 on a heading scale, so 0.05 becomes 0.1 and 1.5 is kept.
    /// </summary>
    private static WebPropertyValue CoerceHeadingScale(WebPropertyValue value)
    {
        return WebPropertyValue.Double(Math.Max(0.1, value.DoubleValue));
    }

    /// <summary>
    /// Returns a palette default as a web string; for example, a palette value of 0xFF336699 gives
    /// "#336699".
    /// </summary>
    internal static string PaletteColourAsWeb(string name, bool dark)
    {
        return ArgbToWebColour(MarkdownPaletteColour(name, dark));
    }

    /// <summary>
    /// Accepts only the fourteen theme names. Any other name, including BackgroundColour, throws
    /// InvalidOperationException.
    /// </summary>
    private static uint MarkdownPaletteColour(string name, bool dark)
    {
        MarkdownStyleOptions defaults = dark
            ? MarkdownViewerDefaults.DarkDefaults
            : MarkdownViewerDefaults.LightDefaults;
        return name switch
        {
            "TextColour" => defaults.TextColour,
            "HeadingColour" => defaults.HeadingColour,
            "LinkColour" => defaults.LinkColour,
            "VisitedLinkColour" => defaults.VisitedLinkColour,
            "StrongColour" => defaults.StrongColour,
            "EmphasisColour" => defaults.EmphasisColour,
            "InlineCodeTextColour" => defaults.InlineCodeTextColour,
            "InlineCodeBackgroundColour" => defaults.InlineCodeBackgroundColour,
            "CodeBlockBackgroundColour" => defaults.CodeBlockBackgroundColour,
            "CodeBlockBorderColour" => defaults.CodeBlockBorderColour,
            "BlockquoteBorderColour" => defaults.BlockquoteBorderColour,
            "BlockquoteTextColour" => defaults.BlockquoteTextColour,
            "RuleColour" => defaults.RuleColour,
            "BorderColour" => defaults.BorderColour,
            _ => throw new InvalidOperationException(
                $"Unknown MarkdownViewer colour '{name}'.")
        };
    }

    /// <summary>
    /// Read-only views of the rendered content, plus scroll position getters and setters that go
    /// through the data object.
    /// </summary>
    private static void RegisterDerived(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "PlainText",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                // The export methods in RegisterMethods return the same text, because both call
                // CurrentPlainText.
                return Value.Str(CurrentPlainText(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "HTML",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Str(CurrentHtml(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "HTMLDocument",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Str(CurrentHtmlDocument(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "SelectedText",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                // Returns the selection text as built by the data object, not text read from the
                // stored properties.
                return Value.Str(GetData(vm, session, args[0].AsObject).CanonicalSelectionText());
            });

        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "ScrollX",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Int(GetData(vm, session, args[0].AsObject).ScrollX);
            });

        vm.RegisterNativeProperty(
            "MarkdownViewer",
            "ScrollY",
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Int(GetData(vm, session, args[0].AsObject).ScrollY);
            });

        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            "ScrollX",
            (_, args) =>
            {
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                // Each scroll setter changes one axis and passes the current value for the other.
                // A non-integer raises TypeMismatch, and the long value is narrowed to int.
                data.ScrollTo((int)RequireInt(args[1], "ScrollX"), data.ScrollY);
                return Value.NothingValue;
            });

        vm.RegisterNativePropertySetter(
            "MarkdownViewer",
            "ScrollY",
            (_, args) =>
            {
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                data.ScrollTo(data.ScrollX, (int)RequireInt(args[1], "ScrollY"));
                return Value.NothingValue;
            });
    }

    /// <summary>
    /// A null Sections means single-document mode, where the whole MarkdownText is converted.
    /// Otherwise each section's Markdown is passed in order and the service combines them.
    /// </summary>
    private static string CurrentPlainText(
        VM.VM vm,
        WebRuntimeSession session,
        TelsarenInstance instance)
    {
        WebMarkdownViewerData data = GetData(vm, session, instance);
        return data.Sections is null
            ? MarkdownDocumentService.ToPlainText(data.MarkdownText, data.AllowRawHtml)
            : MarkdownDocumentService.SectionsToPlainText(
                data.Sections.Select(section => section.Markdown), data.AllowRawHtml);
    }

    /// <summary>
    /// Uses the same choice between MarkdownText and Sections as CurrentPlainText, with the current
    /// AllowRawHtml flag in both paths.
    /// </summary>
    private static string CurrentHtml(
        VM.VM vm,
        WebRuntimeSession session,
        TelsarenInstance instance)
    {
        WebMarkdownViewerData data = GetData(vm, session, instance);
        return data.Sections is null
            ? MarkdownDocumentService.ToHtml(data.MarkdownText, data.AllowRawHtml)
            : MarkdownDocumentService.SectionsToHtml(
                data.Sections.Select(section => section.Markdown), data.AllowRawHtml);
    }

    /// <summary>
    /// In single-document mode the service renders and styles the text in one call. With sections,
    /// the combined section HTML from CurrentHtml is wrapped with the same style built by StyleOf.
    /// </summary>
    private static string CurrentHtmlDocument(
        VM.VM vm,
        WebRuntimeSession session,
        TelsarenInstance instance)
    {
        WebMarkdownViewerData data = GetData(vm, session, instance);
        WebControlState state = session.GetOrCreateState(instance);
        return data.Sections is null
            ? MarkdownDocumentService.ToHtmlDocument(
                data.MarkdownText, data.AllowRawHtml, StyleOf(state, data))
            : MarkdownDocumentService.WrapHtmlDocument(
                CurrentHtml(vm, session, instance), StyleOf(state, data));
    }

    /// <summary>
    /// Builds render options from the stored properties. ReportedDarkMode chooses the palette used
    /// for theme colours that were never set explicitly. BackgroundColour and SelectionColour are
    /// read straight from state, and stored flags such as WrapText or HasBorder are not part of
    /// these options.
    /// </summary>
    internal static MarkdownStyleOptions StyleOf(WebControlState state, WebMarkdownViewerData data)
    {
        MarkdownStyleOptions paletteDefaults = data.ReportedDarkMode
            ? MarkdownViewerDefaults.DarkDefaults
            : MarkdownViewerDefaults.LightDefaults;
        return new MarkdownStyleOptions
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
            TextColour = ExplicitOrPalette(state, "TextColour", paletteDefaults.TextColour),
            HeadingColour = ExplicitOrPalette(state, "HeadingColour", paletteDefaults.HeadingColour),
            LinkColour = ExplicitOrPalette(state, "LinkColour", paletteDefaults.LinkColour),
            VisitedLinkColour = ExplicitOrPalette(state, "VisitedLinkColour", paletteDefaults.VisitedLinkColour),
            StrongColour = ExplicitOrPalette(state, "StrongColour", paletteDefaults.StrongColour),
            EmphasisColour = ExplicitOrPalette(state, "EmphasisColour", paletteDefaults.EmphasisColour),
            InlineCodeTextColour = ExplicitOrPalette(state, "InlineCodeTextColour", paletteDefaults.InlineCodeTextColour),
            InlineCodeBackgroundColour = ExplicitOrPalette(state, "InlineCodeBackgroundColour", paletteDefaults.InlineCodeBackgroundColour),
            CodeBlockBackgroundColour = ExplicitOrPalette(state, "CodeBlockBackgroundColour", paletteDefaults.CodeBlockBackgroundColour),
            CodeBlockBorderColour = ExplicitOrPalette(state, "CodeBlockBorderColour", paletteDefaults.CodeBlockBorderColour),
            BlockquoteBorderColour = ExplicitOrPalette(state, "BlockquoteBorderColour", paletteDefaults.BlockquoteBorderColour),
            BlockquoteTextColour = ExplicitOrPalette(state, "BlockquoteTextColour", paletteDefaults.BlockquoteTextColour),
            RuleColour = ExplicitOrPalette(state, "RuleColour", paletteDefaults.RuleColour),
            BorderColour = ExplicitOrPalette(state, "BorderColour", paletteDefaults.BorderColour),
            SelectionColour = WebColourToArgb(state.GetProperty("SelectionColour").StringValue)
        };
    }

    /// <summary>
    /// An explicitly set colour wins, so a LinkColour set to "#FF0000" gives 0xFFFF0000. An unset
    /// one takes the palette value passed in, which lets a dark-mode change recolour it.
    /// </summary>
    private static uint ExplicitOrPalette(WebControlState state, string name, uint paletteValue)
    {
        return state.HasExplicitProperty(name)
            ? WebColourToArgb(state.GetProperty(name).StringValue)
            : paletteValue;
    }

    /// <summary>
    /// Script methods; every one resolves the data object through GetData, which creates it on
    /// first use.
    /// </summary>
    private static void RegisterMethods(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "SetSections",
            1,
            (_, args) =>
            {
                // Each section's Markdown and copy text are carried into the viewer's snapshot array.
                GetData(vm, session, args[0].AsObject).SetSections(MarkdownSectionMethods.Snapshot(args[1]));
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "Clear",
            0,
            (_, args) =>
            {
                // Clearing is done by setting the Markdown text to an empty string.
                GetData(vm, session, args[0].AsObject).SetMarkdown("");
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "RefreshMarkdown",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject).RefreshMarkdown();
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ToPlainText",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Str(CurrentPlainText(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ToHTML",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Str(CurrentHtml(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ToHTMLDocument",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject);
                return Value.Str(CurrentHtmlDocument(vm, session, args[0].AsObject));
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ScrollToTop",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject).ScrollToTop();
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "SelectAll",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject).SelectAll();
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ClearSelection",
            0,
            (_, args) =>
            {
                GetData(vm, session, args[0].AsObject).ClearSelection();
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "CopySelectedText",
            0,
            (_, args) =>
            {
                WebMarkdownViewerData data = GetData(vm, session, args[0].AsObject);
                // Copying is delegated entirely to the data object, and nothing is returned to the
                // script.
                data.CopySelectedText();
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "MarkdownViewer",
            "ResetColourOverrides",
            0,
            (_, args) =>
            {
                // After the reset, HasExplicitProperty no longer holds for these names, so
                // ExplicitOrPalette falls back to the palette.
                WebControlState state = session.GetOrCreateState(args[0].AsObject);
                // The palette colours return to the theme before the restyle, so the rebuilt style
                // falls back to the palette. BackgroundColour and SelectionColour keep their
                // values.
                foreach (string name in ThemeColourProperties)
                    state.ResetPropertyToDefault(name);
                GetData(vm, session, args[0].AsObject).StyleChanged();
                return Value.NothingValue;
            });
    }

    /// <summary>
    /// Returns the cached data object or creates it once per instance. If the constructor has not
    /// run yet, the state is initialised as MarkdownViewer here, so getters work on any instance.
    /// onModified queues the document for the active control, and onEvent queues control events on
    /// the session.
    /// </summary>
    internal static WebMarkdownViewerData GetData(
        VM.VM vm,
        WebRuntimeSession session,
        TelsarenInstance instance)
    {
        WebControlState state = session.GetOrCreateState(instance);
        if (state.MarkdownViewerData is not null)
            return state.MarkdownViewerData;
        if (!state.IsMarkdownViewer)
            state.Initialise("MarkdownViewer");

        // The variable is declared first so the buildDocument lambda can capture it. That lambda
        // dereferences data, so it must not run while the constructor is still executing.
        WebMarkdownViewerData? data = null;
        data = new WebMarkdownViewerData(
            onModified: () => session.EnqueueMarkdownDocumentForActiveControl(instance),
            onEvent: (name, args) =>
                session.EnqueueControlEvent(instance, "MarkdownViewer", name, args),
            parseMarkdown: MarkdownDocumentService.Parse,
            buildDocument: (revision, styleRevision, imageToken) =>
            {
                // Sections is read when the document is built, not when the builder is created, so
                // a later SetSections switches the builder to the sections path. The single-text
                // path reuses a cached parse of the current text and flag.
                IReadOnlyList<MarkdownSectionSnapshot>? sections = data.Sections;
                return sections is null
                    ? WebMarkdownDocumentBuilder.Build(
                        state.Id,
                        revision,
                        styleRevision,
                        imageToken,
                        data.ParseCached(data.MarkdownText, data.AllowRawHtml),
                        state)
                    : WebMarkdownDocumentBuilder.Build(
                        state.Id,
                        revision,
                        styleRevision,
                        imageToken,
                        null,
                        state,
                        sections,
                        data.ParseSections());
            });
        // Caching the object on the state is what makes later GetData calls return this same
        // instance.
        state.MarkdownViewerData = data;
        // Disposal is tied to finalisation of the script instance, not to any explicit close call.
        vm.RegisterNativeFinalizer(instance, (_, _) => data.Dispose());
        return data;
    }

    /// <summary>
    /// Accepts only VM integers and does not convert doubles; any other value raises TypeMismatch
    /// naming the property.
    /// </summary>
    private static long RequireInt(Value value, string name)
    {
        if (!value.IsInt)
            throw TypeMismatch(name);

        return value.AsInt;
    }

    private static RuntimeError TypeMismatch(string name)
    {
        return new RuntimeError(
            $"MarkdownViewer.{name} received a value of the wrong type.",
            SourceLocation.None,
            ErrorCategory.TypeMismatch);
    }

    /// <summary>
    /// The VM value type must match the descriptor kind exactly, so an integer 3 sent to a Double
    /// property throws TypeMismatch. NaN and infinities are also rejected. A value of the right
    /// type then has to pass the descriptor's IsValid range check, or an InvalidArgument error is
    /// raised.
    /// </summary>
    private static WebPropertyValue FromVm(Value value, WebControlState state, string name)
    {
        WebControlPropertyDescriptor descriptor =
            WebControlDescriptors.Property("MarkdownViewer", name);
        WebPropertyValue propertyValue = (descriptor.ValueKind, value) switch
        {
            (WebControlValueKind.String, { IsString: true }) =>
                WebPropertyValue.String(value.AsString, descriptor.MaximumStringLength),
            (WebControlValueKind.Boolean, { IsBool: true }) =>
                WebPropertyValue.Boolean(value.AsBool),
            (WebControlValueKind.Integer, { IsInt: true }) =>
                WebPropertyValue.Integer(value.AsInt),
            (WebControlValueKind.Double, { IsDouble: true } dbl) when double.IsFinite(dbl.AsDouble) =>
                WebPropertyValue.Double(dbl.AsDouble),
            _ => throw TypeMismatch(name)
        };

        if (!descriptor.IsValid(propertyValue))
        {
            throw new RuntimeError(
                $"MarkdownViewer.{name} is outside its permitted Web value range.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }

        return propertyValue;
    }

    /// <summary>
    /// Parses exactly the given hex digits using the invariant culture; a non-hex character makes
    /// byte.Parse throw.
    /// </summary>
    private static byte ParseHexByte(ReadOnlySpan<char> digits)
    {
        return byte.Parse(
            digits,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses only the low 32 bits and moves alpha to the end, as in web notation. Fully opaque
    /// colours drop the alpha, so 0xFF336699 gives "#336699", while 0x80336699 gives "#33669980".
    /// </summary>
    private static string ArgbToWebColour(long value)
    {
        uint unsigned = unchecked((uint)value);
        byte alpha = (byte)(unsigned >> 24);
        byte red = (byte)(unsigned >> 16);
        byte green = (byte)(unsigned >> 8);
        byte blue = (byte)unsigned;
        return alpha == 0xFF
            ? $"#{red:X2}{green:X2}{blue:X2}"
            : $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";
    }

    /// <summary>
    /// Skips the first character, which is assumed to be '#', and reads red, green and blue from
    /// the next six digits. Alpha is read only when exactly eight digits follow and defaults to 255
    /// otherwise. For example, "#33669980" gives 0x80336699, and a string with fewer than six
    /// digits throws when sliced.
    /// </summary>
    private static uint WebColourToArgb(string webColour)
    {
        ReadOnlySpan<char> digits = webColour.AsSpan()[1..];
        byte red = ParseHexByte(digits[..2]);
        byte green = ParseHexByte(digits[2..4]);
        byte blue = ParseHexByte(digits[4..6]);
        byte alpha = digits.Length == 8 ? ParseHexByte(digits[6..8]) : (byte)255;
        return ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }
}
