using System.Diagnostics;

namespace ChestNetwork.Host.Tests;

/// <summary>The host (stubs/Host) run as a child process in a fresh working directory (its config
/// and saves are made there), a script on its standard input, its whole output read back.</summary>
internal sealed class HostProcess : IDisposable
{
    private HostProcess(string folder, string output, int exitCode) => (Folder, Output, ExitCode) = (folder, output, exitCode);

    /// <summary>The working directory: config/ and saves/ are under it.</summary>
    public string Folder { get; }
    public string Output { get; }
    public int ExitCode { get; }

    /// <summary>Removes the working directory.</summary>
    public void Dispose()
    {
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>The host built beside these tests: stubs/Host/bin/CONFIGURATION/TFM/Host.dll.</summary>
    private static string HostDll()
    {
        var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = tfm.Parent!;
        var root = configuration;
        while (!File.Exists(Path.Combine(root.FullName, "ChestNetwork.sln"))) root = root.Parent ?? throw new FileNotFoundException("ChestNetwork.sln above " + tfm.FullName);
        return Path.Combine(root.FullName, "stubs", "Host", "bin", configuration.Name, tfm.Name, "Host.dll");
    }

    /// <summary>Runs the script (commands one a line) in a new folder, or in folder to go on with
    /// its config and saves; world is a world file's text instead of the host's world.txt; env adds
    /// variables to the host's environment.</summary>
    public static HostProcess Run(string script, string? world = null, string? folder = null, int seconds = 120, IDictionary<string, string>? env = null)
    {
        folder ??= Directory.CreateTempSubdirectory("chestnetwork-host-").FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env ?? new Dictionary<string, string>()) start.Environment[name] = value;
        start.ArgumentList.Add(HostDll());
        if (world != null)
        {
            File.WriteAllText(Path.Combine(folder, "world.txt"), world);
            start.ArgumentList.Add("--world");
            start.ArgumentList.Add(Path.Combine(folder, "world.txt"));
        }
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(script);
        process.StandardInput.Close();
        if (!process.WaitForExit(seconds * 1000))
        {
            process.Kill(true);
            throw new TimeoutException($"the host ran over {seconds} s:\n{output.Result}{errors.Result}");
        }
        return new HostProcess(folder, output.Result + errors.Result, process.ExitCode);
    }

    /// <summary>Runs the script once the server has taken its network's chests into keeping (its
    /// first ownership pass, about 2 s after the start), checks that nothing threw, and gives the
    /// output with \n line ends.</summary>
    public static string RunOnceChestsAreKept(string script, string? world = null)
    {
        using var run = Run("wait 3\n" + script, world);
        Assert.DoesNotContain("xception", run.Output);
        return run.Output.ReplaceLineEndings("\n");
    }
}
