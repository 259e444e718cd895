using System.Linq;

namespace Telsaren.StdLib
{
    /// <summary>
    /// Shared source for the TelsarenScript language metadata used by the runtime profiles.
    /// </summary>
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Volatile so the unlocked check in Register sees the write made inside the lock without
        /// taking the lock itself.
        /// </summary>
        static volatile bool _registered;
        public static Telsaren.Compiler.BuiltInApiCatalog MobileCatalog => MobileCatalogValue.Value;
        /// <summary>
        /// Built on first access through a default Lazy, which runs the factory once even under
        /// concurrent first reads. The Mobile profile gets the browser-side Canvas client catalog
        /// with no host APIs added.
        /// </summary>
        static readonly System.Lazy<Telsaren.Compiler.BuiltInApiCatalog> MobileCatalogValue = new(() => CreateWebCanvasClientCatalog());
        public static Telsaren.Compiler.BuiltInApiCatalog ApplicationCatalog => ApplicationCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog AutomationCatalog => AutomationCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog WorkerCatalog => WorkerCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog WebCatalog => WebCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog LegacyWebDrawingCatalog => LegacyWebDrawingCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog WebCanvasClientCatalog => WebCanvasClientCatalogValue.Value;
        public static Telsaren.Compiler.BuiltInApiCatalog StudioScriptStdLibCatalog => StudioScriptStdLibCatalogValue.Value;

        public static Telsaren.Compiler.BuiltInApiCatalog GetCatalog(StdLibProfile profile)
        {
            // Every profile maps to a cached catalog. Any value outside the listed cases throws
            // rather than falling back to a default. LegacyWebDrawingCatalog and WebCatalog's
            // legacy drawing variant have no profile here, so they are reachable only through
            // their properties.
            return profile switch
            {
                StdLibProfile.Mobile => MobileCatalog,
                StdLibProfile.Application => ApplicationCatalog,
                StdLibProfile.Worker => WorkerCatalog,
                StdLibProfile.Web => WebCatalog,
                StdLibProfile.WebCanvasClient => WebCanvasClientCatalog,
                StdLibProfile.Automation => AutomationCatalog,
                StdLibProfile.StudioScript => StudioScriptStdLibCatalog,
                _ => throw new System.ArgumentOutOfRangeException(nameof(profile), profile, null),
            };
        }

        public static void Register()
        {
            // Fast path: once registration has finished, later calls return without taking the
            // lock.
            if (_registered)
            {
                return;
            }

            lock (_lock)
            {
                // Checked again under the lock because another thread may have finished
                // registering while this one waited.
                if (_registered)
                {
                    return;
                }

                // Fills the process-wide singleton with the full application profile
                // (workerProfile false), including the desktop, shell, user-interface and dialog
                // APIs.
                RegisterApplicationMetadata(Telsaren.Compiler.BuiltInTypeRegistry.Instance);
                // Set only after registration returns. If registration throws, the flag stays
                // false and the next call runs registration again against the same singleton.
                _registered = true;
            }
        }

        /// <summary>
        /// Language intrinsic types are registered first so the member registrations that follow
        /// can refer to them. MarkWritableProperties stays last so it runs over every property
        /// registered above. workerProfile false gives the desktop application profile; true gives
        /// the background worker profile.
        /// </summary>
        private static void RegisterApplicationMetadata(Telsaren.Compiler.BuiltInTypeRegistry r, bool workerProfile = false)
        {
            RegisterLanguageIntrinsicTypes(r);
            // Global functions and System members take desktopProfile as the inverse of
            // workerProfile, so the worker variants of these APIs are chosen here.
            RegisterGlobalFunctions(r, desktopProfile: !workerProfile);
            RegisterObjectMembers(r);
            RegisterURLMembers(r);
            RegisterBooleanMembers(r);
            RegisterStringMembers(r);
            RegisterIntegerMembers(r);
            RegisterDoubleMembers(r);
            RegisterDecimalMembers(r);
            RegisterCurrencyMembers(r);
            // Duration is always registered with the desktop variant in both application and
            // worker profiles. Only the Canvas client profile passes false.
            RegisterDurationMembers(r, desktopProfile: true);
            RegisterVector2Members(r);
            RegisterMatrixMembers(r);
            RegisterPathGridMembers(r);
            RegisterMemoryBlockMembers(r);
            RegisterCompressionMembers(r);
            RegisterLocaleMembers(r);
            RegisterTimeZoneMembers(r);
            RegisterDateTimeMembers(r);
            RegisterArrayMembers(r);
            RegisterDictionaryMembers(r);
            RegisterHashSetMembers(r);
            RegisterIteratorMembers(r);
            // The trailing positional true is passed in both application and worker profiles.
            RegisterSystemMembers(r, desktopProfile: !workerProfile, true);
            RegisterApplicationMembers(r);
            // These web and notification types get their names registered in every application
            // profile even though their members are not registered here.
            r.EnsureType(Telsaren.Compiler.TypeSymbol.WorkerApplication.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.WebApplication.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.WebSession.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.WebPage.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.BrowserNotificationService.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.BrowserNotification.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.BrowserNotificationPermission.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.BrowserNotificationResult.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.InAppNotificationService.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.InAppNotification.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.InAppNotificationKind.Name);
            r.EnsureType(Telsaren.Compiler.TypeSymbol.InAppNotificationPosition.Name);
            // A worker gets WorkerApplication members in place of the command-line and desktop
            // APIs. The two branches never both run.
            if (workerProfile)
            {
                RegisterWorkerApplicationMembers(r);
            }
            else
            {
                RegisterCommandLineMembers(r);
                RegisterDesktopMembers(r);
            }
            RegisterBuiltInInterfaces(r);
            RegisterFileSystemItemMembers(r);
            RegisterSpecialFolderMembers(r);
            RegisterVolumeMembers(r);
            RegisterMathsMembers(r);
            RegisterZipMembers(r);
            RegisterZipCreateOptionsMembers(r);
            RegisterZipWriterMembers(r);
            RegisterZipWriterOptionsMembers(r);
            RegisterZipEntryOptionsMembers(r);
            RegisterZipFolderOptionsMembers(r);
            RegisterZipExtractOptionsMembers(r);
            RegisterZipEntryMembers(r);
            RegisterZipCompressionMembers(r);
            RegisterSevenZipMembers(r);
            RegisterSevenZipCreateOptionsMembers(r);
            RegisterSevenZipWriterMembers(r);
            RegisterSevenZipWriterOptionsMembers(r);
            RegisterSevenZipFolderOptionsMembers(r);
            RegisterSevenZipExtractOptionsMembers(r);
            RegisterSevenZipReadOptionsMembers(r);
            RegisterSevenZipEntryMembers(r);
            RegisterSevenZipCompressionMethodMembers(r);
            RegisterEndOfLineMembers(r);
            RegisterEncodingMembers(r);
            RegisterTextEncodingMembers(r);
            RegisterURLConnectionMembers(r, true);
            RegisterHTTPResponseMembers(r);
            RegisterMultipartFormDataMembers(r);
            RegisterNetworkExceptionMembers(r);
            RegisterNetworkErrorMembers(r);
            RegisterJSONItemMembers(r);
            RegisterLLMMembers(r);
            RegisterQRCodeMembers(r);
            RegisterBarcodeMembers(r);
            RegisterBarcodeFormatMembers(r);
            RegisterXMLNodeMembers(r);
            RegisterHTMLDocumentMembers(r);
            RegisterHTMLElementMembers(r);
            RegisterRandomMembers(r);
            RegisterTimerMembers(r);
            RegisterCommandLineParserMembers(r);
            RegisterRegExMembers(r);
            RegisterRegExMatchMembers(r);
            RegisterRegExGroupMembers(r);
            RegisterRegExOptionsMembers(r);
            RegisterRegExExceptionMembers(r);
            // Shell access is left out of the worker profile.
            if (!workerProfile)
            {
                RegisterShellMembers(r);
                RegisterShellExceptionMembers(r);
            }
            RegisterBinaryStreamMembers(r);
            RegisterBZip2ReaderMembers(r);
            RegisterTextStreamMembers(r);
            RegisterCryptoMembers(r);
            RegisterHashAlgorithmMembers(r);
            RegisterColourMembers(r);
            // Keyboard, mouse, menu, toolbar, chart and other user-interface types are registered
            // only outside the worker profile.
            if (!workerProfile)
            {
                RegisterKeyMembers(r);
                RegisterKeyboardMembers(r);
                RegisterMouseCursorMembers(r);
                RegisterMouseButtonMembers(r);
                RegisterTileProjectionMembers(r);
                RegisterCharacterCaseMembers(r);
                RegisterLineDashMembers(r);
                RegisterTextAlignmentMembers(r);
                RegisterOrientationMembers(r);
                RegisterTickPlacementMembers(r);
                RegisterCalendarViewModeMembers(r);
                RegisterColourPickerViewMembers(r);
                RegisterColourPickerPaletteMembers(r);
                RegisterListBoxCellTypeMembers(r);
                RegisterListBoxSortDirectionMembers(r);
                RegisterChartMembers(r);
                RegisterChartTypeMembers(r);
                RegisterShapeControlMembers(r);
                RegisterShapeTypeMembers(r);
                RegisterDragDataMembers(r);
                RegisterDesktopDragDataMembers(r);
                RegisterDragItemMembers(r);
                RegisterContextMenuMembers(r);
                RegisterMenuItemRoleMembers(r);
                RegisterMenuItemActionMembers(r);
                RegisterMenuItemMembers(r);
                RegisterMenuMembers(r);
                RegisterMenuBarMembers(r);
                RegisterMenuSeparatorMembers(r);
                RegisterTrayIconMembers(r);
                RegisterToolbarDensityMembers(r);
                RegisterToolbarLabelPositionMembers(r);
                RegisterToolbarOverflowButtonVisibilityMembers(r);
                RegisterToolbarItemOverflowMembers(r);
                RegisterSystemSymbolMembers(r);
                RegisterSymbolPositionMembers(r);
                RegisterToolbarItemMembers(r);
                RegisterToolbarActionItemMembers(r);
                RegisterToolbarButtonMembers(r);
                RegisterToolbarToggleButtonMembers(r);
                RegisterToolbarMenuButtonMembers(r);
                RegisterToolbarSplitButtonMembers(r);
                RegisterToolbarSeparatorMembers(r);
                RegisterToolbarFixedSpaceMembers(r);
                RegisterToolbarFlexibleSpaceMembers(r);
                RegisterToolbarContentMembers(r);
                RegisterToolbarMembers(r);
            }
            RegisterSQLiteDatabaseMembers(r);
            RegisterMySQLDatabaseMembers(r);
            RegisterPostgreSQLDatabaseMembers(r);
            RegisterPostgreSQLNotificationListenerMembers(r);
            RegisterSQLServerDatabaseMembers(r);
            RegisterODBCDatabaseMembers(r);
            RegisterDatabaseMembers(r);
            RegisterDatabaseColumnTypeMembers(r);
            RegisterRecordSetMembers(r);
            RegisterDatabaseRowMembers(r);
            RegisterDatabaseColumnMembers(r);
            RegisterPreparedStatementMembers(r);
            RegisterDatabaseExceptionMembers(r);
            RegisterExceptionMembers(r);
            RegisterRuntimeExceptionMembers(r);
            RegisterStackFrameMembers(r);
            RegisterTaskMembers(r);
            RegisterCancellationTokenSourceMembers(r);
            RegisterCancellationTokenMembers(r);
            RegisterCriticalSectionMembers(r);
            RegisterSemaphoreMembers(r);
            RegisterTaskStatusMembers(r);
            RegisterTaskCancelledExceptionMembers(r);
            RegisterAggregateExceptionMembers(r);
            // The receive side of Worker is exposed only outside the worker profile.
            RegisterWorkerMembers(r, includeReceive: !workerProfile);
            RegisterSocketErrorMembers(r);
            RegisterSocketExceptionMembers(r);
            RegisterTCPClientMembers(r);
            RegisterTCPServerMembers(r);
            RegisterUDPSocketMembers(r);
            RegisterWebSocketMembers(r);
            RegisterDatagramMembers(r);
            RegisterSerialErrorMembers(r);
            RegisterSerialParityMembers(r);
            RegisterSerialStopBitsMembers(r);
            RegisterSerialFlowControlMembers(r);
            RegisterSerialLineStateMembers(r);
            RegisterSerialTransportMembers(r);
            RegisterSerialExceptionMembers(r);
            RegisterSerialDeviceMembers(r);
            RegisterSerialConnectionMembers(r);
            // Picture, printing and dialog APIs are registered only outside the worker profile.
            if (!workerProfile)
            {
                RegisterPictureMembers(r);
                RegisterQRCodePictureMembers(r);
                RegisterPrintingMembers(r);
                RegisterMessageDialogMembers(r);
                RegisterMessageDialogIconMembers(r);
                RegisterMessageDialogButtonMembers(r);
                RegisterOpenFileDialogMembers(r);
                RegisterSaveFileDialogMembers(r);
                RegisterSelectFolderDialogMembers(r);
            }

            RegisterIntrospectionMembers(r);
            MarkWritableProperties(r);
        }

        /// <summary>
        /// Creates an isolated application/scripting catalog for embedders that must not install
        /// host application metadata into the shared process-wide singleton.
        /// </summary>
        /// <param name="registerHostApis">
        /// Optional caller registration executed after the built-in metadata has been populated.
        /// </param>
        public static Telsaren.Compiler.BuiltInApiCatalog CreateApplicationCatalog(System.Action<Telsaren.Compiler.BuiltInTypeRegistry> registerHostApis = null)
        {
            // A fresh registry on each call, so neither the shared singleton nor the Register flag
            // is touched.
            var registry = new Telsaren.Compiler.BuiltInTypeRegistry();
            RegisterApplicationMetadata(registry);
            // Runs after the built-in metadata so host registrations can extend or build on it. A
            // null callback leaves just the built-ins.
            registerHostApis?.Invoke(registry);
            // The catalog is produced from the registry as it stands after both built-in and host
            // registration.
            return registry.ToImmutableCatalog();
        }

        /// <summary>
        /// Creates an isolated catalog for user-defined WorkerApplication mode. The worker profile
        /// leaves out the command-line, desktop, shell, user-interface, picture and dialog APIs.
        /// </summary>
        public static Telsaren.Compiler.BuiltInApiCatalog CreateWorkerCatalog(System.Action<Telsaren.Compiler.BuiltInTypeRegistry> registerHostApis = null)
        {
            // Same isolation as CreateApplicationCatalog, but built with the worker profile.
            var registry = new Telsaren.Compiler.BuiltInTypeRegistry();
            RegisterApplicationMetadata(registry, workerProfile: true);
            registerHostApis?.Invoke(registry);
            return registry.ToImmutableCatalog();
        }

        /// <summary>
        /// Creates a catalog for TelsarenScript that executes inside a hosted <c>WebApplication</c>
        /// instance, optionally including the legacy drawing surface.
        /// </summary>
        public static Telsaren.Compiler.BuiltInApiCatalog CreateWebCatalog(
            System.Action<Telsaren.Compiler.BuiltInTypeRegistry> registerHostApis = null,
            bool legacyDrawing = false)
        {
            var registry = new Telsaren.Compiler.BuiltInTypeRegistry();
            // legacyDrawing is passed through so the caller chooses whether the legacy drawing
            // surface is included.
            RegisterWebMetadata(registry, legacyDrawing);
            registerHostApis?.Invoke(registry);
            return registry.ToImmutableCatalog();
        }

        /// <summary>
        /// Creates the compact client-local catalog used by browser-side Canvas scopes.
        /// </summary>
        public static Telsaren.Compiler.BuiltInApiCatalog CreateWebCanvasClientCatalog(System.Action<Telsaren.Compiler.BuiltInTypeRegistry> registerHostApis = null)
        {
            // Each call builds a new registry holding only the compact client subset plus any host
            // additions.
            var registry = new Telsaren.Compiler.BuiltInTypeRegistry();
            RegisterWebCanvasClientMetadata(registry);
            registerHostApis?.Invoke(registry);
            return registry.ToImmutableCatalog();
        }

        /// <summary>
        /// A deliberately small subset for browser-side Canvas scopes: no file system, database,
        /// networking, threading or dialog APIs. Duration uses its non-desktop variant.
        /// </summary>
        private static void RegisterWebCanvasClientMetadata(Telsaren.Compiler.BuiltInTypeRegistry r)
        {
            RegisterLanguageIntrinsicTypes(r);
            RegisterWebCanvasClientGlobalFunctions(r);
            RegisterObjectMembers(r);
            RegisterURLMembers(r);
            RegisterBooleanMembers(r);
            RegisterStringMembers(r);
            RegisterIntegerMembers(r);
            RegisterDoubleMembers(r);
            RegisterDurationMembers(r, desktopProfile: false);
            RegisterVector2Members(r);
            RegisterMatrixMembers(r);
            RegisterArrayMembers(r);
            RegisterDictionaryMembers(r);
            RegisterHashSetMembers(r);
            RegisterIteratorMembers(r);
            RegisterMathsMembers(r);
            RegisterRandomMembers(r);
            RegisterColourMembers(r);
            RegisterMouseCursorMembers(r);
            RegisterMouseButtonMembers(r);
            RegisterTextAlignmentMembers(r);
            RegisterEndOfLineMembers(r);
            RegisterEncodingMembers(r);
            RegisterSystemOutputMembers(r);
            RegisterExceptionMembers(r);
            RegisterAutomationRuntimeExceptionMembers(r);
            RegisterWebCanvasPageMembers(r);
            RegisterLegacyWebCanvasGraphicsMembers(r);
            WebListBoxClientApi.Register(r);
            // RegisterBuiltInInterfaces is not called in this profile, so Iterable and its
            // GetIterator method are declared here. The four collection-like types are then marked
            // as implementing it.
            r.RegisterMethod("Iterable", "GetIterator", new System.Collections.Generic.List<Telsaren.Compiler.ParameterDescriptor>(), Telsaren.Compiler.TypeSymbol.Iterator, description: "Returns an iterator for this collection.");
            r.RegisterInterface("Array", "Iterable");
            r.RegisterInterface("Dictionary", "Iterable");
            r.RegisterInterface("HashSet", "Iterable");
            r.RegisterInterface("String", "Iterable");
        }

        private static void RegisterWebCanvasPageMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
        {
            // Both WebPage and Control are rooted directly at Object, giving the chain Canvas ->
            // Control -> Object.
            r.SetTypeBaseName("WebPage", Telsaren.Compiler.TypeSymbol.Object.Name);
            r.SetTypeBaseName("Control", Telsaren.Compiler.TypeSymbol.Object.Name);
            // Name is registered read-only, while FocusVisible is writable.
            r.RegisterProperty("Control", "Name", Telsaren.Compiler.TypeSymbol.String, false, description: "The control name assigned by the WebPage designer.");
            r.RegisterProperty("Control", "FocusVisible", Telsaren.Compiler.TypeSymbol.Boolean, true, description: "Whether browser keyboard navigation focus is visibly indicated.");
            r.SetTypeBaseName("Canvas", "Control");
            // The constructor is registered as a method named "Constructor" with no parameters.
            r.RegisterMethod("Canvas", "Constructor", new(), Telsaren.Compiler.TypeSymbol.Void, description: "Creates a browser-local Canvas proxy.");
            r.RegisterProperty("Canvas", "Width", Telsaren.Compiler.TypeSymbol.Double, true, description: "The logical Canvas width.");
            r.RegisterProperty("Canvas", "Height", Telsaren.Compiler.TypeSymbol.Double, true, description: "The logical Canvas height.");
            r.RegisterProperty("Canvas", "ScaleFactor", Telsaren.Compiler.TypeSymbol.Double, true, description: "The current browser backing-store scale factor.");
            // Two Refresh overloads: no arguments repaints everything, and four doubles bound a
            // logical region.
            r.RegisterMethod("Canvas", "Refresh", new(), Telsaren.Compiler.TypeSymbol.Void, description: "Coalesces a Paint request onto the next browser animation opportunity.");
            r.RegisterMethod("Canvas", "Refresh", new()
            {
                Param("x", Telsaren.Compiler.TypeSymbol.Double), Param("y", Telsaren.Compiler.TypeSymbol.Double),
                Param("width", Telsaren.Compiler.TypeSymbol.Double), Param("height", Telsaren.Compiler.TypeSymbol.Double),
            }, Telsaren.Compiler.TypeSymbol.Void, description: "Coalesces a Paint request for a bounded logical region.");
            // Canvas events are copied from the shared web control descriptors so the client
            // catalog lists the same events. The null-forgiving operator assumes a Canvas
            // descriptor exists; if Find returns null, this throws while the catalog is being
            // built.
            foreach (var member in WebControlApiDescriptors.Find("Canvas")!.Members.Where(member => member.Kind == WebApiMemberKind.Event))
            {
                // A Void descriptor type is registered as a null return type.
                r.RegisterEvent("Canvas", member.Name, member.Parameters.ToList(), member.Type == Telsaren.Compiler.TypeSymbol.Void ? null : member.Type, member.Description);
            }
        }

        private static void RegisterLegacyWebCanvasGraphicsMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
        {
            // Registers a Void Graphics method whose description is generated from its name.
            // Parameter types and names are paired by index, so names must be at least as long as
            // parameters, or the lookup throws IndexOutOfRangeException.
            void Method(string name, Telsaren.Compiler.TypeSymbol[] parameters, string[] names)
            {
                r.RegisterMethod("Graphics", name, parameters.Select((type, index) => Param(names[index], type)).ToList(), Telsaren.Compiler.TypeSymbol.Void, description: $"Appends the bounded Canvas {name} command.");
            }

            // Graphics is rooted at Object here rather than taking any base set elsewhere in the
            // desktop profiles.
            r.SetTypeBaseName(Telsaren.Compiler.TypeSymbol.Graphics.Name, Telsaren.Compiler.TypeSymbol.Object.Name);
            // Only Width and Height are read-only, because the Canvas owns the size. Every other
            // drawing state property is writable.
            foreach (var property in new[]
            {
                (Name: "Width", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: true),
                (Name: "Height", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: true),
                (Name: "DrawingColour", Type: Telsaren.Compiler.TypeSymbol.Colour, ReadOnly: false),
                (Name: "PenSize", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "Opacity", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "AntiAlias", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "LineCap", Type: Telsaren.Compiler.TypeSymbol.Integer, ReadOnly: false),
                (Name: "LineJoin", Type: Telsaren.Compiler.TypeSymbol.Integer, ReadOnly: false),
                (Name: "FontName", Type: Telsaren.Compiler.TypeSymbol.String, ReadOnly: false),
                (Name: "FontSize", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "Bold", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "Italic", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "TextAlignment", Type: Telsaren.Compiler.TypeSymbol.TextAlignment, ReadOnly: false),
                (Name: "VerticalTextAlignment", Type: Telsaren.Compiler.TypeSymbol.TextAlignment, ReadOnly: false),
                (Name: "ShadowColour", Type: Telsaren.Compiler.TypeSymbol.Colour, ReadOnly: false),
                (Name: "ShadowOffsetX", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "ShadowOffsetY", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "ShadowBlur", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "LineDashOffset", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
            })
            {
                r.RegisterProperty("Graphics", property.Name, property.Type, property.ReadOnly, description: $"Canvas Graphics {property.Name} state.");
            }
            // Registered separately because its type is an array of doubles. For example, [4, 2]
            // draws 4 units of dash followed by a 2-unit gap.
            r.RegisterProperty("Graphics", "LineDash", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.Double), false, description: "A bounded even-length array of dash and gap lengths.");

            Method("Clear", new[] { Telsaren.Compiler.TypeSymbol.Colour }, new[] { "colour" });
            Method("DrawLine", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x1", "y1", "x2", "y2" });
            // All six share the same x, y, width, height signature of four doubles, so one loop
            // registers them.
            foreach (var rectangleMethod in new[] { "DrawRectangle", "FillRectangle", "DrawOval", "FillOval", "Clip", "ClearRectangle" })
            {
                Method(rectangleMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height" });
            }
            // The rounded rectangle variants add a fifth double, cornerRadius.
            foreach (var roundMethod in new[] { "DrawRoundRectangle", "FillRoundRectangle" })
            {
                Method(roundMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height", "cornerRadius" });
            }
            foreach (var circleMethod in new[] { "DrawCircle", "FillCircle" })
            {
                Method(circleMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "radius" });
            }
            foreach (var arcMethod in new[] { "DrawArc", "FillArc" })
            {
                // Angles are in radians, so a full circle runs from 0 to about 6.283.
                Method(arcMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "radius", "startRadians", "endRadians" });
            }
            foreach (var polygonMethod in new[] { "DrawPolygon", "FillPolygon" })
            {
                // Points are a flat array of doubles rather than a list of point objects.
                Method(polygonMethod, new[] { Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.Double) }, new[] { "points" });
            }
            Method("DrawText", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "text", "x", "y" });
            // The five-argument DrawText overload adds a width and height after the position.
            Method("DrawText", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "text", "x", "y", "width", "height" });
            Method("DrawAsset", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "assetName", "x", "y" });
            // The five-argument DrawAsset overload adds a target width and height to the
            // three-argument position form.
            Method("DrawAsset", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "assetName", "x", "y", "width", "height" });
            Method("Translate", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "dx", "dy" });
            Method("Rotate", new[] { Telsaren.Compiler.TypeSymbol.Double }, new[] { "radians" });
            Method("Rotate", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "radians", "originX", "originY" });
            Method("Scale", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "scaleX", "scaleY" });
            // Empty arrays register a method with no parameters, and the index pairing in Method
            // never runs.
            Method("SaveState", System.Array.Empty<Telsaren.Compiler.TypeSymbol>(), System.Array.Empty<string>());
            Method("RestoreState", System.Array.Empty<Telsaren.Compiler.TypeSymbol>(), System.Array.Empty<string>());
            // The gradient fills a rectangle from startColour to endColour along angleRadians.
            Method("FillLinearGradient", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height", "startColour", "endColour", "angleRadians" });
            Method("FillRadialGradient", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Colour }, new[] { "x", "y", "radius", "innerColour", "outerColour" });
        }
    }
}
