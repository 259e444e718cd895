// Stand-in for the machine's print system (the `lp` command of CUPS) where none runs. It takes
// the options the printing bridge passes (-d destination, -n copies, then the files), keeps a copy
// of each document with a record of the job in a spool folder (TELSAREN_PRINT_SPOOL, or
// telsaren-print-spool under the temp folder), and answers as lp does.
using System.Text.Json;

var spool = Environment.GetEnvironmentVariable("TELSAREN_PRINT_SPOOL")
            ?? Path.Combine(Path.GetTempPath(), "telsaren-print-spool");
var destination = Environment.GetEnvironmentVariable("LPDEST") ?? Environment.GetEnvironmentVariable("PRINTER") ?? "default";
var copies = 1;
var files = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "-d" when i + 1 < args.Length:
            destination = args[++i];
            break;
        case "-n" when i + 1 < args.Length:
            if (!int.TryParse(args[++i], out copies) || copies < 1)
            {
                Console.Error.WriteLine($"lp: Error - copies must be 1 or more.");
                return 1;
            }
            break;
        default:
            if (args[i].StartsWith('-'))
            {
                Console.Error.WriteLine($"lp: Error - unknown option \"{args[i]}\".");
                return 1;
            }
            files.Add(args[i]);
            break;
    }
}
if (files.Count == 0)
{
    Console.Error.WriteLine("lp: Error - no files given.");
    return 1;
}
foreach (var file in files)
{
    if (!File.Exists(file))
    {
        Console.Error.WriteLine($"lp: Error - unable to access \"{file}\" - No such file or directory");
        return 1;
    }
}

Directory.CreateDirectory(spool);
var jobId = Directory.GetFiles(spool, "job-*.json").Length + 1;
var documents = new List<string>();
foreach (var file in files)
{
    var stored = Path.Combine(spool, $"job-{jobId}-{documents.Count + 1}{Path.GetExtension(file)}");
    File.Copy(file, stored, overwrite: true);
    documents.Add(stored);
}
File.WriteAllText(Path.Combine(spool, $"job-{jobId}.json"), JsonSerializer.Serialize(new
{
    Id = $"{destination}-{jobId}",
    Destination = destination,
    Copies = copies,
    Files = files.Select(Path.GetFullPath).ToArray(),
    Documents = documents,
    SubmittedAtUtc = DateTimeOffset.UtcNow
}));
Console.WriteLine($"request id is {destination}-{jobId} ({files.Count} file(s))");
return 0;
