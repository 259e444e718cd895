/*
 * Runs scripts against a local HTTP server from ProviderStandIn to test the LLM classes. Other
 * library members are tested against temporary files, a PATH-shadowing xdg-open script and a socat
 * pseudo-terminal pair. Each test instance owns a temporary folder, made by the field initialiser
 * and deleted in Dispose, and Quoted turns a name in that folder into a script string literal.
 * Client maps a provider name to the script expression that builds that provider's LLMClient
 * against the server's base URL, so one test body serves every provider. Results are checked
 * through printed output and, in one test, through the requests the server recorded.
 */
using System.Diagnostics;
using System.Text;
using LlmProviderStandIn;

namespace Telsaren.StdLib.Tests;

/// <summary>
/// The LLM types against the provider stand-in, the library members that had no native behind
/// them, a caught exception subtype's members and a task failure nothing awaited.
/// </summary>
public sealed class LlmAndLibraryMemberTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-library-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Quoted(string name) => "\"" + Path.Combine(_folder, name) + "\"";

    /// <summary>
    /// Each provider gets the path its client expects under the base URL: /v1 for both OpenAI
    /// forms, /v1beta for Gemini and nothing extra for Anthropic. The compatible form takes no key,
    /// and any unknown name falls through to Gemini.
    /// </summary>
    private static string Client(string provider, string baseUrl) => provider switch
    {
        "openai" => $"LLM.OpenAI(\"gpt-test\", \"key\", \"{baseUrl}/v1\")",
        "openai-compatible" => $"LLM.OpenAICompatible(\"local-model\", \"{baseUrl}/v1\")",
        "anthropic" => $"LLM.Anthropic(\"claude-test\", \"key\", \"{baseUrl}\")",
        _ => $"LLM.Gemini(\"gemini-test\", \"key\", \"{baseUrl}/v1beta\")",
    };

    [Theory]
    [InlineData("openai")]
    [InlineData("openai-compatible")]
    [InlineData("anthropic")]
    [InlineData("gemini")]
    public void ReplyTextFromEachProvider(string provider)
    {
        // The server is started inside the test and disposed at its end, so each test sees only
        // its own requests.
        using var standIn = ProviderStandIn.Start();
        // The $$ raw string keeps single braces in the script literal, and {{ }} marks the C#
        // values inserted into it.
        Assert.Equal("You said: what is the time", StdLibProgramme.Output($$"""
            Async Sub Ask()
              Var client As LLMClient = {{Client(provider, standIn.BaseUrl)}}
              Var messages() As LLMMessage = [LLMMessage.User("what is the time")]
              Var reply As LLMResponse = Await client.GenerateAsync(messages)
              Print(reply.Text)
            End Sub
            Ask()
            """));
    }

    [Fact]
    public void ConversationKeepsItsHistoryOverTwoTurns()
    {
        using var standIn = ProviderStandIn.Start();
        // Count reaches 4: two user turns and two replies. The handler sets streamed only on a
        // Completed event, so "streamed" shows that at least one stream finished.
        Assert.Equal("You said: first|You said: second|4|streamed", StdLibProgramme.Output($$"""
            Var streamed As Boolean = False
            Sub OnStreamed(e As LLMStreamEvent)
              If e.Kind = LLMStreamEventKind.Completed Then streamed = True
            End Sub
            Async Sub Talk()
              Var chat As New LLMConversation({{Client("anthropic", standIn.BaseUrl)}})
              AddHandler chat.Streamed, AddressOf OnStreamed
              Var first As LLMResponse = Await chat.SendAsync("first")
              Var second As LLMResponse = Await chat.SendAsync("second")
              Print(first.Text + "|" + second.Text + "|" + chat.Messages.Count.ToString("0") + "|" + If(streamed, "streamed", "silent"))
            End Sub
            Talk()
            """));
        // The last recorded request is the second turn. Its messages are the first text, the first
        // reply and the new text, three entries in all, and the first of them contains "first".
        var second = standIn.Requests[^1]["messages"]!.AsArray();
        Assert.Equal(3, second.Count);
        Assert.Contains("first", second[0]!.ToJsonString());
    }

    [Fact]
    public void OfferedToolIsCalledWithItsArgumentsAndAnswered()
    {
        using var standIn = ProviderStandIn.Start();
        // The first line requires the call to be named weather with arguments {}, and
        // IsAwaitingToolResults to be True until ContinueAsync sends the result.
        Assert.Equal("weather {} True|The tool returned: sunny", StdLibProgramme.Output($$"""
            Async Sub Talk()
              Var chat As New LLMConversation({{Client("openai", standIn.BaseUrl)}})
              chat.AddTool(New LLMToolDefinition("weather", "Gives the weather", Nothing))
              Var asked As LLMResponse = Await chat.SendAsync("Paris")
              Var call As LLMToolCall = asked.ToolCalls[0]
              Print(call.Name + " " + call.Arguments.ToString() + " " + If(chat.IsAwaitingToolResults, "True", "False") + "|")
              Var results() As LLMToolResult = [LLMToolResult.Succeeded(call, "sunny")]
              Var answered As LLMResponse = Await chat.ContinueAsync(results)
              Print(answered.Text)
            End Sub
            Talk()
            """).Replace("\n", ""));
    }

    [Fact]
    public void AutomaticToolRunsItsExecuteAsync()
    {
        using var standIn = ProviderStandIn.Start();
        // Lookup overrides ExecuteAsync, and AddAutomaticTool lets the conversation run it during
        // a single SendAsync. The printed text is the server's reply to that tool result.
        Assert.Equal("The tool returned: looked up serendipity", StdLibProgramme.Output($$"""
            Class Lookup Inherits LLMTool
              Constructor()
                Super.Constructor(New LLMToolDefinition("lookup", "Looks a word up", Nothing))
              End Constructor
              Async Function ExecuteAsync(call As LLMToolCall, token As CancellationToken) As String
                Return "looked up serendipity"
              End Function
            End Class
            Async Sub Talk()
              Var chat As New LLMConversation({{Client("gemini", standIn.BaseUrl)}})
              chat.AddAutomaticTool(New Lookup())
              Var done As LLMResponse = Await chat.SendAsync("serendipity")
              Print(done.Text)
            End Sub
            Talk()
            """));
    }

    /// <summary>
    /// The Try wraps only the LLM.Anthropic call, so the empty key is refused when the client is
    /// made.
    /// </summary>
    [Fact]
    public void EmptyApiKeyIsAnLLMException()
        => Assert.Equal("Authentication", StdLibProgramme.Output("""
            Try
              Var client As LLMClient = LLM.Anthropic("claude-test", "", "http://127.0.0.1:1")
            Catch ex As LLMException
              If ex.Kind = LLMErrorKind.Authentication Then Print("Authentication")
            End Try
            """));

    /// <summary>
    /// Reading index 3 of a one-item array raises IndexOutOfRangeException, and only the word "out"
    /// in its message is checked.
    /// </summary>
    [Fact]
    public void CaughtExceptionSubtypeHasItsMessage()
        => Assert.Equal("bad value|out", StdLibProgramme.Output("""
            Try
              Throw New InvalidArgumentException("bad value")
            Catch ex As InvalidArgumentException
              Print(ex.Message + "|")
            End Try
            Try
              Var items() As Integer = [1]
              Print(items[3])
            Catch ex As IndexOutOfRangeException
              If ex.Message.Contains("out") Then Print("out")
            End Try
            """).Replace("\n", ""));

    /// <summary>
    /// Run calls Fail without Await and returns 0 at once. The exception thrown after the 5 ms
    /// delay then reaches the app's UnobservedTaskException event.
    /// </summary>
    [Fact]
    public void TaskFailureNothingAwaitedReachesUnobservedTaskException()
        => Assert.Equal("unobserved: lost", StdLibProgramme.Output("""
            Class App Inherits CommandLineApplication
              Event Run(args() As String) As Integer
                Fail()
                Return 0
              End Event
              Event UnobservedTaskException(error As RuntimeException)
                Print("unobserved: " + error.Message)
              End Event
              Async Sub Fail()
                Await Task.Delay(5.Milliseconds())
                Throw New InvalidArgumentException("lost")
              End Sub
            End Class
            """));

    /// <summary>
    /// The first part writes, appends and reads in Latin-1, so é and ö come back intact. Trim
    /// removes the line ending that AppendLine adds before the separator.
    /// </summary>
    [Fact]
    public void FileTextInAnEncodingAndAsync()
        => Assert.Equal("héllo wörld!|async text", StdLibProgramme.Output($$"""
            Var f As New FileSystemItem({{Quoted("latin.txt")}})
            f.WriteAllText("héllo", TextEncoding.Latin1)
            f.AppendText(" wörld", TextEncoding.Latin1)
            f.AppendLine("!", TextEncoding.Latin1)
            Print(f.ReadAllText(TextEncoding.Latin1).Trim() + "|")
            Async Sub Go()
              Await FileSystemItem.WriteAllTextAsync({{Quoted("async.txt")}}, "async text")
              Var text As String = Await FileSystemItem.ReadAllTextAsync({{Quoted("async.txt")}})
              Print(text)
            End Sub
            Go()
            """).Replace("\n", ""));

    /// <summary>A stand-in xdg-open on the PATH records the folder it is asked to open.</summary>
    [Fact]
    public void RevealOpensTheFolderHoldingTheItem()
    {
        var bin = Directory.CreateDirectory(Path.Combine(_folder, "bin")).FullName;
        var record = Path.Combine(_folder, "opened.txt");
        // The shell script writes its first argument to opened.txt, which shows the path Reveal
        // passed to it.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {record}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(_folder, "docs"));
        File.WriteAllText(Path.Combine(_folder, "docs", "note.txt"), "x");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin ahead of the existing PATH makes this script the one that is found. The
        // change applies to the whole process until finally restores the old value.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            StdLibProgramme.Output($"New FileSystemItem({Quoted("docs/note.txt")}).Reveal()");
            // Polls up to 50 times at 100 ms for the record file before reading it.
            for (var i = 0; i < 50 && !File.Exists(record); i++) Thread.Sleep(100);
            // Reveal on docs/note.txt opens the parent folder docs, not the file.
            Assert.Equal(Path.Combine(_folder, "docs"), File.ReadAllText(record).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>A pseudo-terminal pair from socat stands in for a serial device and its peer.</summary>
    [Fact]
    public void SerialAsyncOpenWriteReadAndDrain()
    {
        var a = Path.Combine(_folder, "ttyA");
        var b = Path.Combine(_folder, "ttyB");
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}")
        {
            RedirectStandardError = true
        })!;
        try
        {
            for (var i = 0; i < 50 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(100);
            using var peer = new FileStream(b, FileMode.Open, FileAccess.ReadWrite);
            // The peer reads exactly 4 bytes, looping because Read can return fewer, and then
            // answers with the 5 bytes of pong!.
            var echo = Task.Run(() =>
            {
                var received = new byte[4];
                for (var read = 0; read < 4;) read += peer.Read(received, read, 4 - read);
                peer.Write(Encoding.ASCII.GetBytes("pong!"));
                peer.Flush();
                return Encoding.ASCII.GetString(received);
            });
            // The 4 bytes of ping go into a file so that the script can send them as a
            // MemoryBlock.
            File.WriteAllBytes(Path.Combine(_folder, "ping.bin"), "ping"u8.ToArray());
            // ReadExactAsync(4) takes pong and leaves the ! for ReadBytesAsync(10), which returns
            // the single byte available, so the line reads pong|1.
            Assert.Equal("pong|1", StdLibProgramme.Output($$"""
                Async Sub Talk()
                  Var port As New SerialConnection("{{a}}")
                  Await port.OpenAsync()
                  Await port.WriteBytesAsync(New FileSystemItem({{Quoted("ping.bin")}}).ReadAllBytes())
                  Await port.DrainAsync()
                  Var reply As String = Await port.ReadExactAsync(4)
                  Var rest As MemoryBlock = Await port.ReadBytesAsync(10)
                  Print(reply + "|" + rest.Size.ToString("0"))
                  port.Close()
                End Sub
                Talk()
                """));
            // The peer must have received exactly ping.
            Assert.True(echo.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("ping", echo.Result);
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public void BlobColumnReadAsBytes()
    {
        // X'0102FF' is an SQLite blob literal. BytesValue is written to the file unchanged and
        // checked as the bytes 1, 2, 255.
        StdLibProgramme.Output($$"""
            Var db As New SQLiteDatabase()
            db.Connect()
            db.ExecuteSQL("CREATE TABLE t (data BLOB)")
            db.ExecuteSQL("INSERT INTO t (data) VALUES (X'0102FF')")
            New FileSystemItem({{Quoted("blob.bin")}}).WriteAllBytes(db.SelectSQL("SELECT data FROM t").Column("data").BytesValue)
            """);
        Assert.Equal([1, 2, 255], File.ReadAllBytes(Path.Combine(_folder, "blob.bin")));
    }

    /// <summary>
    /// MaxScale prints 28 and One prints 1. The second part is the SHA-256 HMAC of abc under the
    /// key "key" as lowercase hex. ThrowSite names the method that threw, Boom.
    /// </summary>
    [Fact]
    public void SharedConstantsAndThrowSite()
        => Assert.Equal("28 1|9c196e32dc0175f86f4b1cb89289d6619de6bee699e4c378e68309ed97a1a6ab|True|Boom", StdLibProgramme.Output("""
            Print(Decimal.MaxScale.ToString("0") + " " + Decimal.One.ToString("0") + "|")
            Print(Crypto.HMAC("key", "abc", HashAlgorithm.SHA256) + "|")
            Print(If(Barcode.ToMemoryBlock("ABC123", BarcodeFormat.Code128).Size > 0, "True", "False") + "|")
            Sub Boom()
              Throw New RuntimeException("boom")
            End Sub
            Try
              Boom()
            Catch ex As RuntimeException
              Print(ex.ThrowSite.Name)
            End Try
            """).Replace("\n", ""));
}
