// Stand-in for the main app (not part of this project): starts the helper given as the first
// argument with this process's pid as its owner pid, followed by the remaining arguments, then
// copies this program's stdin lines to the helper and the helper's stdout lines to this stdout.
// The helper's stderr goes straight through. Ends with the helper's exit code.
using System.Diagnostics;
using System.Text;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Rallalix.MainApp <helper.exe> [helper arguments after the owner pid]");
    return 64;
}

var start = new ProcessStartInfo(args[0])
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true,
    UseShellExecute = false,
    StandardOutputEncoding = new UTF8Encoding(false),
    StandardInputEncoding = new UTF8Encoding(false),
};
start.ArgumentList.Add(Environment.ProcessId.ToString());
foreach (var argument in args.Skip(1)) start.ArgumentList.Add(argument);

using var helper = Process.Start(start)!;
Console.OutputEncoding = new UTF8Encoding(false);
var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

var toHelper = Task.Run(async () =>
{
    while (await input.ReadLineAsync() is { } line)
    {
        await helper.StandardInput.WriteAsync(line + "\n");
        await helper.StandardInput.FlushAsync();
    }
    helper.StandardInput.Close();
});
var fromHelper = Task.Run(async () =>
{
    while (await helper.StandardOutput.ReadLineAsync() is { } line)
    {
        Console.Out.Write(line + "\n");
        Console.Out.Flush();
    }
});

await fromHelper;
await helper.WaitForExitAsync();
return helper.ExitCode;
