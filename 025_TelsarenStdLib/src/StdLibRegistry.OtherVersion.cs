using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Registers all STDLIB native method implementations with a VM.
/// </summary>
public static class StdLibRegistry
{
    /// <summary>Compiles and registers every modeled portable core API for mobile execution.</summary>
    public static void RegisterMobileExecutionCore(VM.VM vm)
    {
        // Mobile sets its catalog directly and clears the setup delegate, so a deferred
        // Application catalog swap left from earlier registration cannot replace it.
        vm.SourceCompilationCatalog = StdLibMetadata.MobileCatalog;
        vm.SourceCompilationSetup = null;

        // Portable base and values
        ObjectMethods.Register(vm);
        ExceptionMethods.Register(vm);
        BooleanMethods.Register(vm);
        StringMethods.Register(vm);
        IntegerMethods.Register(vm);
        Integer32Methods.Register(vm);
        DoubleMethods.Register(vm);
        DecimalMethods.Register(vm);
        CurrencyMethods.Register(vm);
        DurationMethods.Register(vm);
        Vector2Methods.Register(vm);
        MatrixMethods.Register(vm);
        PathGridMethods.Register(vm);
        MemoryBlockMethods.Register(vm);
        LocaleMethods.Register(vm);
        TimeZoneMethods.Register(vm);
        DateTimeMethods.Register(vm);

        // Collections
        ArrayMethods.Register(vm);
        DictionaryMethods.Register(vm);
        HashSetMethods.Register(vm);
        IteratorMethods.Register(vm);

        // Portable utilities
        MathsMethods.Register(vm);
        RandomMethods.Register(vm);
        EndOfLineMethods.Register(vm);
        EncodingMethods.Register(vm);
        ColourMethods.Register(vm);
        ApplicationMethods.Register(vm);

        // System output, event loop, and diagnostics (excludes host process/sleep commands)
        SystemMethods.RegisterOutput(vm);
        // Uses the mobile clock variant instead of SystemMethods.Register, so host process and
        // sleep commands are not exposed.
        SystemMethods.RegisterMobileClock(vm);

        // Portable concurrency primitives.
        TaskMethods.Register(vm);
        CancellationTokenMethods.Register(vm);
        CriticalSectionMethods.Register(vm);
        SemaphoreMethods.Register(vm);
        JSONItemMethods.Register(vm);
        CryptoMethods.Register(vm);
        URLConnectionMethods.Register(vm);
        HTTPResponseMethods.Register(vm);
        MultipartFormDataMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        TimerMethods.Register(vm);

        // Files, streams, and local SQLite data
        FileSystemItemMethods.Register(vm);
        SpecialFolderMethods.Register(vm);
        BinaryStreamMethods.Register(vm);
        TextStreamMethods.Register(vm);
        // The mobile SQLite registration variant is used here, unlike the Register call used by
        // the desktop, worker and web profiles.
        SQLiteDatabaseMethods.RegisterMobile(vm);
        RecordSetMethods.Register(vm);
        DatabaseColumnMethods.Register(vm);
        DatabaseRowMethods.Register(vm);
        PreparedStatementMethods.Register(vm);

        // Intentionally omitted: Zip*, SevenZip*, HostName/IP*, TCP*, UDP*,
        // WebSocket, Serial*, QR/Barcode, LLM, XML*, HTML*, RegExp, Volume, server database clients,
        // and SetTimeout.
    }

    /// <summary>
    /// Registers native methods for the Application profile.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        Register(vm, StdLibProfile.Application);
    }

    /// <summary>
    /// Registers native methods for the selected metadata profile.
    /// <see cref="StdLibProfile.Mobile"/> is currently compiler/type metadata only; explicitly
    /// route native execution through <see cref="RegisterMobileExecutionCore"/> until the full
    /// mobile execution registration surface is ready.
    /// </summary>
    public static void Register(VM.VM vm, StdLibProfile profile)
    {
        // Mobile is rejected before the switch so callers must use RegisterMobileExecutionCore
        // instead; without this check it would fall to the default branch and throw
        // ArgumentOutOfRangeException rather than the clearer NotSupportedException.
        if (profile == StdLibProfile.Mobile)
            throw new NotSupportedException("Mobile runtime registration is not available yet; M1.D supplies compiler metadata only.");

        switch (profile)
        {
            case StdLibProfile.Application:
                // Application starts with the shared registry instance and swaps to
                // ApplicationCatalog only when SourceCompilationSetup runs; every other profile
                // sets its catalog at once and clears the setup delegate so a previous Application
                // setup cannot overwrite it.
                vm.SourceCompilationCatalog = BuiltInTypeRegistry.Instance;
                vm.SourceCompilationSetup = () => vm.SourceCompilationCatalog = StdLibMetadata.ApplicationCatalog;
                break;
            case StdLibProfile.Worker:
                vm.SourceCompilationCatalog = StdLibMetadata.WorkerCatalog;
                vm.SourceCompilationSetup = null;
                break;
            case StdLibProfile.Web:
                vm.SourceCompilationCatalog = StdLibMetadata.WebCatalog;
                vm.SourceCompilationSetup = null;
                break;
            case StdLibProfile.WebCanvasClient:
                vm.SourceCompilationCatalog = StdLibMetadata.WebCanvasClientCatalog;
                vm.SourceCompilationSetup = null;
                break;
            case StdLibProfile.Automation:
                vm.SourceCompilationCatalog = StdLibMetadata.AutomationCatalog;
                vm.SourceCompilationSetup = null;
                break;
            case StdLibProfile.StudioScript:
                vm.SourceCompilationCatalog = StdLibMetadata.StudioScriptStdLibCatalog;
                vm.SourceCompilationSetup = null;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), profile, null);
        }

        // Runs for every accepted profile before the profile-specific set, so Application, Worker,
        // Web, WebCanvasClient and StudioScript all share this base; Automation gets only this
        // base, which is why it has no case in the next switch.
        RegisterAutomationRuntime(vm);

        switch (profile)
        {
            case StdLibProfile.StudioScript:
                RegisterStudioScriptRuntime(vm);
                break;
            case StdLibProfile.Application:
                RegisterApplicationRuntime(vm);
                break;
            case StdLibProfile.Worker:
                RegisterWorkerRuntime(vm);
                break;
            case StdLibProfile.Web:
                RegisterWebRuntime(vm);
                break;
            case StdLibProfile.WebCanvasClient:
                RegisterWebCanvasClientRuntime(vm);
                break;
        }
    }

    /// <summary>
    /// Shared base set: value types, collections, text, JSON/XML/HTML parsing and regex, with no
    /// filesystem, network, process or database access.
    /// </summary>
    private static void RegisterAutomationRuntime(VM.VM vm)
    {
        // Safe portable stdlib that does not require filesystem, network, process, database,
        // UI, crypto-cost, or backend bridge concepts.
        ObjectMethods.Register(vm);
        URLMethods.Register(vm);
        ExceptionMethods.Register(vm);
        BooleanMethods.Register(vm);
        StringMethods.Register(vm);
        IntegerMethods.Register(vm);
        Integer32Methods.Register(vm);
        DoubleMethods.Register(vm);
        DecimalMethods.Register(vm);
        CurrencyMethods.Register(vm);
        DurationMethods.Register(vm);
        Vector2Methods.Register(vm);
        MatrixMethods.Register(vm);
        PathGridMethods.Register(vm);
        MemoryBlockMethods.Register(vm);
        CompressionMethods.Register(vm);
        LocaleMethods.Register(vm);
        TimeZoneMethods.Register(vm);
        DateTimeMethods.Register(vm);

        ArrayMethods.Register(vm);
        DictionaryMethods.Register(vm);
        HashSetMethods.Register(vm);
        IteratorMethods.Register(vm);

        MathsMethods.Register(vm);
        EndOfLineMethods.Register(vm);
        EncodingMethods.Register(vm);
        JSONItemMethods.Register(vm);
        XMLNodeMethods.Register(vm);
        HTMLDocumentMethods.Register(vm);
        HTMLElementMethods.Register(vm);
        RandomMethods.Register(vm);
        RegExMethods.Register(vm);
        ColourMethods.Register(vm);
    }

    private static void RegisterApplicationRuntime(VM.VM vm)
    {
        // Passing true registers the full SystemMethods set including the blocking sleep; Web
        // passes false to get RegisterWeb instead.
        RegisterServerSafeApplicationCore(vm, includeBlockingSystemSleep: true);
        ShellMethods.Register(vm);
        RegisterServerSafeStreamsDataAndConcurrency(vm);
        // BZip2 registers through a VmNativeRegistry wrapper rather than taking the VM directly
        // like the other method groups.
        BZip2ReaderMethods.Register(new VmNativeRegistry(vm));
        KeyMethods.Register(vm);
        TCPClientMethods.Register(vm);
        TCPServerMethods.Register(vm);
        UDPSocketMethods.Register(vm);
        WebSocketMethods.Register(vm);
        SerialMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        VolumeMethods.Register(vm);
        // Application uses the application-side worker registration; the worker runtime uses
        // RegisterWorker.
        WorkerMethods.RegisterApplication(vm);
    }

    private static void RegisterWebRuntime(VM.VM vm)
    {
        // WebSite runs on a shared, concurrent session runtime. Keep the server-safe stdlib,
        // but do not expose process-shell or sleep commands that would stall the whole server.
        RegisterServerSafeApplicationCore(vm, includeBlockingSystemSleep: false);
        RegisterServerSafeStreamsDataAndConcurrency(vm);
        TCPClientMethods.Register(vm);
        WebSocketMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        // Web page, session and application-service members are registered only for this profile.
        WebPageMethods.Register(vm);
        WebSessionMethods.Register(vm);
        WebApplicationServiceMethods.Register(vm);
    }

    private static void RegisterWebCanvasClientRuntime(VM.VM vm)
    {
        // BROWSERMETA A10.5b: portable client runtime. Provides the browser
        // Canvas Graphics intrinsics plus the portable value/stdlib surface a
        // browser bundle can reuse. Server-only services (HTTP, SQL, files,
        // ports, sockets, processes) stay registered only on the server-side profiles.
        ObjectMethods.Register(vm);
        URLMethods.Register(vm);
        BooleanMethods.Register(vm);
        StringMethods.Register(vm);
        IntegerMethods.Register(vm);
        Integer32Methods.Register(vm);
        DoubleMethods.Register(vm);
        DurationMethods.Register(vm);
        Vector2Methods.Register(vm);
        MatrixMethods.Register(vm);
        ArrayMethods.Register(vm);
        DictionaryMethods.Register(vm);
        HashSetMethods.Register(vm);
        IteratorMethods.Register(vm);
        MathsMethods.Register(vm);
        RandomMethods.Register(vm);
        ColourMethods.Register(vm);
        EndOfLineMethods.Register(vm);
        EncodingMethods.Register(vm);
        // Only output is registered from SystemMethods, so no clock, sleep or process members
        // reach the browser client.
        SystemMethods.RegisterOutput(vm);
        // Only the current-method-name member of introspection is exposed here rather than the
        // full Register set.
        IntrospectionMethods.RegisterCurrentMethodName(vm);
        // Intentionally omitted: HTTP client/session state, streams, SQL/database,
        // files, zip/7z, HostName/IP query services, TCP/UDP/WebSocket, Serial, Volume,
        // process shell, db Lock stores, QR/Barcode, LLM, and SetTimeout (it needs
        // the worker-isolated Id-keyed dispatch owned by the browser host).
    }

    private static void RegisterServerSafeApplicationCore(VM.VM vm, bool includeBlockingSystemSleep)
    {
        // Exactly one SystemMethods variant is registered, chosen by whether blocking sleep is
        // allowed.
        if (includeBlockingSystemSleep)
            SystemMethods.Register(vm);
        else
            SystemMethods.RegisterWeb(vm);
        ApplicationMethods.Register(vm);
        FileSystemItemMethods.Register(vm);
        SpecialFolderMethods.Register(vm);
        ZipMethods.Register(vm);
        SevenZipMethods.Register(vm);
        URLConnectionMethods.Register(vm);
        HTTPResponseMethods.Register(vm);
        MultipartFormDataMethods.Register(vm);
        LLMMethods.Register(vm);
        TimerMethods.Register(vm);
        CommandLineParserMethods.Register(vm);
        QRCodeMethods.Register(vm);
        BarcodeMethods.Register(vm);
    }

    /// <summary>
    /// Shared by the Application and Web profiles; Worker repeats the same list inline after its
    /// own core registrations.
    /// </summary>
    private static void RegisterServerSafeStreamsDataAndConcurrency(VM.VM vm)
    {
        BinaryStreamMethods.Register(vm);
        TextStreamMethods.Register(vm);
        SQLiteDatabaseMethods.Register(vm);
        MySQLDatabaseMethods.Register(vm);
        PostgreSQLDatabaseMethods.Register(vm);
        PostgreSQLNotificationListenerMethods.Register(vm);
        SQLServerDatabaseMethods.Register(vm);
        ODBCDatabaseMethods.Register(vm);
        RecordSetMethods.Register(vm);
        DatabaseColumnMethods.Register(vm);
        DatabaseRowMethods.Register(vm);
        PreparedStatementMethods.Register(vm);
        CryptoMethods.Register(vm);
        TaskMethods.Register(vm);
        CancellationTokenMethods.Register(vm);
        CriticalSectionMethods.Register(vm);
        SemaphoreMethods.Register(vm);
    }

    private static void RegisterWorkerRuntime(VM.VM vm)
    {
        // Delegated child runtime: explicit self-target only. Worker.This/Parent/Children are the
        // control boundary instead of inherited application state by default.
        SystemMethods.RegisterWorker(vm);
        ApplicationMethods.Register(vm);
        FileSystemItemMethods.Register(vm);
        SpecialFolderMethods.Register(vm);
        ZipMethods.Register(vm);
        BZip2ReaderMethods.Register(new VmNativeRegistry(vm));
        SevenZipMethods.Register(vm);
        URLConnectionMethods.Register(vm);
        HTTPResponseMethods.Register(vm);
        MultipartFormDataMethods.Register(vm);
        LLMMethods.Register(vm);
        TimerMethods.Register(vm);
        CommandLineParserMethods.Register(vm);
        QRCodeMethods.Register(vm);
        BarcodeMethods.Register(vm);
        BinaryStreamMethods.Register(vm);
        TextStreamMethods.Register(vm);
        SQLiteDatabaseMethods.Register(vm);
        MySQLDatabaseMethods.Register(vm);
        PostgreSQLDatabaseMethods.Register(vm);
        PostgreSQLNotificationListenerMethods.Register(vm);
        SQLServerDatabaseMethods.Register(vm);
        ODBCDatabaseMethods.Register(vm);
        RecordSetMethods.Register(vm);
        DatabaseColumnMethods.Register(vm);
        DatabaseRowMethods.Register(vm);
        PreparedStatementMethods.Register(vm);
        CryptoMethods.Register(vm);
        TaskMethods.Register(vm);
        CancellationTokenMethods.Register(vm);
        CriticalSectionMethods.Register(vm);
        SemaphoreMethods.Register(vm);
        TCPClientMethods.Register(vm);
        TCPServerMethods.Register(vm);
        UDPSocketMethods.Register(vm);
        WebSocketMethods.Register(vm);
        SerialMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        VolumeMethods.Register(vm);
        // Registers the worker-side members rather than the application-side ones used by the
        // Application profile.
        WorkerMethods.RegisterWorker(vm);
    }

    private static void RegisterStudioScriptRuntime(VM.VM vm)
    {
        // StudioScript exposes only the host-safe culture-neutral surface needed by
        // editor automation. Runtime-heavy value classes remain excluded until their
        // host services are capability-gated.
        SystemMethods.RegisterStudioScript(vm);
        TimerMethods.Register(vm);
        CryptoMethods.RegisterStudioScript(vm);
        TaskMethods.Register(vm);
        CancellationTokenMethods.Register(vm);
        CriticalSectionMethods.Register(vm);
        SemaphoreMethods.Register(vm);
        IntrospectionMethods.Register(vm);
    }
}
