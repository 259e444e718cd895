/*
 * Optional standard library features as bit flags; each single feature is a distinct power of two,
 * so flags combine with |, for example SQLite | Http is 2 + 16 = 18.
 */
namespace Telsaren.Studio.Services;

[Flags]
internal enum StdLibFeature
{
    None = 0,
    Database = 1,
    SQLite = 2,
    MySQL = 4,
    PostgreSQL = 2048,
    SQLServer = 8192,
    HtmlViewer = 16384,
    Serial = 32768,
    ODBC = 65536,
    Html = 131072,
    Video = 262144,
    Speech = 524288,
    Url = 1048576,
    BZip2 = 2097152,
    Audio = 8,
    Http = 16,
    Json = 32,
    Xml = 64,
    Regex = 128,
    Crypto = 256,
    Shell = 512,
    Sockets = 1024,
    SevenZip = 4096,
    /// <summary>
    /// AllOptional covers every single flag except ODBC and Video.
    /// </summary>
    AllOptional = Database | SQLite | MySQL | PostgreSQL | SQLServer | HtmlViewer | Serial | Html | Speech | Url | BZip2
        | Audio | Http | Json | Xml | Regex | Crypto | Shell | Sockets | SevenZip,
}
