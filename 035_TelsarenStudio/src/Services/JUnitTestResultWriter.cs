/*
 * Builds a JUnit-style XML report from a test run summary and writes it to disk so the target file
 * is replaced in a single move. WriteAtomicAsync counts outcomes into the suite attributes, then
 * turns each result into a testcase element with an optional skipped, failure or error child and
 * its captured output, passing every string through XmlSafe. The document goes to a uniquely named
 * temporary file beside the target, which is then moved over the target or deleted if anything
 * fails first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Testing;
namespace Telsaren.Studio.Services;
public static class JUnitTestResultWriter
{
    public static async Task WriteAtomicAsync(string path,string projectName,TestRunSummary summary,CancellationToken cancellationToken=default)
    {
        // Failed counts as a failure; Error, Cancelled and TimedOut count as errors; Skipped and
        // NotRun count as skipped. The switch below must use the same grouping so the
        // totals match the child elements.
        var tests=summary.Results.Count; var failures=summary.Results.Count(result=>result.Status==TestResultStatus.Failed); var errors=summary.Results.Count(result=>result.Status is TestResultStatus.Error or TestResultStatus.Cancelled or TestResultStatus.TimedOut); var skipped=summary.Results.Count(result=>result.Status is TestResultStatus.Skipped or TestResultStatus.NotRun);
        var suite=new XElement("testsuite",new XAttribute("name",XmlSafe(projectName)),new XAttribute("tests",tests),new XAttribute("failures",failures),new XAttribute("errors",errors),new XAttribute("skipped",skipped),new XAttribute("time",Seconds(summary.Duration)));
        foreach(var result in summary.Results)
        {
            // The display name is split at its last dot, so "Math.Add" becomes classname "Math"
            // and name "Add"; with no dot, or a dot at index 0, the classname falls back to the
            // project name and the whole display name is kept.
            var separator=result.DisplayName.LastIndexOf('.');
            var element=new XElement("testcase",new XAttribute("classname",XmlSafe(separator>0?result.DisplayName[..separator]:projectName)),new XAttribute("name",XmlSafe(separator>0?result.DisplayName[(separator+1)..]:result.DisplayName)),new XAttribute("time",Seconds(result.Duration)));
            switch(result.Status)
            {
                // The skip message prefers the skip reason, then the exception message, then a
                // fixed text.
                case TestResultStatus.Skipped or TestResultStatus.NotRun: element.Add(new XElement("skipped",new XAttribute("message",XmlSafe(result.SkipReason??result.Exception?.Message??"Skipped"))));break;
                case TestResultStatus.Failed: element.Add(new XElement("failure",new XAttribute("type",XmlSafe(result.Failure?.Kind??"AssertionFailure")),new XAttribute("message",XmlSafe(result.Failure?.UserMessage??result.Failure?.Difference??"Assertion failed")),new XCData(XmlSafe(RenderDetails(result)))));break;
                case TestResultStatus.Error or TestResultStatus.Cancelled or TestResultStatus.TimedOut: element.Add(new XElement("error",new XAttribute("type",XmlSafe(result.Exception?.Type??result.Status.ToString())),new XAttribute("message",XmlSafe(result.Exception?.Message??result.Status.ToString())),new XCData(XmlSafe(RenderDetails(result)))));break;
            }
            // Chunks of any kind other than StandardError go to system-out, and a null Output
            // counts as no output; an empty stream adds no element below.
            var stdout=string.Concat((result.Output??Array.Empty<TestOutputChunk>()).Where(chunk=>chunk.Kind!=TestOutputKind.StandardError).Select(chunk=>chunk.Text)); var stderr=string.Concat((result.Output??Array.Empty<TestOutputChunk>()).Where(chunk=>chunk.Kind==TestOutputKind.StandardError).Select(chunk=>chunk.Text));
            if(stdout.Length>0)element.Add(new XElement("system-out",new XCData(XmlSafe(stdout)))); if(stderr.Length>0)element.Add(new XElement("system-err",new XCData(XmlSafe(stderr))));
            suite.Add(element);
        }
        var document=new XDocument(new XElement("testsuites",suite));
        // The random suffix keeps concurrent writers from sharing a temporary file, and placing it
        // next to the target keeps the move inside one directory.
        var fullPath=Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!); var temporary=fullPath+".tmp-"+Guid.NewGuid().ToString("N");
        // The writer and stream are disposed before the move so the file is flushed and closed;
        // after a successful move the temporary no longer exists, so the finally block only
        // deletes leftovers.
        try{await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous))await using(var writer=XmlWriter.Create(stream,new XmlWriterSettings{Async=true,Encoding=new UTF8Encoding(false),Indent=true})){await document.WriteToAsync(writer,cancellationToken);await writer.FlushAsync();}File.Move(temporary,fullPath,overwrite:true);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Durations use six decimals and the invariant culture, so 1.5 seconds is always written
    /// "1.500000".
    /// </summary>
    private static string Seconds(TimeSpan value)=>value.TotalSeconds.ToString("0.000000",CultureInfo.InvariantCulture); private static string RenderDetails(TestResult result){using var writer=new StringWriter(CultureInfo.InvariantCulture);TestResultRenderer.WriteFailure(writer,result);return writer.ToString();}
    private static string XmlSafe(string value){var text=new StringBuilder(value.Length);foreach(var rune in value.EnumerateRunes()){var code=rune.Value;if(code is 0x9 or 0xA or 0xD or (>=0x20 and <=0xD7FF) or (>=0xE000 and <=0xFFFD) or (>=0x10000 and <=0x10FFFF))text.Append(rune.ToString());else text.Append('\uFFFD');}return text.ToString().Replace("]]>","]] >",StringComparison.Ordinal);}
}
