using System.Text;
using Rallalix.Inference;

return await Run(args);

static async Task<int> Run(string[] arguments)
{
    // A two-argument call with this flag only probes the GPU runtime and exits with the probe's
    // result, before any argument checks.
    if (arguments.Length == 2 && arguments[0] == "--probe-whisper-vulkan")
    {
        return VulkanProbe.Run(arguments[1]);
    }

    var test = arguments.Length == 3 && arguments[2] == "--test-collect-garbage";
    // Normal start needs the audio sessions folder and an owner pid above 1, plus an optional third
    // flag; anything else exits with 64.
    if (arguments.Length != (test ? 3 : 2) || !int.TryParse(arguments[1], out var ownerPid) || ownerPid <= 1)
    {
        return 64;
    }

    Console.OutputEncoding = new UTF8Encoding(false, true);
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    using var host = new InferenceHost(arguments[0], ownerPid, test);
    return await host.Run();
}
