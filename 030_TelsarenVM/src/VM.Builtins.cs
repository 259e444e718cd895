/*
 * Builds the runtime's built-in global names. RegisterBuiltins first passes a VmNativeRegistry for
 * this VM to ConsoleNativeFunctions. It then creates the built-in classes, interfaces, enums and
 * exception types, hands each to _arc.MarkPermanent, and binds it in _globals under its name.
 * Enums are abstract classes flagged IsEnum whose declared fields hold Int values. Option and
 * handle classes carry declared fields with default values and event names. Later steps read
 * earlier results back through fields such as _exceptionClass and _runtimeExceptionClass, and
 * through _globals entries such as Number and System, so blocks cannot be reordered freely.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>Stack-based bytecode virtual machine for Telsaren.</summary>
public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Runs as one straight sequence with no branches or early exits. Any block that reads a class
    /// back, whether from _globals or from a VM field such as _runtimeExceptionClass, must stay
    /// below the block that created it.
    /// </summary>
    private void RegisterBuiltins()
    {
        // System.Console static class with native methods.
        ConsoleNativeFunctions.Register(new VmNativeRegistry(this));

        // Core exception class
        _exceptionClass = RuntimeExceptionMetadata.CreateClass("Exception", null);
        // The bytecode assembled below has no source text behind it, so every opcode and operand
        // write uses SourceLocation.None.
        var loc = SourceLocation.None;
        {
            // Hand-assembles the one-argument constructor. Slot 0 is the instance, the slot the
            // function returns, and slot 1 is the argument. Trace: push the instance, push the
            // argument, SetProperty with the constant index of "Message" stores the argument on
            // the instance, Pop drops what the store leaves, then the instance is pushed again and
            // returned. The arity of 1 matches the single read of slot 1.
            var exceptionConstructor = new TelsarenFunction("Constructor", 1);
            // The function is marked permanent as soon as it exists, before its chunk is filled.
            // The closure that wraps it gets its own MarkPermanent call further down.
            _arc.MarkPermanent(exceptionConstructor);
            var chunk = exceptionConstructor.Chunk;
            chunk.WriteOpCode(OpCode.GetLocal, loc);
            // Every operand follows its opcode as a WriteUInt16, so local slot numbers and
            // constant indices are two-byte values limited to 0 through 65535.
            chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.GetLocal, loc);
            chunk.WriteUInt16(1, loc);
            chunk.WriteOpCode(OpCode.SetProperty, loc);
            // AddConstant returns the index of the "Message" string, and that index becomes
            // SetProperty's operand. A different string here would store the argument under a
            // different property name.
            chunk.WriteUInt16(chunk.AddConstant("Message"), loc);
            chunk.WriteOpCode(OpCode.Pop, loc);
            chunk.WriteOpCode(OpCode.GetLocal, loc);
            chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.Return, loc);
            // Freeze follows the last write, so any extra instruction has to be emitted above this
            // call.
            chunk.Freeze();
            var closure = new TelsarenClosure(exceptionConstructor);
            _arc.MarkPermanent(closure);
            // Method keys are the name, a slash, then the parameter type names. So
            // "Constructor/String" is the one-String overload and "Constructor/" below is the
            // zero-argument one, and both sit in the same Methods table.
            _exceptionClass.Methods["Constructor/String"] = closure;
        }
        {
            // The zero-argument overload only pushes slot 0 and returns it. The instance comes
            // back with nothing stored on it by this bytecode.
            var exceptionConstructor = new TelsarenFunction("Constructor", 0);
            _arc.MarkPermanent(exceptionConstructor);
            var chunk = exceptionConstructor.Chunk;
            chunk.WriteOpCode(OpCode.GetLocal, loc);
            chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.Return, loc);
            chunk.Freeze();
            var closure = new TelsarenClosure(exceptionConstructor);
            _arc.MarkPermanent(closure);
            _exceptionClass.Methods["Constructor/"] = closure;
        }
        // The class is marked permanent and published as the global "Exception" only after both
        // constructor closures are in its Methods table.
        _arc.MarkPermanent(_exceptionClass);
        _globals["Exception"] = Value.Class(_exceptionClass);

        // RuntimeException derives from Exception. Most built-in error classes below pass
        // _runtimeExceptionClass as their superclass, giving a two-level chain such as
        // DivisionByZeroException under RuntimeException under Exception.
        _runtimeExceptionClass = RuntimeExceptionMetadata.CreateClass("RuntimeException", _exceptionClass);
        _arc.MarkPermanent(_runtimeExceptionClass);
        _globals["RuntimeException"] = Value.Class(_runtimeExceptionClass);

        // Each of these subclasses follows the same three steps: create through
        // RuntimeExceptionMetadata.CreateClass, mark permanent, and bind in _globals. The name
        // passed to CreateClass and the _globals key are kept identical.
        _divisionByZeroExceptionClass = RuntimeExceptionMetadata.CreateClass("DivisionByZeroException", _runtimeExceptionClass);
        _arc.MarkPermanent(_divisionByZeroExceptionClass);
        _globals["DivisionByZeroException"] = Value.Class(_divisionByZeroExceptionClass);

        _indexOutOfRangeExceptionClass = RuntimeExceptionMetadata.CreateClass("IndexOutOfRangeException", _runtimeExceptionClass);
        _arc.MarkPermanent(_indexOutOfRangeExceptionClass);
        _globals["IndexOutOfRangeException"] = Value.Class(_indexOutOfRangeExceptionClass);

        _typeMismatchExceptionClass = RuntimeExceptionMetadata.CreateClass("TypeMismatchException", _runtimeExceptionClass);
        _arc.MarkPermanent(_typeMismatchExceptionClass);
        _globals["TypeMismatchException"] = Value.Class(_typeMismatchExceptionClass);

        _nothingReferenceExceptionClass = RuntimeExceptionMetadata.CreateClass("NothingReferenceException", _runtimeExceptionClass);
        _arc.MarkPermanent(_nothingReferenceExceptionClass);
        _globals["NothingReferenceException"] = Value.Class(_nothingReferenceExceptionClass);

        _invalidArgumentExceptionClass = RuntimeExceptionMetadata.CreateClass("InvalidArgumentException", _runtimeExceptionClass);
        _arc.MarkPermanent(_invalidArgumentExceptionClass);
        _globals["InvalidArgumentException"] = Value.Class(_invalidArgumentExceptionClass);

        _keyNotFoundExceptionClass = RuntimeExceptionMetadata.CreateClass("KeyNotFoundException", _runtimeExceptionClass);
        _arc.MarkPermanent(_keyNotFoundExceptionClass);
        _globals["KeyNotFoundException"] = Value.Class(_keyNotFoundExceptionClass);

        _ioExceptionClass = RuntimeExceptionMetadata.CreateClass("IOException", _runtimeExceptionClass);
        _arc.MarkPermanent(_ioExceptionClass);
        _globals["IOException"] = Value.Class(_ioExceptionClass);

        // StackFrame — no inheritance from Exception
        _stackFrameClass = RuntimeExceptionMetadata.CreateClass("StackFrame", null);
        _arc.MarkPermanent(_stackFrameClass);
        _globals["StackFrame"] = Value.Class(_stackFrameClass);

        // ---- Primitive classes (root class) ----
        var objectClass = new TelsarenClass("Object", null);
        _arc.MarkPermanent(objectClass);
        _globals["Object"] = Value.Class(objectClass);

        // Numeric marker classes; Integer32/UInteger32 inherit from Number.
        DefinePermanentSentinel("Number");
        _globals["Number"].AsClass.LinkSuperclass(objectClass);

        // Only Integer32 and UInteger32 get Number as superclass. Integer, Double and the other
        // sentinels here receive no LinkSuperclass call in this method.
        DefinePermanentSentinel("Integer");
        DefinePermanentSentinel("Integer32");
        DefinePermanentSentinel("UInteger32");
        // Both links read Number back from _globals, so they must stay after
        // DefinePermanentSentinel("Number").
        _globals["Integer32"].AsClass.LinkSuperclass(_globals["Number"].AsClass);
        _globals["UInteger32"].AsClass.LinkSuperclass(_globals["Number"].AsClass);
        DefinePermanentSentinel("Double");
        DefinePermanentSentinel("String");
        DefinePermanentSentinel("Boolean");
        DefinePermanentSentinel("DateTime");

        // ---- Container classes ----
        DefinePermanentSentinel("Array");
        DefinePermanentSentinel("Dictionary");

        // ---- Application runtime hierarchy ----
        _applicationClass = new TelsarenClass("Application", null) { IsAbstract = true };
        _applicationClass.DeclareEvent("AppearanceChanged");
        _applicationClass.DeclareEvent("UnhandledException");
        _applicationClass.DeclareEvent("UnobservedTaskException");
        {
            // Same body as the zero-argument Exception constructor: GetLocal 0 then Return, with
            // nothing stored on the instance.
            var constructor = new TelsarenFunction("Constructor", 0);
            _arc.MarkPermanent(constructor);
            var chunk = constructor.Chunk;
            chunk.WriteOpCode(OpCode.GetLocal, loc);
            chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.Return, loc);
            chunk.Freeze();
            var closure = new TelsarenClosure(constructor);
            _arc.MarkPermanent(closure);
            _applicationClass.Methods["Constructor/"] = closure;
        }
        _arc.MarkPermanent(_applicationClass);
        _globals["Application"] = Value.Class(_applicationClass);

        // CommandLineApplication inherits from Application, has Run event.
        _commandLineApplicationClass = new TelsarenClass("CommandLineApplication", null);
        _commandLineApplicationClass.InheritFrom(_applicationClass);
        _commandLineApplicationClass.DeclareEvent("Run");
        _arc.MarkPermanent(_commandLineApplicationClass);
        _globals["CommandLineApplication"] = Value.Class(_commandLineApplicationClass);

        // DesktopApplication inherits from Application, with lifecycle events.
        _desktopApplicationClass = new TelsarenClass("DesktopApplication", null);
        _desktopApplicationClass.InheritFrom(_applicationClass);
        _desktopApplicationClass.DeclareEvent("Closing");
        _desktopApplicationClass.DeclareEvent("Opening");
        _desktopApplicationClass.DeclareEvent("NewDocument");
        _desktopApplicationClass.DeclareEvent("OpenDocument");
        _desktopApplicationClass.DeclareEvent("OpenURL");
        _desktopApplicationClass.DeclareEvent("ReopenRequested");
        _arc.MarkPermanent(_desktopApplicationClass);
        _globals["DesktopApplication"] = Value.Class(_desktopApplicationClass);

        // WorkerApplication inherits from Application, has Run event.
        _workerApplicationClass = new TelsarenClass("WorkerApplication", null);
        _workerApplicationClass.InheritFrom(_applicationClass);
        _workerApplicationClass.DeclareEvent("Run");
        _arc.MarkPermanent(_workerApplicationClass);
        _globals["WorkerApplication"] = Value.Class(_workerApplicationClass);

        // WebApplication inherits from Application, with lifecycle events.
        _webApplicationClass = new TelsarenClass("WebApplication", null);
        // Opening and Closing are declared here and on DesktopApplication separately. Events are
        // declared per class, so the same name on two classes means two separate declarations.
        _webApplicationClass.InheritFrom(_applicationClass);
        _webApplicationClass.DeclareEvent("Opening");
        _webApplicationClass.DeclareEvent("Closing");
        _webApplicationClass.DeclareEvent("MessageReceived");
        _arc.MarkPermanent(_webApplicationClass);
        _globals["WebApplication"] = Value.Class(_webApplicationClass);

        // WebSession — per-session state.
        _webSessionClass = new TelsarenClass("WebSession", null);
        _webSessionClass.DeclareEvent("IdentityChanged");
        _arc.MarkPermanent(_webSessionClass);
        _globals["WebSession"] = Value.Class(_webSessionClass);

        // WebPage — page resource with a title field defaulting to "".
        _webPageClass = new TelsarenClass("WebPage", null);
        // A "$"-prefixed field is declared the same way as a public one. The FileSystemItem
        // constructor below writes such a field by SetProperty, using the same "$" name.
        _webPageClass.AddDeclaredField("$title", Value.Str(""));
        _webPageClass.DeclareEvent("Opening");
        _webPageClass.DeclareEvent("Closing");
        _arc.MarkPermanent(_webPageClass);
        _globals["WebPage"] = Value.Class(_webPageClass);

        // WebRequestHandler — URL routing.
        _webRequestHandlerClass = new TelsarenClass("WebRequestHandler", null);
        _webRequestHandlerClass.DeclareEvent("RequestReceived");
        _arc.MarkPermanent(_webRequestHandlerClass);
        _globals["WebRequestHandler"] = Value.Class(_webRequestHandlerClass);

        // Iterable / Iterator — fully-abstract interfaces.
        var iterableClass = new TelsarenClass("Iterable", null) { IsAbstract = true, IsInterface = true };
        iterableClass.AbstractMethods.Add("GetIterator/");
        _arc.MarkPermanent(iterableClass);
        _globals["Iterable"] = Value.Class(iterableClass);

        var iteratorClass = new TelsarenClass("Iterator", null) { IsAbstract = true, IsInterface = true };
        iteratorClass.AbstractMethods.Add("MoveNext/");
        iteratorClass.AbstractMethods.Add("$get_Current/");
        _arc.MarkPermanent(iteratorClass);
        _globals["Iterator"] = Value.Class(iteratorClass);

        // HashSet conforms to Iterable.
        var hashSetClass = new TelsarenClass("HashSet", null);
        // Conformance is recorded by appending the interface class to Interfaces, the same
        // mechanism used for Comparable and Database below.
        hashSetClass.Interfaces.Add(iterableClass);
        _arc.MarkPermanent(hashSetClass);
        _globals["HashSet"] = Value.Class(hashSetClass);

        // Comparable — built-in protocol with a single instance method `CompareTo/Object`.
        // Integer32/UInteger32 declare conformance.
        var comparableClass = new TelsarenClass("Comparable", null) { IsAbstract = true, IsInterface = true };
        // The single abstract key takes one Object-typed parameter, per the text after the slash.
        comparableClass.AbstractMethods.Add("CompareTo/Object");
        _arc.MarkPermanent(comparableClass);
        _globals["Comparable"] = Value.Class(comparableClass);
        _globals["Integer32"].AsClass.Interfaces.Add(comparableClass);
        _globals["UInteger32"].AsClass.Interfaces.Add(comparableClass);

        // ---- System Namespace ----
        DefinePermanentModule("System");
        // This is the enum pattern: an abstract class flagged IsEnum whose declared fields hold
        // the members as Int values. Here Windows = 0, macOS = 1 and Linux = 2.
        var platformsClass = new TelsarenClass("Platforms", null) { IsAbstract = true, IsEnum = true };
        platformsClass.AddDeclaredField("Windows", Value.Int(0));
        platformsClass.AddDeclaredField("macOS", Value.Int(1));
        platformsClass.AddDeclaredField("Linux", Value.Int(2));
        _arc.MarkPermanent(platformsClass);
        var systemClass = _globals["System"].AsClass;
        // Platforms is reachable two ways: as the System class's shared field Platforms and as the
        // dotted global "System.Platforms". Both hold the same class value, so a rename must touch
        // both.
        systemClass.SharedFields["Platforms"] = Value.Class(platformsClass);
        _globals["System.Platforms"] = Value.Class(platformsClass);

        var architecturesClass = new TelsarenClass("Architectures", null) { IsAbstract = true, IsEnum = true };
        // Unlike the other enums, Architectures takes its member names and values from the one
        // BuiltInEnumRegistry entry whose Type is the same object as
        // TypeSymbol.SystemArchitectures. LINQ's Single throws if no entry or more than one entry
        // matches, so registration stops instead of producing a partial enum.
        foreach (var member in BuiltInEnumRegistry.All.Single(definition => System.Object.ReferenceEquals(definition.Type, TypeSymbol.SystemArchitectures)).Members)
            architecturesClass.AddDeclaredField(member.Name, Value.Int(member.Value));
        _arc.MarkPermanent(architecturesClass);
        systemClass.SharedFields["Architectures"] = Value.Class(architecturesClass);
        _globals["System.Architectures"] = Value.Class(architecturesClass);

        // FileSystemItem — reference type wrapping a path
        var fileSystemItemClass = new TelsarenClass("FileSystemItem", null);
        fileSystemItemClass.AddDeclaredField("$path", Value.Str(""));
        // The function is created and marked permanent before the block. The braces only scope the
        // chunk variable.
        var fileSystemItemConstructor = new TelsarenFunction("Constructor", 1);
        _arc.MarkPermanent(fileSystemItemConstructor);
        {
            var chunk = fileSystemItemConstructor.Chunk;
            // Each line pairs an opcode with its two-byte operand, in the same order as the
            // one-argument Exception constructor.
            chunk.WriteOpCode(OpCode.GetLocal, loc); chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.GetLocal, loc); chunk.WriteUInt16(1, loc);
            chunk.WriteOpCode(OpCode.SetProperty, loc); chunk.WriteUInt16(chunk.AddConstant("$path"), loc);
            chunk.WriteOpCode(OpCode.Pop, loc);
            chunk.WriteOpCode(OpCode.GetLocal, loc); chunk.WriteUInt16(0, loc);
            chunk.WriteOpCode(OpCode.Return, loc);
            chunk.Freeze();
        }
        var fileSystemItemConstructorClosure = new TelsarenClosure(fileSystemItemConstructor);
        _arc.MarkPermanent(fileSystemItemConstructorClosure);
        fileSystemItemClass.Methods["Constructor/String"] = fileSystemItemConstructorClosure;
        _arc.MarkPermanent(fileSystemItemClass);
        _globals["FileSystemItem"] = Value.Class(fileSystemItemClass);

        // SpecialFolder namespace
        DefinePermanentModule("SpecialFolder");

        // Volume — reference type for mounted volumes
        var volumeClass = new TelsarenClass("Volume", null);
        volumeClass.AddDeclaredField("$driveName", Value.Str(""));
        _arc.MarkPermanent(volumeClass);
        _globals["Volume"] = Value.Class(volumeClass);

        // Maths namespace
        DefinePermanentModule("Maths");

        // RoundingMode enum — ToEven=0, AwayFromZero=1.
        var roundingModeClass = new TelsarenClass("RoundingMode", null) { IsAbstract = true, IsEnum = true };
        roundingModeClass.AddDeclaredField("ToEven", Value.Int(0));
        roundingModeClass.AddDeclaredField("AwayFromZero", Value.Int(1));
        _arc.MarkPermanent(roundingModeClass);
        _globals["RoundingMode"] = Value.Class(roundingModeClass);

        // Zip namespace
        DefinePermanentModule("Zip");

        // Compression namespace (Zip compression method enum)
        DefinePermanentModule("Compression");
        // ZipCompression is likewise a plain global rather than a shared field of the Compression
        // module. Its members are Fastest = 0 through NoCompression = 3.
        var zipCompressionClass = new TelsarenClass("ZipCompression", null) { IsAbstract = true, IsEnum = true };
        zipCompressionClass.AddDeclaredField("Fastest", Value.Int(0));
        zipCompressionClass.AddDeclaredField("Optimal", Value.Int(1));
        zipCompressionClass.AddDeclaredField("SmallestSize", Value.Int(2));
        zipCompressionClass.AddDeclaredField("NoCompression", Value.Int(3));
        _arc.MarkPermanent(zipCompressionClass);
        _globals["ZipCompression"] = Value.Class(zipCompressionClass);

        // ZipCreateOptions
        var zipCreateOptionsClass = new TelsarenClass("ZipCreateOptions", null);
        zipCreateOptionsClass.AddDeclaredField("IncludeBaseFolder", Value.Bool(false));
        zipCreateOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        // The default of 1 is Optimal in ZipCompression's numbering. The field holds a plain Int,
        // not an enum member, so renumbering ZipCompression changes what this default selects.
        zipCreateOptionsClass.AddDeclaredField("Compression", Value.Int(1));
        _arc.MarkPermanent(zipCreateOptionsClass);
        _globals["ZipCreateOptions"] = Value.Class(zipCreateOptionsClass);

        // ZipWriterOptions
        var zipWriterOptionsClass = new TelsarenClass("ZipWriterOptions", null);
        zipWriterOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        _arc.MarkPermanent(zipWriterOptionsClass);
        _globals["ZipWriterOptions"] = Value.Class(zipWriterOptionsClass);

        // ZipEntryOptions
        var zipEntryOptionsClass = new TelsarenClass("ZipEntryOptions", null);
        // ZipEntryOptions and ZipFolderOptions use the same Int 1, meaning Optimal, as their
        // Compression default.
        zipEntryOptionsClass.AddDeclaredField("Compression", Value.Int(1));
        _arc.MarkPermanent(zipEntryOptionsClass);
        _globals["ZipEntryOptions"] = Value.Class(zipEntryOptionsClass);

        // ZipFolderOptions
        var zipFolderOptionsClass = new TelsarenClass("ZipFolderOptions", null);
        zipFolderOptionsClass.AddDeclaredField("Compression", Value.Int(1));
        // ExcludedPaths starts as NothingValue rather than an empty collection.
        // SevenZipFolderOptions below does the same.
        zipFolderOptionsClass.AddDeclaredField("ExcludedPaths", Value.NothingValue);
        _arc.MarkPermanent(zipFolderOptionsClass);
        _globals["ZipFolderOptions"] = Value.Class(zipFolderOptionsClass);

        // ZipExtractOptions
        var zipExtractOptionsClass = new TelsarenClass("ZipExtractOptions", null);
        zipExtractOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        zipExtractOptionsClass.AddDeclaredField("CreateDestinationFolder", Value.Bool(true));
        _arc.MarkPermanent(zipExtractOptionsClass);
        _globals["ZipExtractOptions"] = Value.Class(zipExtractOptionsClass);

        // ZipEntry — a single entry in an archive
        var zipEntryClass = new TelsarenClass("ZipEntry", null) { IsAbstract = true };
        zipEntryClass.AddDeclaredField("$path", Value.Str(""));
        zipEntryClass.AddDeclaredField("$name", Value.Str(""));
        zipEntryClass.AddDeclaredField("$isFolder", Value.Bool(false));
        zipEntryClass.AddDeclaredField("$compressedSize", Value.Int(0));
        zipEntryClass.AddDeclaredField("$uncompressedSize", Value.Int(0));
        zipEntryClass.AddDeclaredField("$modifiedAt", Value.DateTimeDefault);
        _arc.MarkPermanent(zipEntryClass);
        _globals["ZipEntry"] = Value.Class(zipEntryClass);

        // ZipWriter
        var zipWriterClass = new TelsarenClass("ZipWriter", null);
        _arc.MarkPermanent(zipWriterClass);
        _globals["ZipWriter"] = Value.Class(zipWriterClass);

        // SevenZip namespace
        DefinePermanentModule("SevenZip");

        // LZMA = 0 and LZMA2 = 1, so the CompressionMethod default of 1 in SevenZipCreateOptions
        // and SevenZipWriterOptions selects LZMA2.
        var sevenZipCompressionMethodClass = new TelsarenClass("SevenZipCompressionMethod", null) { IsAbstract = true, IsEnum = true };
        sevenZipCompressionMethodClass.AddDeclaredField("LZMA", Value.Int(0));
        sevenZipCompressionMethodClass.AddDeclaredField("LZMA2", Value.Int(1));
        _arc.MarkPermanent(sevenZipCompressionMethodClass);
        _globals["SevenZipCompressionMethod"] = Value.Class(sevenZipCompressionMethodClass);

        var sevenZipCreateOptionsClass = new TelsarenClass("SevenZipCreateOptions", null);
        sevenZipCreateOptionsClass.AddDeclaredField("IncludeBaseFolder", Value.Bool(false));
        sevenZipCreateOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        sevenZipCreateOptionsClass.AddDeclaredField("CompressionMethod", Value.Int(1));
        // CompressHeader defaults to true in both the create and writer options.
        sevenZipCreateOptionsClass.AddDeclaredField("CompressHeader", Value.Bool(true));
        _arc.MarkPermanent(sevenZipCreateOptionsClass);
        _globals["SevenZipCreateOptions"] = Value.Class(sevenZipCreateOptionsClass);

        var sevenZipWriterOptionsClass = new TelsarenClass("SevenZipWriterOptions", null);
        sevenZipWriterOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        sevenZipWriterOptionsClass.AddDeclaredField("CompressionMethod", Value.Int(1));
        sevenZipWriterOptionsClass.AddDeclaredField("CompressHeader", Value.Bool(true));
        _arc.MarkPermanent(sevenZipWriterOptionsClass);
        _globals["SevenZipWriterOptions"] = Value.Class(sevenZipWriterOptionsClass);

        var sevenZipFolderOptionsClass = new TelsarenClass("SevenZipFolderOptions", null);
        sevenZipFolderOptionsClass.AddDeclaredField("ExcludedPaths", Value.NothingValue);
        _arc.MarkPermanent(sevenZipFolderOptionsClass);
        _globals["SevenZipFolderOptions"] = Value.Class(sevenZipFolderOptionsClass);

        var sevenZipExtractOptionsClass = new TelsarenClass("SevenZipExtractOptions", null);
        sevenZipExtractOptionsClass.AddDeclaredField("Overwrite", Value.Bool(false));
        sevenZipExtractOptionsClass.AddDeclaredField("CreateDestinationFolder", Value.Bool(true));
        // The extract and read option classes both start with an empty Password string.
        sevenZipExtractOptionsClass.AddDeclaredField("Password", Value.Str(""));
        _arc.MarkPermanent(sevenZipExtractOptionsClass);
        _globals["SevenZipExtractOptions"] = Value.Class(sevenZipExtractOptionsClass);

        var sevenZipReadOptionsClass = new TelsarenClass("SevenZipReadOptions", null);
        sevenZipReadOptionsClass.AddDeclaredField("Password", Value.Str(""));
        _arc.MarkPermanent(sevenZipReadOptionsClass);
        _globals["SevenZipReadOptions"] = Value.Class(sevenZipReadOptionsClass);

        // Repeats ZipEntry's six fields with the same defaults and adds $isEncrypted and $isSolid.
        // The two entry classes are not linked by inheritance.
        var sevenZipEntryClass = new TelsarenClass("SevenZipEntry", null) { IsAbstract = true };
        sevenZipEntryClass.AddDeclaredField("$path", Value.Str(""));
        sevenZipEntryClass.AddDeclaredField("$name", Value.Str(""));
        sevenZipEntryClass.AddDeclaredField("$isFolder", Value.Bool(false));
        sevenZipEntryClass.AddDeclaredField("$compressedSize", Value.Int(0));
        sevenZipEntryClass.AddDeclaredField("$uncompressedSize", Value.Int(0));
        sevenZipEntryClass.AddDeclaredField("$modifiedAt", Value.DateTimeDefault);
        sevenZipEntryClass.AddDeclaredField("$isEncrypted", Value.Bool(false));
        sevenZipEntryClass.AddDeclaredField("$isSolid", Value.Bool(false));
        _arc.MarkPermanent(sevenZipEntryClass);
        _globals["SevenZipEntry"] = Value.Class(sevenZipEntryClass);

        var sevenZipWriterClass = new TelsarenClass("SevenZipWriter", null);
        _arc.MarkPermanent(sevenZipWriterClass);
        _globals["SevenZipWriter"] = Value.Class(sevenZipWriterClass);

        // EndOfLine, Encoding, Crypto, HashAlgorithm namespaces
        DefinePermanentModule("EndOfLine");
        DefinePermanentModule("Encoding");
        DefinePermanentModule("Crypto");
        // HashAlgorithm — the Crypto.Hash algorithm constants, numbered as CryptoMethods reads them.
        var hashAlgorithmClass = new TelsarenClass("HashAlgorithm", null) { IsAbstract = true, IsEnum = true };
        hashAlgorithmClass.AddDeclaredField("MD5", Value.Int(0));
        hashAlgorithmClass.AddDeclaredField("SHA1", Value.Int(1));
        hashAlgorithmClass.AddDeclaredField("SHA256", Value.Int(2));
        hashAlgorithmClass.AddDeclaredField("SHA512", Value.Int(3));
        _arc.MarkPermanent(hashAlgorithmClass);
        _globals["HashAlgorithm"] = Value.Class(hashAlgorithmClass);

        // QR namespace
        DefinePermanentModule("QRCode");

        // Barcode namespace
        DefinePermanentModule("Barcode");

        // BarcodeFormat enum — Code128 is the only member.
        var barcodeFormatClass = new TelsarenClass("BarcodeFormat", null) { IsAbstract = true, IsEnum = true };
        barcodeFormatClass.AddDeclaredField("Code128", Value.Int(0));
        _arc.MarkPermanent(barcodeFormatClass);
        _globals["BarcodeFormat"] = Value.Class(barcodeFormatClass);

        // Colour — native sentinel
        DefinePermanentSentinel("Colour");

        // TextEncoding enum
        var textEncodingClass = new TelsarenClass("TextEncoding", null) { IsAbstract = true, IsEnum = true };
        // With UTF8 = 0, the Encoding default of 0 on TextStream and on SerialConnection both
        // select UTF8 through this numbering.
        textEncodingClass.AddDeclaredField("UTF8", Value.Int(0));
        textEncodingClass.AddDeclaredField("ASCII", Value.Int(1));
        textEncodingClass.AddDeclaredField("UTF16", Value.Int(2));
        textEncodingClass.AddDeclaredField("Latin1", Value.Int(3));
        _arc.MarkPermanent(textEncodingClass);
        _globals["TextEncoding"] = Value.Class(textEncodingClass);

        // NetworkError enum — HTTP/network failure categories.
        var networkErrorClass = new TelsarenClass("NetworkError", null) { IsAbstract = true, IsEnum = true };
        networkErrorClass.AddDeclaredField("ConnectionFailed", Value.Int(0));
        networkErrorClass.AddDeclaredField("Timeout", Value.Int(1));
        networkErrorClass.AddDeclaredField("DNSResolutionFailed", Value.Int(2));
        networkErrorClass.AddDeclaredField("SSLError", Value.Int(3));
        networkErrorClass.AddDeclaredField("RequestAborted", Value.Int(4));
        networkErrorClass.AddDeclaredField("InvalidURL", Value.Int(5));
        networkErrorClass.AddDeclaredField("TooManyRedirects", Value.Int(6));
        networkErrorClass.AddDeclaredField("RequestInProgress", Value.Int(7));
        networkErrorClass.AddDeclaredField("ResponseTooLarge", Value.Int(8));
        networkErrorClass.AddDeclaredField("ResponseRejected", Value.Int(9));
        _arc.MarkPermanent(networkErrorClass);
        _globals["NetworkError"] = Value.Class(networkErrorClass);

        // NetworkException — subclass of RuntimeException so catch sites can match it.
        _networkExceptionClass = RuntimeExceptionMetadata.CreateClass("NetworkException", _runtimeExceptionClass);
        _arc.MarkPermanent(_networkExceptionClass);
        _globals["NetworkException"] = Value.Class(_networkExceptionClass);

        // URLConnection — HTTP client with per-instance config and events.
        var urlConnectionClass = new TelsarenClass("URLConnection", null);
        urlConnectionClass.AddDeclaredField("AllowCertificateValidation", Value.Bool(true));
        urlConnectionClass.AddDeclaredField("FollowRedirects", Value.Bool(true));
        urlConnectionClass.AddDeclaredField("MaxRedirects", Value.Int(10));
        urlConnectionClass.AddDeclaredField("MaximumDownloadBytes", Value.Int(0));
        // $responseFilter starts as NothingValue.
        urlConnectionClass.AddDeclaredField("$responseFilter", Value.NothingValue);
        urlConnectionClass.AddDeclaredField("Timeout", Value.Duration(30L * TimeSpan.TicksPerSecond));
        urlConnectionClass.DeclareEvent("ContentReceived");
        urlConnectionClass.DeclareEvent("HeadersReceived");
        urlConnectionClass.DeclareEvent("ReceivingProgressed");
        urlConnectionClass.DeclareEvent("SendingProgressed");
        urlConnectionClass.DeclareEvent("Error");
        _arc.MarkPermanent(urlConnectionClass);
        _globals["URLConnection"] = Value.Class(urlConnectionClass);

        // HTTPResponse
        var httpResponseClass = new TelsarenClass("HTTPResponse", null);
        _arc.MarkPermanent(httpResponseClass);
        _globals["HTTPResponse"] = Value.Class(httpResponseClass);

        // HTTPResponseHeaders
        var httpResponseHeadersClass = new TelsarenClass("HTTPResponseHeaders", null);
        _arc.MarkPermanent(httpResponseHeadersClass);
        _globals["HTTPResponseHeaders"] = Value.Class(httpResponseHeadersClass);

        // MultipartFormData
        var multipartFormDataClass = new TelsarenClass("MultipartFormData", null);
        _arc.MarkPermanent(multipartFormDataClass);
        _globals["MultipartFormData"] = Value.Class(multipartFormDataClass);

        // JSONItem
        var jsonItemClass = new TelsarenClass("JSONItem", null);
        _arc.MarkPermanent(jsonItemClass);
        _globals["JSONItem"] = Value.Class(jsonItemClass);

        // LLM namespace - provider-neutral LLM client types.
        DefinePermanentModule("LLM");
        // Abstract, with no fields or methods declared in this method.
        var llmClientClass = new TelsarenClass("LLMClient", null) { IsAbstract = true };
        _arc.MarkPermanent(llmClientClass);
        _globals["LLMClient"] = Value.Class(llmClientClass);
        // LLMConversation is concrete and raises Streamed. Its $client and $tools fields both
        // start as NothingValue.
        var llmConversationClass = new TelsarenClass("LLMConversation", null);
        llmConversationClass.DeclareEvent("Streamed");
        llmConversationClass.AddDeclaredField("$client", Value.NothingValue);
        llmConversationClass.AddDeclaredField("$tools", Value.NothingValue);
        _arc.MarkPermanent(llmConversationClass);
        _globals["LLMConversation"] = Value.Class(llmConversationClass);

        // Each name becomes an abstract class with no fields, marked permanent and bound under
        // that same name. Adding a string to this array adds another such class.
        foreach (var name in new[] { "LLMContentPart", "LLMResponse", "LLMStreamEvent", "LLMToolCall", "LLMToolResult", "LLMUsage", "LLMCapabilities", "LLMCapability" })
        {
            var cls = new TelsarenClass(name, null) { IsAbstract = true };
            _arc.MarkPermanent(cls);
            _globals[name] = Value.Class(cls);
        }
        // Unlike the eight classes from the loop, LLMMessage is not abstract.
        var llmMessageClass = new TelsarenClass("LLMMessage", null);
        _arc.MarkPermanent(llmMessageClass);
        _globals["LLMMessage"] = Value.Class(llmMessageClass);
        var llmRequestOptionsClass = new TelsarenClass("LLMRequestOptions", null);
        // The defaults are MaximumOutputTokens 8192 and MaximumToolRounds 8. ReasoningMode,
        // ReasoningEffort and ToolChoice start at Int 0, which is Default, Default and Auto in the
        // enums declared below. Those enums' zero members therefore carry the meaning these
        // defaults assume.
        llmRequestOptionsClass.AddDeclaredField("MaximumOutputTokens", Value.Int(8192));
        llmRequestOptionsClass.AddDeclaredField("ReasoningMode", Value.Int(0));
        llmRequestOptionsClass.AddDeclaredField("ReasoningEffort", Value.Int(0));
        llmRequestOptionsClass.AddDeclaredField("ExposeReasoningSummary", Value.Bool(false));
        llmRequestOptionsClass.AddDeclaredField("ToolChoice", Value.Int(0));
        llmRequestOptionsClass.AddDeclaredField("MaximumToolRounds", Value.Int(8));
        llmRequestOptionsClass.AddDeclaredField("ProviderOptions", Value.NothingValue);
        _arc.MarkPermanent(llmRequestOptionsClass);
        _globals["LLMRequestOptions"] = Value.Class(llmRequestOptionsClass);
        var llmToolDefinitionClass = new TelsarenClass("LLMToolDefinition", null);
        _arc.MarkPermanent(llmToolDefinitionClass);
        _globals["LLMToolDefinition"] = Value.Class(llmToolDefinitionClass);
        var llmToolClass = new TelsarenClass("LLMTool", null) { IsAbstract = true };
        _arc.MarkPermanent(llmToolClass);
        _globals["LLMTool"] = Value.Class(llmToolClass);
        // LLMException is built with new TelsarenClass plus InheritFrom(_runtimeExceptionClass)
        // instead of RuntimeExceptionMetadata.CreateClass. It is bound only as a global, not
        // stored in a VM field. Kind starts at 0, which is Provider in LLMErrorKind, and
        // RetryAfter starts at Value.DurationDefault.
        var llmExceptionClass = new TelsarenClass("LLMException", null);
        llmExceptionClass.InheritFrom(_runtimeExceptionClass);
        llmExceptionClass.AddDeclaredField("Kind", Value.Int(0));
        llmExceptionClass.AddDeclaredField("Provider", Value.Str(""));
        llmExceptionClass.AddDeclaredField("ProviderCode", Value.Str(""));
        llmExceptionClass.AddDeclaredField("StatusCode", Value.Int(0));
        llmExceptionClass.AddDeclaredField("RequestID", Value.Str(""));
        llmExceptionClass.AddDeclaredField("RetryAfter", Value.DurationDefault);
        _arc.MarkPermanent(llmExceptionClass);
        _globals["LLMException"] = Value.Class(llmExceptionClass);
        var llmMessageRoleClass = new TelsarenClass("LLMMessageRole", null) { IsAbstract = true, IsEnum = true };
        llmMessageRoleClass.AddDeclaredField("System", Value.Int(0));
        llmMessageRoleClass.AddDeclaredField("User", Value.Int(1));
        llmMessageRoleClass.AddDeclaredField("Assistant", Value.Int(2));
        llmMessageRoleClass.AddDeclaredField("Tool", Value.Int(3));
        _arc.MarkPermanent(llmMessageRoleClass);
        _globals["LLMMessageRole"] = Value.Class(llmMessageRoleClass);
        var llmContentKindClass = new TelsarenClass("LLMContentKind", null) { IsAbstract = true, IsEnum = true };
        llmContentKindClass.AddDeclaredField("Text", Value.Int(0));
        llmContentKindClass.AddDeclaredField("ReasoningSummary", Value.Int(1));
        llmContentKindClass.AddDeclaredField("Image", Value.Int(2));
        llmContentKindClass.AddDeclaredField("File", Value.Int(3));
        llmContentKindClass.AddDeclaredField("Unknown", Value.Int(4));
        _arc.MarkPermanent(llmContentKindClass);
        _globals["LLMContentKind"] = Value.Class(llmContentKindClass);
        var llmSupportClass = new TelsarenClass("LLMSupport", null) { IsAbstract = true, IsEnum = true };
        llmSupportClass.AddDeclaredField("Unknown", Value.Int(0));
        llmSupportClass.AddDeclaredField("Supported", Value.Int(1));
        llmSupportClass.AddDeclaredField("Unsupported", Value.Int(2));
        _arc.MarkPermanent(llmSupportClass);
        _globals["LLMSupport"] = Value.Class(llmSupportClass);
        var llmFinishReasonClass = new TelsarenClass("LLMFinishReason", null) { IsAbstract = true, IsEnum = true };
        llmFinishReasonClass.AddDeclaredField("Stop", Value.Int(0));
        llmFinishReasonClass.AddDeclaredField("ToolCalls", Value.Int(1));
        llmFinishReasonClass.AddDeclaredField("Length", Value.Int(2));
        llmFinishReasonClass.AddDeclaredField("ContentFiltered", Value.Int(3));
        llmFinishReasonClass.AddDeclaredField("Safety", Value.Int(4));
        llmFinishReasonClass.AddDeclaredField("InvalidToolCall", Value.Int(5));
        llmFinishReasonClass.AddDeclaredField("Unknown", Value.Int(6));
        _arc.MarkPermanent(llmFinishReasonClass);
        _globals["LLMFinishReason"] = Value.Class(llmFinishReasonClass);
        var llmReasoningModeClass = new TelsarenClass("LLMReasoningMode", null) { IsAbstract = true, IsEnum = true };
        llmReasoningModeClass.AddDeclaredField("Default", Value.Int(0));
        llmReasoningModeClass.AddDeclaredField("Disabled", Value.Int(1));
        llmReasoningModeClass.AddDeclaredField("Enabled", Value.Int(2));
        _arc.MarkPermanent(llmReasoningModeClass);
        _globals["LLMReasoningMode"] = Value.Class(llmReasoningModeClass);
        var llmReasoningEffortClass = new TelsarenClass("LLMReasoningEffort", null) { IsAbstract = true, IsEnum = true };
        llmReasoningEffortClass.AddDeclaredField("Default", Value.Int(0));
        llmReasoningEffortClass.AddDeclaredField("Low", Value.Int(1));
        llmReasoningEffortClass.AddDeclaredField("Medium", Value.Int(2));
        llmReasoningEffortClass.AddDeclaredField("High", Value.Int(3));
        _arc.MarkPermanent(llmReasoningEffortClass);
        _globals["LLMReasoningEffort"] = Value.Class(llmReasoningEffortClass);
        var llmToolChoiceClass = new TelsarenClass("LLMToolChoice", null) { IsAbstract = true, IsEnum = true };
        llmToolChoiceClass.AddDeclaredField("Auto", Value.Int(0));
        llmToolChoiceClass.AddDeclaredField("None", Value.Int(1));
        llmToolChoiceClass.AddDeclaredField("Required", Value.Int(2));
        _arc.MarkPermanent(llmToolChoiceClass);
        _globals["LLMToolChoice"] = Value.Class(llmToolChoiceClass);
        var llmErrorKindClass = new TelsarenClass("LLMErrorKind", null) { IsAbstract = true, IsEnum = true };
        // Each tuple pairs a member name (Item1) with its Int value (Item2). The ten members get 0
        // through 9 in list order.
        foreach (var item in new[] { ("Provider", 0), ("Authentication", 1), ("RateLimit", 2), ("Timeout", 3), ("Cancelled", 4), ("Transport", 5), ("Protocol", 6), ("InvalidRequest", 7), ("UnsupportedCapability", 8), ("Persistence", 9) })
        { llmErrorKindClass.AddDeclaredField(item.Item1, Value.Int(item.Item2)); }
        _arc.MarkPermanent(llmErrorKindClass);
        _globals["LLMErrorKind"] = Value.Class(llmErrorKindClass);
        var llmStreamEventKindClass = new TelsarenClass("LLMStreamEventKind", null) { IsAbstract = true, IsEnum = true };
        llmStreamEventKindClass.AddDeclaredField("Text", Value.Int(0));
        llmStreamEventKindClass.AddDeclaredField("Reasoning", Value.Int(1));
        llmStreamEventKindClass.AddDeclaredField("ToolCall", Value.Int(2));
        llmStreamEventKindClass.AddDeclaredField("Usage", Value.Int(3));
        llmStreamEventKindClass.AddDeclaredField("Completed", Value.Int(4));
        _arc.MarkPermanent(llmStreamEventKindClass);
        _globals["LLMStreamEventKind"] = Value.Class(llmStreamEventKindClass);

        // XMLNode — single XML element handle.
        var xmlNodeClass = new TelsarenClass("XMLNode", null);
        _arc.MarkPermanent(xmlNodeClass);
        _globals["XMLNode"] = Value.Class(xmlNodeClass);

        // HTMLDocument — root of the HTML AST.
        var htmlDocumentClass = new TelsarenClass("HTMLDocument", null);
        _arc.MarkPermanent(htmlDocumentClass);
        _globals["HTMLDocument"] = Value.Class(htmlDocumentClass);

        // HTMLElement — single HTML element handle.
        var htmlElementClass = new TelsarenClass("HTMLElement", null);
        _arc.MarkPermanent(htmlElementClass);
        _globals["HTMLElement"] = Value.Class(htmlElementClass);

        // Locale — abstract class holding an identifier.
        var localeClass = new TelsarenClass("Locale", null) { IsAbstract = true };
        localeClass.AddDeclaredField("$identifier", Value.Str(""));
        _arc.MarkPermanent(localeClass);
        _globals["Locale"] = Value.Class(localeClass);

        // URL — abstract class holding an immutable native value.
        var urlClass = new TelsarenClass("URL", null) { IsAbstract = true, IsImmutableNativeValue = true };
        _arc.MarkPermanent(urlClass);
        _globals["URL"] = Value.Class(urlClass);

        // TimeZone — abstract class holding an identifier.
        var timeZoneClass = new TelsarenClass("TimeZone", null) { IsAbstract = true };
        timeZoneClass.AddDeclaredField("$identifier", Value.Str(""));
        _arc.MarkPermanent(timeZoneClass);
        _globals["TimeZone"] = Value.Class(timeZoneClass);

        // Currency, Decimal, Duration — runtime-special sentinel classes conforming to Comparable.
        DefineCurrencySentinel(comparableClass);
        DefineDecimalSentinel(comparableClass);
        DefineDurationSentinel(comparableClass);

        // Vector2 + Matrix — value types backed by a class with declared fields.
        var vector2Class = new TelsarenClass("Vector2", null);
        vector2Class.AddDeclaredField("X", Value.Dbl(0.0));
        vector2Class.AddDeclaredField("Y", Value.Dbl(0.0));
        _arc.MarkPermanent(vector2Class);
        _globals["Vector2"] = Value.Class(vector2Class);

        var matrixClass = new TelsarenClass("Matrix", null);
        matrixClass.AddDeclaredField("M00", Value.Dbl(0.0));
        matrixClass.AddDeclaredField("M01", Value.Dbl(0.0));
        matrixClass.AddDeclaredField("M10", Value.Dbl(0.0));
        matrixClass.AddDeclaredField("M11", Value.Dbl(0.0));
        _arc.MarkPermanent(matrixClass);
        _globals["Matrix"] = Value.Class(matrixClass);

        // SocketError enum — TCP/UDP/WebSocket failure categories.
        var socketErrorClass = new TelsarenClass("SocketError", null) { IsAbstract = true, IsEnum = true };
        socketErrorClass.AddDeclaredField("ConnectionFailed", Value.Int(0));
        socketErrorClass.AddDeclaredField("ConnectionRefused", Value.Int(1));
        socketErrorClass.AddDeclaredField("ConnectionReset", Value.Int(2));
        socketErrorClass.AddDeclaredField("Timeout", Value.Int(3));
        socketErrorClass.AddDeclaredField("DNSResolutionFailed", Value.Int(4));
        socketErrorClass.AddDeclaredField("SSLError", Value.Int(5));
        socketErrorClass.AddDeclaredField("AddressInUse", Value.Int(6));
        socketErrorClass.AddDeclaredField("NotConnected", Value.Int(7));
        socketErrorClass.AddDeclaredField("AlreadyConnected", Value.Int(8));
        socketErrorClass.AddDeclaredField("SocketClosed", Value.Int(9));
        socketErrorClass.AddDeclaredField("InvalidAddress", Value.Int(10));
        socketErrorClass.AddDeclaredField("WebSocketError", Value.Int(11));
        _arc.MarkPermanent(socketErrorClass);
        _globals["SocketError"] = Value.Class(socketErrorClass);

        // SocketException — subclass of RuntimeException so catch sites can match it.
        _socketExceptionClass = RuntimeExceptionMetadata.CreateClass("SocketException", _runtimeExceptionClass);
        _arc.MarkPermanent(_socketExceptionClass);
        _globals["SocketException"] = Value.Class(_socketExceptionClass);

        // TCPClient — outbound TCP connection.
        var tcpClientClass = new TelsarenClass("TCPClient", null);
        tcpClientClass.AddDeclaredField("UseTLS", Value.Bool(false));
        tcpClientClass.AddDeclaredField("ValidateCertificate", Value.Bool(true));
        tcpClientClass.AddDeclaredField("Timeout", Value.Duration(30L * TimeSpan.TicksPerSecond));
        tcpClientClass.DeclareEvent("Closed");
        _arc.MarkPermanent(tcpClientClass);
        _globals["TCPClient"] = Value.Class(tcpClientClass);

        // TCPServer — listen-and-accept.
        var tcpServerClass = new TelsarenClass("TCPServer", null);
        // TCPServer starts with Port 0 and a MaxConnections of 100.
        tcpServerClass.AddDeclaredField("Port", Value.Int(0));
        tcpServerClass.AddDeclaredField("MaxConnections", Value.Int(100));
        tcpServerClass.DeclareEvent("Error");
        _arc.MarkPermanent(tcpServerClass);
        _globals["TCPServer"] = Value.Class(tcpServerClass);

        // UDPSocket — connectionless datagram endpoint.
        var udpSocketClass = new TelsarenClass("UDPSocket", null);
        udpSocketClass.AddDeclaredField("Port", Value.Int(0));
        udpSocketClass.AddDeclaredField("Timeout", Value.Duration(30L * TimeSpan.TicksPerSecond));
        udpSocketClass.AddDeclaredField("BroadcastEnabled", Value.Bool(false));
        _arc.MarkPermanent(udpSocketClass);
        _globals["UDPSocket"] = Value.Class(udpSocketClass);

        // WebSocket — bidirectional ws:// / wss:// connection.
        var websocketClass = new TelsarenClass("WebSocket", null);
        websocketClass.AddDeclaredField("ValidateCertificate", Value.Bool(true));
        websocketClass.AddDeclaredField("Timeout", Value.Duration(30L * TimeSpan.TicksPerSecond));
        websocketClass.DeclareEvent("Closed");
        _arc.MarkPermanent(websocketClass);
        _globals["WebSocket"] = Value.Class(websocketClass);

        // Datagram — value type delivered by UDPSocket.
        var datagramClass = new TelsarenClass("Datagram", null);
        _arc.MarkPermanent(datagramClass);
        _globals["Datagram"] = Value.Class(datagramClass);

        // SerialError — native serial transport result categories.
        var serialErrorClass = new TelsarenClass("SerialError", null) { IsAbstract = true, IsEnum = true };
        serialErrorClass.AddDeclaredField("Unknown", Value.Int(0));
        serialErrorClass.AddDeclaredField("PortNotFound", Value.Int(1));
        serialErrorClass.AddDeclaredField("AccessDenied", Value.Int(2));
        serialErrorClass.AddDeclaredField("PortBusy", Value.Int(3));
        serialErrorClass.AddDeclaredField("AlreadyOpen", Value.Int(4));
        serialErrorClass.AddDeclaredField("NotOpen", Value.Int(5));
        serialErrorClass.AddDeclaredField("InvalidConfiguration", Value.Int(6));
        serialErrorClass.AddDeclaredField("Busy", Value.Int(7));
        serialErrorClass.AddDeclaredField("Timeout", Value.Int(8));
        serialErrorClass.AddDeclaredField("Cancelled", Value.Int(9));
        serialErrorClass.AddDeclaredField("Disconnected", Value.Int(10));
        serialErrorClass.AddDeclaredField("ReadFailed", Value.Int(11));
        serialErrorClass.AddDeclaredField("WriteFailed", Value.Int(12));
        serialErrorClass.AddDeclaredField("BufferOverflow", Value.Int(13));
        serialErrorClass.AddDeclaredField("Framing", Value.Int(14));
        serialErrorClass.AddDeclaredField("Parity", Value.Int(15));
        serialErrorClass.AddDeclaredField("Overrun", Value.Int(16));
        serialErrorClass.AddDeclaredField("BreakCondition", Value.Int(17));
        serialErrorClass.AddDeclaredField("BackendUnavailable", Value.Int(18));
        _arc.MarkPermanent(serialErrorClass);
        _globals["SerialError"] = Value.Class(serialErrorClass);

        var serialParityClass = new TelsarenClass("SerialParity", null) { IsAbstract = true, IsEnum = true };
        serialParityClass.AddDeclaredField("None", Value.Int(0));
        serialParityClass.AddDeclaredField("Odd", Value.Int(1));
        serialParityClass.AddDeclaredField("Even", Value.Int(2));
        serialParityClass.AddDeclaredField("Mark", Value.Int(3));
        serialParityClass.AddDeclaredField("Space", Value.Int(4));
        _arc.MarkPermanent(serialParityClass);
        _globals["SerialParity"] = Value.Class(serialParityClass);

        var serialStopBitsClass = new TelsarenClass("SerialStopBits", null) { IsAbstract = true, IsEnum = true };
        serialStopBitsClass.AddDeclaredField("One", Value.Int(0));
        serialStopBitsClass.AddDeclaredField("OnePointFive", Value.Int(1));
        serialStopBitsClass.AddDeclaredField("Two", Value.Int(2));
        _arc.MarkPermanent(serialStopBitsClass);
        _globals["SerialStopBits"] = Value.Class(serialStopBitsClass);

        var serialFlowControlClass = new TelsarenClass("SerialFlowControl", null) { IsAbstract = true, IsEnum = true };
        serialFlowControlClass.AddDeclaredField("None", Value.Int(0));
        serialFlowControlClass.AddDeclaredField("XOnXOff", Value.Int(1));
        serialFlowControlClass.AddDeclaredField("RequestToSend", Value.Int(2));
        serialFlowControlClass.AddDeclaredField("RequestToSendXOnXOff", Value.Int(3));
        _arc.MarkPermanent(serialFlowControlClass);
        _globals["SerialFlowControl"] = Value.Class(serialFlowControlClass);

        var serialLineStateClass = new TelsarenClass("SerialLineState", null) { IsAbstract = true, IsEnum = true };
        serialLineStateClass.AddDeclaredField("ClearToSend", Value.Int(0));
        serialLineStateClass.AddDeclaredField("DataSetReady", Value.Int(1));
        serialLineStateClass.AddDeclaredField("DataCarrierDetect", Value.Int(2));
        serialLineStateClass.AddDeclaredField("RingIndicator", Value.Int(3));
        serialLineStateClass.AddDeclaredField("Break", Value.Int(4));
        _arc.MarkPermanent(serialLineStateClass);
        _globals["SerialLineState"] = Value.Class(serialLineStateClass);

        // The variable is named serialTransportKindClass, but scripts see the class and global as
        // "SerialTransport".
        var serialTransportKindClass = new TelsarenClass("SerialTransport", null) { IsAbstract = true, IsEnum = true };
        serialTransportKindClass.AddDeclaredField("Unknown", Value.Int(0));
        serialTransportKindClass.AddDeclaredField("BuiltIn", Value.Int(1));
        serialTransportKindClass.AddDeclaredField("USB", Value.Int(2));
        serialTransportKindClass.AddDeclaredField("Bluetooth", Value.Int(3));
        _arc.MarkPermanent(serialTransportKindClass);
        _globals["SerialTransport"] = Value.Class(serialTransportKindClass);

        _serialExceptionClass = RuntimeExceptionMetadata.CreateClass("SerialException", _runtimeExceptionClass);
        _arc.MarkPermanent(_serialExceptionClass);
        _globals["SerialException"] = Value.Class(_serialExceptionClass);

        var serialDeviceClass = new TelsarenClass("SerialDevice", null) { IsAbstract = true };
        _arc.MarkPermanent(serialDeviceClass);
        _globals["SerialDevice"] = Value.Class(serialDeviceClass);

        // Defaults are 9600 baud and 8 data bits, with Parity 0 (None), StopBits 0 (One),
        // FlowControl 0 (None) and Encoding 0 (UTF8), plus NewLine "\n". InputBufferSize is 64 ×
        // 1024 = 65,536. The enum-like fields are plain Ints tied to the numbering of
        // SerialParity, SerialStopBits, SerialFlowControl and TextEncoding.
        var serialConnectionClass = new TelsarenClass("SerialConnection", null);
        serialConnectionClass.AddDeclaredField("BaudRate", Value.Int(9600));
        serialConnectionClass.AddDeclaredField("DataBits", Value.Int(8));
        serialConnectionClass.AddDeclaredField("Parity", Value.Int(0));
        serialConnectionClass.AddDeclaredField("StopBits", Value.Int(0));
        serialConnectionClass.AddDeclaredField("FlowControl", Value.Int(0));
        serialConnectionClass.AddDeclaredField("Encoding", Value.Int(0));
        serialConnectionClass.AddDeclaredField("NewLine", Value.Str("\n"));
        // Both timeouts default to a Duration of long.MaxValue ticks, the largest value a long
        // holds, rather than a set number of seconds.
        serialConnectionClass.AddDeclaredField("ReadTimeout", Value.Duration(long.MaxValue));
        serialConnectionClass.AddDeclaredField("WriteTimeout", Value.Duration(long.MaxValue));
        serialConnectionClass.AddDeclaredField("InputBufferSize", Value.Int(64 * 1024));
        serialConnectionClass.DeclareEvent("DataAvailable");
        serialConnectionClass.DeclareEvent("LineStateChanged");
        serialConnectionClass.DeclareEvent("Error");
        serialConnectionClass.DeclareEvent("Closed");
        _arc.MarkPermanent(serialConnectionClass);
        _globals["SerialConnection"] = Value.Class(serialConnectionClass);

        // Random — reference class with internal seed field.
        var randomClass = new TelsarenClass("Random", null);
        // $seed starts at Int 0.
        randomClass.AddDeclaredField("$seed", Value.Int(0));
        _arc.MarkPermanent(randomClass);
        _globals["Random"] = Value.Class(randomClass);

        // Timer — with Tick event
        var timerClass = new TelsarenClass("Timer", null);
        // TimeSpan.TicksPerSecond is 10,000,000 ticks, which is one second.
        timerClass.AddDeclaredField("Interval", Value.Duration(TimeSpan.TicksPerSecond)); // 1s default
        timerClass.DeclareEvent("Tick");
        _arc.MarkPermanent(timerClass);
        _globals["Timer"] = Value.Class(timerClass);

        // CommandLineParser
        var commandLineParserClass = new TelsarenClass("CommandLineParser", null);
        commandLineParserClass.AddDeclaredField("AppVersion", Value.Str(""));
        _arc.MarkPermanent(commandLineParserClass);
        _globals["CommandLineParser"] = Value.Class(commandLineParserClass);

        // MemoryBlock
        var memoryBlockClass = new TelsarenClass("MemoryBlock", null);
        // MemoryBlock and BinaryStream both default LittleEndian to true.
        memoryBlockClass.AddDeclaredField("LittleEndian", Value.Bool(true));
        _arc.MarkPermanent(memoryBlockClass);
        _globals["MemoryBlock"] = Value.Class(memoryBlockClass);

        // Shell — event-driven subprocess executor.
        var shellClass = new TelsarenClass("Shell", null);
        // Timeout is long.MaxValue ticks, like SerialConnection's timeouts, and WorkingDirectory
        // starts as "". The loop declares the three events in array order.
        shellClass.AddDeclaredField("Timeout", Value.Duration(long.MaxValue));
        shellClass.AddDeclaredField("WorkingDirectory", Value.Str(""));
        foreach (var ev in new[] { "DataAvailable", "ErrorAvailable", "Completed" }) shellClass.DeclareEvent(ev);
        _arc.MarkPermanent(shellClass);
        _globals["Shell"] = Value.Class(shellClass);
        _shellExceptionClass = RuntimeExceptionMetadata.CreateClass("ShellException", _runtimeExceptionClass);
        _arc.MarkPermanent(_shellExceptionClass);
        _globals["ShellException"] = Value.Class(_shellExceptionClass);

        // BinaryStream
        var binaryStreamClass = new TelsarenClass("BinaryStream", null);
        binaryStreamClass.AddDeclaredField("LittleEndian", Value.Bool(true));
        _arc.MarkPermanent(binaryStreamClass);
        _globals["BinaryStream"] = Value.Class(binaryStreamClass);

        // BZip2Reader — native class (no fields)
        var bz2ReaderClass = new TelsarenClass("BZip2Reader", null);
        _arc.MarkPermanent(bz2ReaderClass);
        _globals["BZip2Reader"] = Value.Class(bz2ReaderClass);

        // TextStream
        var textStreamClass = new TelsarenClass("TextStream", null);
        textStreamClass.AddDeclaredField("Encoding", Value.Int(0)); // TextEncoding.UTF8
        _arc.MarkPermanent(textStreamClass);
        _globals["TextStream"] = Value.Class(textStreamClass);

        // Database interface
        var databaseClass = new TelsarenClass("Database", null) { IsAbstract = true, IsInterface = true };
        foreach (var method in new[] { "Connect/", "Close/", "$get_IsConnected/", "$get_Timeout/", "$set_Timeout/Integer", "SelectSQL/String", "ExecuteSQL/String", "Prepare/String", "BeginTransaction/", "CommitTransaction/", "RollbackTransaction/", "$get_LastRowID/", "$get_Changes/", "$get_TotalChanges/", "TableExists/String", "Tables/", "TableColumns/String" })
            databaseClass.AbstractMethods.Add(method);
        _arc.MarkPermanent(databaseClass);
        _globals["Database"] = Value.Class(databaseClass);

        // Concrete SQL database classes, each with a Timeout field.
        var sqliteDbClass = new TelsarenClass("SQLiteDatabase", null);
        // Each concrete database class lists Database in its Interfaces and declares its own
        // Timeout field. Here it is 5 × 10,000,000 = 50,000,000 ticks, against 150,000,000 ticks
        // (15 seconds) for the other four. This class alone also declares WriteAheadLogging, off
        // by default.
        sqliteDbClass.Interfaces.Add(databaseClass);
        sqliteDbClass.AddDeclaredField("Timeout", Value.Duration(5L * TimeSpan.TicksPerSecond));
        sqliteDbClass.AddDeclaredField("WriteAheadLogging", Value.Bool(false));
        _arc.MarkPermanent(sqliteDbClass);
        _globals["SQLiteDatabase"] = Value.Class(sqliteDbClass);

        var mysqlDbClass = new TelsarenClass("MySQLDatabase", null);
        mysqlDbClass.Interfaces.Add(databaseClass);
        mysqlDbClass.AddDeclaredField("Timeout", Value.Duration(15L * TimeSpan.TicksPerSecond));
        _arc.MarkPermanent(mysqlDbClass);
        _globals["MySQLDatabase"] = Value.Class(mysqlDbClass);

        var pgsqlDbClass = new TelsarenClass("PostgreSQLDatabase", null);
        pgsqlDbClass.Interfaces.Add(databaseClass);
        pgsqlDbClass.AddDeclaredField("Timeout", Value.Duration(15L * TimeSpan.TicksPerSecond));
        _arc.MarkPermanent(pgsqlDbClass);
        _globals["PostgreSQLDatabase"] = Value.Class(pgsqlDbClass);

        // PostgreSQLNotificationListener — events for notifications and errors.
        var pgListenerClass = new TelsarenClass("PostgreSQLNotificationListener", null);
        pgListenerClass.AddDeclaredField("Timeout", Value.Duration(15L * TimeSpan.TicksPerSecond));
        pgListenerClass.DeclareEvent("NotificationReceived");
        pgListenerClass.DeclareEvent("Error");
        _arc.MarkPermanent(pgListenerClass);
        _globals["PostgreSQLNotificationListener"] = Value.Class(pgListenerClass);

        var mssqlDbClass = new TelsarenClass("SQLServerDatabase", null);
        mssqlDbClass.Interfaces.Add(databaseClass);
        mssqlDbClass.AddDeclaredField("Timeout", Value.Duration(15L * TimeSpan.TicksPerSecond));
        _arc.MarkPermanent(mssqlDbClass);
        _globals["SQLServerDatabase"] = Value.Class(mssqlDbClass);

        var odbcDbClass = new TelsarenClass("ODBCDatabase", null);
        odbcDbClass.Interfaces.Add(databaseClass);
        odbcDbClass.AddDeclaredField("Timeout", Value.Duration(15L * TimeSpan.TicksPerSecond));
        _arc.MarkPermanent(odbcDbClass);
        _globals["ODBCDatabase"] = Value.Class(odbcDbClass);

        // RecordSet, DatabaseColumn, DatabaseColumnType, DatabaseRow, PreparedStatement.
        var recordSetClass = new TelsarenClass("RecordSet", null);
        _arc.MarkPermanent(recordSetClass);
        _globals["RecordSet"] = Value.Class(recordSetClass);

        var databaseColumnClass = new TelsarenClass("DatabaseColumn", null);
        _arc.MarkPermanent(databaseColumnClass);
        _globals["DatabaseColumn"] = Value.Class(databaseColumnClass);

        // Numbered from Unknown = 0 through Blob = 7.
        var databaseColumnTypeClass = new TelsarenClass("DatabaseColumnType", null) { IsAbstract = true, IsEnum = true };
        databaseColumnTypeClass.AddDeclaredField("Unknown", Value.Int(0));
        databaseColumnTypeClass.AddDeclaredField("Boolean", Value.Int(1));
        databaseColumnTypeClass.AddDeclaredField("Integer", Value.Int(2));
        databaseColumnTypeClass.AddDeclaredField("Double", Value.Int(3));
        databaseColumnTypeClass.AddDeclaredField("Decimal", Value.Int(4));
        databaseColumnTypeClass.AddDeclaredField("String", Value.Int(5));
        databaseColumnTypeClass.AddDeclaredField("DateTime", Value.Int(6));
        databaseColumnTypeClass.AddDeclaredField("Blob", Value.Int(7));
        _arc.MarkPermanent(databaseColumnTypeClass);
        _globals["DatabaseColumnType"] = Value.Class(databaseColumnTypeClass);

        var databaseRowClass = new TelsarenClass("DatabaseRow", null);
        _arc.MarkPermanent(databaseRowClass);
        _globals["DatabaseRow"] = Value.Class(databaseRowClass);

        var preparedStatementClass = new TelsarenClass("PreparedStatement", null);
        // $connection starts as NothingValue.
        preparedStatementClass.AddDeclaredField("$connection", Value.NothingValue);
        _arc.MarkPermanent(preparedStatementClass);
        _globals["PreparedStatement"] = Value.Class(preparedStatementClass);

        // DatabaseException — subclass of RuntimeException so catch sites can match it.
        _databaseExceptionClass = RuntimeExceptionMetadata.CreateClass("DatabaseException", _runtimeExceptionClass);
        _arc.MarkPermanent(_databaseExceptionClass);
        _globals["DatabaseException"] = Value.Class(_databaseExceptionClass);

        // RegEx — regular expression object
        var regExClass = new TelsarenClass("RegEx", null);
        _arc.MarkPermanent(regExClass);
        _globals["RegEx"] = Value.Class(regExClass);

        // RegExMatch
        var regExMatchClass = new TelsarenClass("RegExMatch", null);
        _arc.MarkPermanent(regExMatchClass);
        _globals["RegExMatch"] = Value.Class(regExMatchClass);

        // RegExGroup
        var regExGroupClass = new TelsarenClass("RegExGroup", null);
        _arc.MarkPermanent(regExGroupClass);
        _globals["RegExGroup"] = Value.Class(regExGroupClass);

        // RegExOptions namespace
        DefinePermanentModule("RegExOptions");

        // RegExException — subclass of RuntimeException for compile/match errors
        _regExExceptionClass = RuntimeExceptionMetadata.CreateClass("RegExException", _runtimeExceptionClass);
        _arc.MarkPermanent(_regExExceptionClass);
        _globals["RegExException"] = Value.Class(_regExExceptionClass);

        // Concurrency.
        _taskClass = new TelsarenClass("Task", null);
        _arc.MarkPermanent(_taskClass);
        _globals["Task"] = Value.Class(_taskClass);

        // TaskStatus starts with Running = 0. In WorkerJobStatus below, Queued takes 0 and Running
        // is 1, so the two numberings differ.
        var taskStatusClass = new TelsarenClass("TaskStatus", null) { IsAbstract = true, IsEnum = true };
        taskStatusClass.AddDeclaredField("Running", Value.Int(0));
        taskStatusClass.AddDeclaredField("Completed", Value.Int(1));
        taskStatusClass.AddDeclaredField("Faulted", Value.Int(2));
        taskStatusClass.AddDeclaredField("Cancelled", Value.Int(3));
        _arc.MarkPermanent(taskStatusClass);
        _globals["TaskStatus"] = Value.Class(taskStatusClass);

        var workerMessageClass = new TelsarenClass("WorkerMessage", null);
        _arc.MarkPermanent(workerMessageClass);
        _globals["WorkerMessage"] = Value.Class(workerMessageClass);

        var workerPoolClass = new TelsarenClass("WorkerPool", null);
        _arc.MarkPermanent(workerPoolClass);
        _globals["WorkerPool"] = Value.Class(workerPoolClass);

        // WorkerProject is abstract and stored in _workerProjectClass. It is the only class in
        // this method whose defaults are frozen, with FreezeFieldDefaults called after its three
        // fields are declared.
        _workerProjectClass = new TelsarenClass("WorkerProject", null) { IsAbstract = true };
        _workerProjectClass.AddDeclaredField("$projectId", Value.Str(""));
        _workerProjectClass.AddDeclaredField("$name", Value.Str(""));
        _workerProjectClass.AddDeclaredField("$identifier", Value.Str(""));
        _workerProjectClass.FreezeFieldDefaults();
        _arc.MarkPermanent(_workerProjectClass);
        _globals["WorkerProject"] = Value.Class(_workerProjectClass);

        // Abstract, kept in _workersClass, and declares no fields.
        _workersClass = new TelsarenClass("Workers", null) { IsAbstract = true };
        _arc.MarkPermanent(_workersClass);
        _globals["Workers"] = Value.Class(_workersClass);

        // ---- Worker builtins ----
        var workerJobClass = new TelsarenClass("WorkerJob", null);
        // $completion starts as NothingValue, and the class raises Progress.
        workerJobClass.AddDeclaredField("$completion", Value.NothingValue);
        workerJobClass.DeclareEvent("Progress");
        _arc.MarkPermanent(workerJobClass);
        _globals["WorkerJob"] = Value.Class(workerJobClass);

        var workerJobContextClass = new TelsarenClass("WorkerJobContext", null);
        _arc.MarkPermanent(workerJobContextClass);
        _globals["WorkerJobContext"] = Value.Class(workerJobContextClass);

        // Runs from Idle = 0 up to High = 4, so a larger value means a higher priority.
        var workerPriorityClass = new TelsarenClass("WorkerPriority", null) { IsAbstract = true, IsEnum = true };
        workerPriorityClass.AddDeclaredField("Idle", Value.Int(0));
        workerPriorityClass.AddDeclaredField("BelowNormal", Value.Int(1));
        workerPriorityClass.AddDeclaredField("Normal", Value.Int(2));
        workerPriorityClass.AddDeclaredField("AboveNormal", Value.Int(3));
        workerPriorityClass.AddDeclaredField("High", Value.Int(4));
        _arc.MarkPermanent(workerPriorityClass);
        _globals["WorkerPriority"] = Value.Class(workerPriorityClass);

        var workerJobStatusClass = new TelsarenClass("WorkerJobStatus", null) { IsAbstract = true, IsEnum = true };
        workerJobStatusClass.AddDeclaredField("Queued", Value.Int(0));
        workerJobStatusClass.AddDeclaredField("Running", Value.Int(1));
        workerJobStatusClass.AddDeclaredField("Succeeded", Value.Int(2));
        workerJobStatusClass.AddDeclaredField("Failed", Value.Int(3));
        workerJobStatusClass.AddDeclaredField("Cancelled", Value.Int(4));
        _arc.MarkPermanent(workerJobStatusClass);
        _globals["WorkerJobStatus"] = Value.Class(workerJobStatusClass);

        // ---- Cancellation + sync primitives ----
        var cancellationSourceClass = new TelsarenClass("CancellationTokenSource", null);
        _arc.MarkPermanent(cancellationSourceClass);
        _globals["CancellationTokenSource"] = Value.Class(cancellationSourceClass);

        var cancellationTokenClass = new TelsarenClass("CancellationToken", null);
        _arc.MarkPermanent(cancellationTokenClass);
        _globals["CancellationToken"] = Value.Class(cancellationTokenClass);

        var criticalSectionClass = new TelsarenClass("CriticalSection", null);
        _arc.MarkPermanent(criticalSectionClass);
        _globals["CriticalSection"] = Value.Class(criticalSectionClass);

        var semaphoreClass = new TelsarenClass("Semaphore", null);
        _arc.MarkPermanent(semaphoreClass);
        _globals["Semaphore"] = Value.Class(semaphoreClass);

        // TaskCancelledException — subclass of RuntimeException.
        _taskCancelledExceptionClass = RuntimeExceptionMetadata.CreateClass("TaskCancelledException", _runtimeExceptionClass);
        _arc.MarkPermanent(_taskCancelledExceptionClass);
        _globals["TaskCancelledException"] = Value.Class(_taskCancelledExceptionClass);

        // AggregateException — subclass of Exception.
        _aggregateExceptionClass = RuntimeExceptionMetadata.CreateClass("AggregateException", _exceptionClass);
        _arc.MarkPermanent(_aggregateExceptionClass);
        _globals["AggregateException"] = Value.Class(_aggregateExceptionClass);

        // Worker exceptions — RuntimeException subclasses that catch sites can match.
        var workerExceptionBase = DefineRuntimeExceptionSubclass("WorkerException", null);
        workerExceptionBase.AddDeclaredField("WorkerName", Value.Str(""));
        workerExceptionBase.AddDeclaredField("ProcessId", Value.Int(0));
        workerExceptionBase.AddDeclaredField("JobId", Value.Str(""));
        workerExceptionBase.AddDeclaredField("Attempt", Value.Int(0));
        workerExceptionBase.AddDeclaredField("ExitCode", Value.Int(0));
        // All seven worker exception subclasses pass workerExceptionBase as their base, forming
        // one family under WorkerException.
        DefineRuntimeExceptionSubclass("WorkerConfigurationError", workerExceptionBase);
        DefineRuntimeExceptionSubclass("WorkerQueueFullError", workerExceptionBase);
        DefineRuntimeExceptionSubclass("WorkerStartError", workerExceptionBase);
        DefineRuntimeExceptionSubclass("WorkerProtocolError", workerExceptionBase);
        DefineRuntimeExceptionSubclass("WorkerCrashedError", workerExceptionBase);
        // WorkerRemoteError is the only worker subclass that adds a field of its own,
        // RemoteExceptionType, which defaults to "".
        var remoteErrorClass = DefineRuntimeExceptionSubclass("WorkerRemoteError", workerExceptionBase);
        remoteErrorClass.AddDeclaredField("RemoteExceptionType", Value.Str(""));
        DefineRuntimeExceptionSubclass("WorkerCancelledError", workerExceptionBase);
    }
}
