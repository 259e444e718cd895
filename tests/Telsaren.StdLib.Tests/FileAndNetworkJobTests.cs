/*
 * Exercises the file, archive, TCP, serial and localisation classes against real resources: a
 * temporary folder per test, a loopback listener and a socat pseudo-terminal pair. xUnit creates a
 * new instance for each test, so the field initialiser gives each test its own folder and Dispose
 * removes it. Paths go into the script text through Quoted so they arrive as string literals. The
 * C# side then checks what the script left on disk or sent over the wire.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Telsaren.StdLib.Tests;

public sealed class FileAndNetworkJobTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-stdlib-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Quoted(string name) => "\"" + Path.Combine(_folder, name) + "\"";

    [Fact]
    public void FileWrittenAndReadBack()
    {
        Assert.Equal("first line|second line", StdLibProgramme.Output($"""
            Var f As New FileSystemItem({Quoted("note.txt")})
            f.WriteAllText("first line")
            f.AppendText("|second line")
            Print(f.ReadAllText())
            """));
        // Reading the file from C# confirms that the text reached the disk.
        Assert.Equal("first line|second line", File.ReadAllText(Path.Combine(_folder, "note.txt")));
    }

    [Fact]
    public void ArchivePackedAndUnpacked()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "source", "inner"));
        File.WriteAllText(Path.Combine(_folder, "source", "inner", "a.txt"), "packed text");
        // Only the first printed line is compared, which is the entry path with a forward slash.
        // The extracted file's text is then read from disk and appended.
        Assert.Equal("inner/a.txt packed text", StdLibProgramme.Output($"""
            Var archive As New FileSystemItem({Quoted("out.zip")})
            Zip.Create(New FileSystemItem({Quoted("source")}), archive)
            For Each entry As ZipEntry In Zip.Entries(archive)
              Print(entry.Path)
            Next
            Zip.Extract(archive, New FileSystemItem({Quoted("unpacked")}))
            """).Split('\n')[0] + " " + File.ReadAllText(Path.Combine(_folder, "unpacked", "inner", "a.txt")));
    }

    [Fact]
    public void SevenZipFileAddedUnderItsName()
    {
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "seven");
        Assert.Equal("a.txt", StdLibProgramme.Output($"""
            Var writer As New SevenZipWriter(New FileSystemItem({Quoted("out.7z")}))
            writer.AddFile(New FileSystemItem({Quoted("a.txt")}))
            writer.Close()
            For Each entry As SevenZipEntry In SevenZip.Entries(New FileSystemItem({Quoted("out.7z")}))
              Print(entry.Path)
            Next
            """));
    }

    [Fact]
    public void ExtractionRefusesEntriesOutsideTheDestination()
    {
        var archivePath = Path.Combine(_folder, "evil.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(archivePath, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))
                writer.Write("x");
        var (result, _, vm) = StdLibProgramme.Run($"""
            Zip.Extract(New FileSystemItem({Quoted("evil.zip")}), New FileSystemItem({Quoted("dest")}))
            """);
        Assert.NotEqual(Telsaren.VM.InterpretResult.Ok, result);
        Assert.Contains("outside the destination", vm.LastError?.Message);
        // This confirms that nothing was written in the folder above dest before the error was
        // raised.
        Assert.False(File.Exists(Path.Combine(_folder, "escaped.txt")));
    }

    [Fact]
    public void TcpExchangeOnLocalhost()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint and
        // placed in the script.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The server accepts one client, reads one line and writes it back with an echo: prefix
        // and a newline, which the script's ReadLineAsync needs in order to finish.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            var line = await reader.ReadLineAsync();
            var reply = Encoding.UTF8.GetBytes($"echo:{line}\n");
            await stream.WriteAsync(reply);
        });
        Assert.Equal("echo:ping", StdLibProgramme.Output($"""
            Async Sub Exchange()
              Var client As New TCPClient()
              Await client.ConnectAsync("127.0.0.1", {port})
              Await client.WriteLineAsync("ping")
              Print(Await client.ReadLineAsync())
              client.Close()
            End Sub
            Exchange()
            """));
        // The wait is bounded at ten seconds, and its result is not checked.
        server.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>A pseudo-terminal pair from socat stands in for a serial device and its peer.</summary>
    [Fact]
    public void SerialPortOnAPseudoTerminalPair()
    {
        var a = Path.Combine(_folder, "ttyA");
        var b = Path.Combine(_folder, "ttyB");
        // socat links two raw pseudo-terminals with echo off, at ttyA and ttyB in the temporary
        // folder. The script uses one end and the test reads the other.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}")
        {
            RedirectStandardError = true
        })!;
        try
        {
            // Polls up to 50 times at 100 ms each, five seconds in all, for socat to create both
            // links.
            for (var i = 0; i < 50 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(100);
            using var peer = new FileStream(b, FileMode.Open, FileAccess.ReadWrite);
            // The reader collects bytes up to the first newline or the end of the stream, so it
            // returns once WriteLine's line arrives.
            var read = Task.Run(() =>
            {
                var line = new StringBuilder();
                for (int c; (c = peer.ReadByte()) >= 0 && c != '\n';) line.Append((char)c);
                return line.ToString();
            });
            StdLibProgramme.Output($"""
                Var port As New SerialConnection("{a}")
                port.BaudRate = 115200
                port.Open()
                port.WriteLine("hello serial")
                port.Flush()
                port.Close()
                """);
            // If nothing arrives within ten seconds the test fails instead of blocking.
            Assert.True(read.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("hello serial", read.Result);
        }
        finally
        {
            // socat is killed even when an assertion fails, which closes both pseudo-terminals.
            socat.Kill();
        }
    }

    [Fact]
    public void LocalisedStringWithTokenAndFallback()
    {
        var provider = LocalisationResourceProvider.FromTables("en-GB",
        [
            new LocalisationTable("en-GB", new Dictionary<string, string> { ["greeting"] = "Hello", ["bye"] = "Goodbye" }),
            new LocalisationTable("fr", new Dictionary<string, string> { ["greeting"] = "Bonjour" })
        ]);
        // fr-CA has no table of its own, and the fr table answers for greeting.
        Assert.Equal("Bonjour", provider.Localise("greeting", "fr-CA", null));
        // The fr table has no bye, so the lookup continues to the en-GB table.
        Assert.Equal("Goodbye", provider.Localise("bye", "fr-CA", null));
        // A key that no table holds comes back as the key itself.
        Assert.Equal("missing.key", provider.Localise("missing.key", "fr", null));
        // The same provider, set on the VM, serves Localise in a script, and here that call
        // resolves to the en-GB text.
        Assert.Equal("Hello", StdLibProgramme.Output("Print(Localise(\"greeting\"))",
            vm => vm.LocalisationProvider = provider));
    }

    [Fact]
    public void TokenValuesReplaceOnlyNamedTokens()
        => Assert.Equal("Hi Ada, {unknown} {", LocaleMethods.ApplyTokenValues("Hi {name}, {unknown} {",
            new Dictionary<string, string> { ["name"] = "Ada" }));
}
