using System.Text;
using Rallalix.SystemHost;

return await Run(args);

static async Task<int> Run(string[] arguments)
{
    // The same executable is its own context-reader worker.
    if (arguments.Length >= 1 && arguments[0] == "--context-read")
    {
        return ContextReaderWorker.Run(arguments);
    }

    var test = arguments.Length == 2 && arguments[1] == "--test-collect-garbage";
    // Normal start needs the owner's pid and an optional test flag; anything else exits with 64.
    if (arguments.Length != (test ? 2 : 1) || !int.TryParse(arguments[0], out var ownerPid) || ownerPid <= 0)
    {
        return 64;
    }

    Console.OutputEncoding = new UTF8Encoding(false, true);
    var host = new SystemHost(ownerPid, collectGarbage: test);
    return await host.Run(Console.OpenStandardInput());
}
