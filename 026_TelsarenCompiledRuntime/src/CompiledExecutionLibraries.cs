/*
 * Registers the built-in classes of the file, archive and database libraries, each marked active,
 * with declared fields and default values. Three containers are abstract modules, so the
 * construction paths reject them. Enums are abstract classes flagged IsEnum whose fields carry
 * integer values, and several options classes default to a value from those enums. Database is an
 * abstract interface listing method signatures as "Name/ParameterTypes", with $get_ and $set_
 * names for property accessors. The concrete database classes add that interface and a default
 * Timeout.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution
{
    private void RegisterFileLibraryClasses()
    {
        // Being abstract modules, these three cannot be instantiated through ConstructOwned or the
        // generic constructors.
        foreach (string container in new[] { "SpecialFolder", "Zip", "SevenZip" })
        {
            RegisterClass(new TelsarenClass(container) { IsAbstract = true, IsModule = true }, active: true);
        }

        // Volume keeps its drive name in a $-prefixed declared field that starts empty.
        TelsarenClass volume = new("Volume");
        volume.AddDeclaredField("$driveName", Value.Str(""));
        RegisterClass(volume, active: true);

        // The compression enum maps Fastest to 0, Optimal to 1, SmallestSize to 2 and
        // NoCompression to 3.
        TelsarenClass compression = new("ZipCompression") { IsAbstract = true, IsEnum = true };
        compression.AddDeclaredField("Fastest", Value.Int(0));
        compression.AddDeclaredField("Optimal", Value.Int(1));
        compression.AddDeclaredField("SmallestSize", Value.Int(2));
        compression.AddDeclaredField("NoCompression", Value.Int(3));
        RegisterClass(compression, active: true);
        TelsarenClass createOptions = new("ZipCreateOptions");
        createOptions.AddDeclaredField("IncludeBaseFolder", Value.Bool(false));
        createOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        // The default 1 matches Optimal in ZipCompression; the entry and folder options below use
        // the same default.
        createOptions.AddDeclaredField("Compression", Value.Int(1));
        RegisterClass(createOptions, active: true);

        TelsarenClass writerOptions = new("ZipWriterOptions");
        writerOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        RegisterClass(writerOptions, active: true);

        TelsarenClass entryOptions = new("ZipEntryOptions");
        entryOptions.AddDeclaredField("Compression", Value.Int(1));
        RegisterClass(entryOptions, active: true);

        TelsarenClass folderOptions = new("ZipFolderOptions");
        folderOptions.AddDeclaredField("Compression", Value.Int(1));
        // ExcludedPaths starts as Nothing rather than an empty collection.
        folderOptions.AddDeclaredField("ExcludedPaths", Value.NothingValue);
        RegisterClass(folderOptions, active: true);

        TelsarenClass extractOptions = new("ZipExtractOptions");
        extractOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        // Extraction defaults to creating the destination folder but not overwriting existing
        // files.
        extractOptions.AddDeclaredField("CreateDestinationFolder", Value.Bool(true));
        RegisterClass(extractOptions, active: true);

        // ZipEntry is abstract, so script cannot construct it directly; its fields are $-prefixed
        // and start at empty, false, zero or DateTimeDefault.
        TelsarenClass entry = new("ZipEntry") { IsAbstract = true };
        entry.AddDeclaredField("$path", Value.Str(""));
        entry.AddDeclaredField("$name", Value.Str(""));
        entry.AddDeclaredField("$isFolder", Value.Bool(false));
        entry.AddDeclaredField("$compressedSize", Value.Int(0));
        entry.AddDeclaredField("$uncompressedSize", Value.Int(0));
        entry.AddDeclaredField("$modifiedAt", Value.DateTimeDefault);
        RegisterClass(entry, active: true);
        // ZipWriter declares no fields of its own.
        RegisterClass(new TelsarenClass("ZipWriter"), active: true);

        // LZMA is 0 and LZMA2 is 1 here.
        TelsarenClass sevenCompressionMethod = new("SevenZipCompressionMethod") { IsAbstract = true, IsEnum = true };
        sevenCompressionMethod.AddDeclaredField("LZMA", Value.Int(0));
        sevenCompressionMethod.AddDeclaredField("LZMA2", Value.Int(1));
        RegisterClass(sevenCompressionMethod, active: true);
        TelsarenClass sevenCreateOptions = new("SevenZipCreateOptions");
        sevenCreateOptions.AddDeclaredField("IncludeBaseFolder", Value.Bool(false));
        sevenCreateOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        // The default 1 matches LZMA2, and header compression is on by default;
        // SevenZipWriterOptions below uses the same defaults.
        sevenCreateOptions.AddDeclaredField("CompressionMethod", Value.Int(1));
        sevenCreateOptions.AddDeclaredField("CompressHeader", Value.Bool(true));
        RegisterClass(sevenCreateOptions, active: true);

        TelsarenClass sevenWriterOptions = new("SevenZipWriterOptions");
        sevenWriterOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        sevenWriterOptions.AddDeclaredField("CompressionMethod", Value.Int(1));
        sevenWriterOptions.AddDeclaredField("CompressHeader", Value.Bool(true));
        RegisterClass(sevenWriterOptions, active: true);

        TelsarenClass sevenFolderOptions = new("SevenZipFolderOptions");
        // Unlike ZipFolderOptions, the 7-Zip folder options declare no Compression field, only
        // ExcludedPaths.
        sevenFolderOptions.AddDeclaredField("ExcludedPaths", Value.NothingValue);
        RegisterClass(sevenFolderOptions, active: true);

        TelsarenClass sevenExtractOptions = new("SevenZipExtractOptions");
        sevenExtractOptions.AddDeclaredField("Overwrite", Value.Bool(false));
        sevenExtractOptions.AddDeclaredField("CreateDestinationFolder", Value.Bool(true));
        // Extract options add a Password field to the Overwrite and CreateDestinationFolder
        // defaults used for Zip.
        sevenExtractOptions.AddDeclaredField("Password", Value.Str(""));
        RegisterClass(sevenExtractOptions, active: true);

        TelsarenClass sevenReadOptions = new("SevenZipReadOptions");
        sevenReadOptions.AddDeclaredField("Password", Value.Str(""));
        RegisterClass(sevenReadOptions, active: true);

        // SevenZipEntry mirrors ZipEntry and adds $isEncrypted and $isSolid flags, both false by
        // default.
        TelsarenClass sevenEntry = new("SevenZipEntry") { IsAbstract = true };
        sevenEntry.AddDeclaredField("$path", Value.Str(""));
        sevenEntry.AddDeclaredField("$name", Value.Str(""));
        sevenEntry.AddDeclaredField("$isFolder", Value.Bool(false));
        sevenEntry.AddDeclaredField("$compressedSize", Value.Int(0));
        sevenEntry.AddDeclaredField("$uncompressedSize", Value.Int(0));
        sevenEntry.AddDeclaredField("$modifiedAt", Value.DateTimeDefault);
        sevenEntry.AddDeclaredField("$isEncrypted", Value.Bool(false));
        sevenEntry.AddDeclaredField("$isSolid", Value.Bool(false));
        RegisterClass(sevenEntry, active: true);
        RegisterClass(new TelsarenClass("SevenZipWriter"), active: true);

        TelsarenClass binaryStream = new("BinaryStream");
        // Binary streams default to little-endian byte order.
        binaryStream.AddDeclaredField("LittleEndian", Value.Bool(true));
        RegisterClass(binaryStream, active: true);
        // BZip2Reader is registered with no declared fields.
        RegisterClass(new TelsarenClass("BZip2Reader"), active: true);
        TelsarenClass textStream = new("TextStream");
        textStream.AddDeclaredField("Encoding", Value.Int(0));
        RegisterClass(textStream, active: true);
    }

    private void RegisterDatabaseLibraryClasses()
    {
        // Each abstract entry is a runtime name in "Name/ParameterTypes" form:
        // "TableExists/String" takes one String, "Connect/" takes none, and "$set_Timeout/Integer"
        // is the Timeout setter taking an Integer.
        TelsarenClass database = new("Database") { IsAbstract = true, IsInterface = true };
        database.AbstractMethods.Add("Connect/");
        database.AbstractMethods.Add("Close/");
        database.AbstractMethods.Add("$get_IsConnected/");
        database.AbstractMethods.Add("$get_Timeout/");
        database.AbstractMethods.Add("$set_Timeout/Integer");
        database.AbstractMethods.Add("SelectSQL/String");
        database.AbstractMethods.Add("ExecuteSQL/String");
        database.AbstractMethods.Add("Prepare/String");
        database.AbstractMethods.Add("BeginTransaction/");
        database.AbstractMethods.Add("CommitTransaction/");
        database.AbstractMethods.Add("RollbackTransaction/");
        database.AbstractMethods.Add("$get_LastRowID/");
        database.AbstractMethods.Add("$get_Changes/");
        database.AbstractMethods.Add("$get_TotalChanges/");
        database.AbstractMethods.Add("TableExists/String");
        database.AbstractMethods.Add("Tables/");
        database.AbstractMethods.Add("TableColumns/String");
        RegisterClass(database, active: true);

        TelsarenClass sqlite = new("SQLiteDatabase");
        sqlite.Interfaces.Add(database);
        // SQLite declares a smaller default Timeout (50_000_000) than the other database classes
        // (150_000_000) and is the only one with a WriteAheadLogging field, which defaults to
        // false.
        sqlite.AddDeclaredField("Timeout", Value.Duration(50_000_000));
        sqlite.AddDeclaredField("WriteAheadLogging", Value.Bool(false));
        RegisterClass(sqlite, active: true);
        TelsarenClass mysql = new("MySQLDatabase");
        mysql.Interfaces.Add(database);
        mysql.AddDeclaredField("Timeout", Value.Duration(150_000_000));
        RegisterClass(mysql, active: true);
        TelsarenClass postgres = new("PostgreSQLDatabase");
        postgres.Interfaces.Add(database);
        postgres.AddDeclaredField("Timeout", Value.Duration(150_000_000));
        RegisterClass(postgres, active: true);
        // The notification listener does not add the Database interface; it carries its own
        // Timeout and declares the NotificationReceived and Error events.
        TelsarenClass listener = new("PostgreSQLNotificationListener");
        listener.AddDeclaredField("Timeout", Value.Duration(150_000_000));
        listener.DeclareEvent("NotificationReceived");
        listener.DeclareEvent("Error");
        RegisterClass(listener, active: true);
        TelsarenClass sqlServer = new("SQLServerDatabase");
        sqlServer.Interfaces.Add(database);
        sqlServer.AddDeclaredField("Timeout", Value.Duration(150_000_000));
        RegisterClass(sqlServer, active: true);
        TelsarenClass odbc = new("ODBCDatabase");
        odbc.Interfaces.Add(database);
        odbc.AddDeclaredField("Timeout", Value.Duration(150_000_000));
        RegisterClass(odbc, active: true);

        // RecordSet and DatabaseColumn are registered with no declared fields.
        RegisterClass(new TelsarenClass("RecordSet"), active: true);
        RegisterClass(new TelsarenClass("DatabaseColumn"), active: true);
        // Column types run from Unknown at 0 through Boolean, Integer, Double, Decimal, String and
        // DateTime to Blob at 7.
        TelsarenClass columnType = new("DatabaseColumnType") { IsAbstract = true, IsEnum = true };
        columnType.AddDeclaredField("Unknown", Value.Int(0));
        columnType.AddDeclaredField("Boolean", Value.Int(1));
        columnType.AddDeclaredField("Integer", Value.Int(2));
        columnType.AddDeclaredField("Double", Value.Int(3));
        columnType.AddDeclaredField("Decimal", Value.Int(4));
        columnType.AddDeclaredField("String", Value.Int(5));
        columnType.AddDeclaredField("DateTime", Value.Int(6));
        columnType.AddDeclaredField("Blob", Value.Int(7));
        RegisterClass(columnType, active: true);
        // DatabaseRow is registered with no declared fields.
        RegisterClass(new TelsarenClass("DatabaseRow"), active: true);
        TelsarenClass prepared = new("PreparedStatement");
        // A prepared statement's $connection field starts as Nothing.
        prepared.AddDeclaredField("$connection", Value.NothingValue);
        RegisterClass(prepared, active: true);
    }
}
