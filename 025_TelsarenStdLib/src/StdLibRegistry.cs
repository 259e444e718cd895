/*
 * Installs the Telsaren standard library into a VM for a chosen runtime profile. Register first
 * points the VM's SourceCompilationCatalog, and its optional SourceCompilationSetup callback, at
 * the profile's metadata catalog. It then runs the Automation base set of type registrations, then
 * adds the profile's own set. Application and Web share two helpers,
 * RegisterServerSafeApplicationCore and RegisterServerSafeStreamsDataAndConcurrency.
 * RegisterMobileExecutionCore is a separate entry point with its own catalog assignment and full
 * registration list, without the Automation base.
 */
using System;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Central registry for Telsaren standard library types and methods
/// </summary>
public static class StdLibRegistry
{
    /// <summary>
    /// Registers all standard library types and methods with the VM's registry
    /// </summary>
    public static void RegisterMobileExecutionCore(VM.VM vm)
    {
        // Mobile sets its catalog directly and clears the setup callback, so any callback left on
        // this VM by an earlier Application registration is dropped.
        vm.SourceCompilationCatalog = StdLibMetadata.MobileCatalog;
        vm.SourceCompilationSetup = null;

        // Object - root type for introspection
        ObjectMethods.Register(vm);

        // Exception - base class for all error types
        ExceptionMethods.Register(vm);

        // Data types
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

        // Collection types
        ArrayMethods.Register(vm);
        DictionaryMethods.Register(vm);
        HashSetMethods.Register(vm);
        IteratorMethods.Register(vm);

        // Utility types
        MathsMethods.Register(vm);
        RandomMethods.Register(vm);
        EndOfLineMethods.Register(vm);
        EncodingMethods.Register(vm);
        ColourMethods.Register(vm);

        // Other types
        ApplicationMethods.Register(vm);
        // Only the output and clock parts of SystemMethods are registered here, not the full
        // SystemMethods.Register used by Application.
        SystemMethods.RegisterOutput(vm);
        SystemMethods.RegisterMobileClock(vm);

        // Concurrency (multi-threading)
        TaskMethods.Register(vm);
        CancellationTokenMethods.Register(vm);
        CriticalSectionMethods.Register(vm);
        SemaphoreMethods.Register(vm);

        // JSON, crypto, and HTTP
        JSONItemMethods.Register(vm);
        CryptoMethods.Register(vm);
        URLConnectionMethods.Register(vm);
        HTTPResponseMethods.Register(vm);
        MultipartFormDataMethods.Register(vm);
        WebSocketMethods.Register(vm);

        // Introspection
        IntrospectionMethods.Register(vm);

        // Timer (event-driven timing)
        TimerMethods.Register(vm);

        // File types
        FileSystemItemMethods.Register(vm);
        SpecialFolderMethods.Register(vm);
        BinaryStreamMethods.Register(vm);
        TextStreamMethods.Register(vm);

        // Database types
        SQLiteDatabaseMethods.RegisterMobile(vm);
        RecordSetMethods.Register(vm);
        DatabaseColumnMethods.Register(vm);
        DatabaseRowMethods.Register(vm);
        PreparedStatementMethods.Register(vm);
    }

    /// <summary>
    /// Registers the Application runtime profile.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        // The parameterless overload is the same as asking for the Application profile.
        Register(vm, StdLibProfile.Application);
    }

    /// <summary>
    /// Registers an executable Runtime profile. Mobile is not available yet.
    /// </summary>
    public static void Register(VM.VM vm, StdLibProfile profile)
    {
        // Mobile is rejected before either switch runs, so the VM's catalog and registrations stay
        // untouched. RegisterMobileExecutionCore is the entry point that sets MobileCatalog.
        if (profile == StdLibProfile.Mobile)
        {
            throw new NotSupportedException(
                "Mobile runtime registration is not available yet; M1.D supplies compiler metadata only.");
        }

        // This first pass only chooses compilation metadata. Any value not listed, such as an
        // integer cast to StdLibProfile, throws here, also before any type is registered.
        switch (profile)
        {
            case StdLibProfile.Application:
                // Application starts from the shared BuiltInTypeRegistry.Instance and installs a
                // callback that, when invoked, swaps the VM's catalog to ApplicationCatalog. The
                // other profiles assign their catalog at once and set the callback to null,
                // replacing any earlier one.
                vm.SourceCompilationCatalog = BuiltInTypeRegistry.Instance;
                vm.SourceCompilationSetup = () => { vm.SourceCompilationCatalog = StdLibMetadata.ApplicationCatalog; };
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

        // Every profile that got past the first switch, Automation included, receives this base
        // set first. Automation has no case below, so it gets nothing more.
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
    /// Base set shared by all profiles reached through Register: object, URL and exception support,
    /// value types, collections, maths, encodings, compression, JSON, XML, HTML, regular
    /// expressions, random and colours. No file, stream, database or network method group is
    /// registered here.
    /// </summary>
    private static void RegisterAutomationRuntime(VM.VM vm)
    {
        ObjectMethods.Register(vm);
        URLMethods.Register(vm);
        ExceptionMethods.Register(vm);

        // Data types.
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

    /// <summary>
    /// Application builds on the server-safe core with blocking sleep allowed. It then adds Shell,
    /// Key, TCP server, UDP, serial, volume, BZip2 and WorkerMethods.RegisterApplication, none of
    /// which Web registers.
    /// </summary>
    private static void RegisterApplicationRuntime(VM.VM vm)
    {
        RegisterServerSafeApplicationCore(vm, includeBlockingSystemSleep: true);
        ShellMethods.Register(vm);
        RegisterServerSafeStreamsDataAndConcurrency(vm);
        // BZip2ReaderMethods takes a VmNativeRegistry wrapper around the VM rather than the VM
        // itself, and a new wrapper is created for this call.
        BZip2ReaderMethods.Register(new VmNativeRegistry(vm));
        KeyMethods.Register(vm);
        TCPClientMethods.Register(vm);
        TCPServerMethods.Register(vm);
        UDPSocketMethods.Register(vm);
        WebSocketMethods.Register(vm);
        SerialMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        VolumeMethods.Register(vm);
        WorkerMethods.RegisterApplication(vm);
    }

    /// <summary>
    /// Web uses the same two shared helpers as Application but passes false, so
    /// SystemMethods.RegisterWeb is installed in place of SystemMethods.Register. It then adds the
    /// web page, session and application service types.
    /// </summary>
    private static void RegisterWebRuntime(VM.VM vm)
    {
        RegisterServerSafeApplicationCore(vm, includeBlockingSystemSleep: false);
        RegisterServerSafeStreamsDataAndConcurrency(vm);
        TCPClientMethods.Register(vm);
        WebSocketMethods.Register(vm);
        IntrospectionMethods.Register(vm);
        WebPageMethods.Register(vm);
        WebSessionMethods.Register(vm);
        WebApplicationServiceMethods.Register(vm);
    }

    /// <summary>
    /// WebCanvasClient repeats the Object, URL, Boolean, String and other registrations that
    /// RegisterAutomationRuntime already made for this profile, so those Register methods run twice
    /// on the same VM. On top of the base set it adds only System output and the
    /// current-method-name part of introspection.
    /// </summary>
    private static void RegisterWebCanvasClientRuntime(VM.VM vm)
    {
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
        SystemMethods.RegisterOutput(vm);
        IntrospectionMethods.RegisterCurrentMethodName(vm);
    }

    /// <summary>
    /// includeBlockingSystemSleep chooses which SystemMethods variant is installed: true for
    /// Application, false for Web.
    /// </summary>
    private static void RegisterServerSafeApplicationCore(VM.VM vm, bool includeBlockingSystemSleep)
    {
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
    /// Registers streams, the SQLite, MySQL, PostgreSQL, SQL Server and ODBC databases with their
    /// record set, column, row and prepared-statement types, crypto, and the task, cancellation and
    /// locking types. Application and Web both call it.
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

    /// <summary>
    /// Worker lists the same groups as the two shared helpers inline instead of calling them, using
    /// SystemMethods.RegisterWorker for the System type. Compared with Application it has no Shell
    /// or Key registration, and it uses WorkerMethods.RegisterWorker.
    /// </summary>
    private static void RegisterWorkerRuntime(VM.VM vm)
    {
        SystemMethods.RegisterWorker(vm);
        ApplicationMethods.Register(vm);

        // File and archive APIs.
        FileSystemItemMethods.Register(vm);
        SpecialFolderMethods.Register(vm);
        ZipMethods.Register(vm);
        BZip2ReaderMethods.Register(new VmNativeRegistry(vm));
        SevenZipMethods.Register(vm);

        // HTTP APIs.
        URLConnectionMethods.Register(vm);
        HTTPResponseMethods.Register(vm);
        MultipartFormDataMethods.Register(vm);
        LLMMethods.Register(vm);

        // Command-line and timer support.
        TimerMethods.Register(vm);
        CommandLineParserMethods.Register(vm);
        QRCodeMethods.Register(vm);
        BarcodeMethods.Register(vm);

        // File, database, and cryptography utilities.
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

        // Network I/O.
        TCPClientMethods.Register(vm);
        TCPServerMethods.Register(vm);
        UDPSocketMethods.Register(vm);
        WebSocketMethods.Register(vm);
        SerialMethods.Register(vm);

        // Host metadata.
        IntrospectionMethods.Register(vm);
        VolumeMethods.Register(vm);

        // Sibling job supervision.
        WorkerMethods.RegisterWorker(vm);
    }

    /// <summary>
    /// StudioScript adds only System, timer, crypto, task, cancellation, locking and introspection
    /// on top of the base set, using the StudioScript variants of SystemMethods and CryptoMethods.
    /// It registers no file, stream, database or network types.
    /// </summary>
    private static void RegisterStudioScriptRuntime(VM.VM vm)
    {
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
