/*
 * Smoke test of the host. It loads the plug-in, lists more than 20 patched methods including two
 * named ones, and writes a config file with as many entries as it reports. It then runs 600 frames
 * and exits with code 0 and no exception text.
 */
using System.Text.RegularExpressions;

namespace ChestNetwork.Host.Tests;

public class HostTests
{
    [Fact]
    public void Host_LoadsThePlugin_AppliesItsPatches_WritesEveryConfigEntry_AndTicks()
    {
        using var run = HostProcess.Run("patches\nframes 600\n");

        Assert.Contains("[Info   :ChestNetwork] ChestNetwork 1.0.2 loaded.", run.Output);
        var patched = int.Parse(Regex.Match(run.Output, @"(\d+) patched methods:").Groups[1].Value);
        Assert.True(patched > 20, run.Output);
        Assert.Contains("  Container.Interact: ", run.Output);
        Assert.Contains("  InventoryGui.DoCrafting: ", run.Output);

        var entries = int.Parse(Regex.Match(run.Output, @"teldavik\.chestnetwork\.cfg: (\d+) entries\.").Groups[1].Value);
        // Counts written lines of the form name = value so they can match the reported count.
        var written = File.ReadAllLines(Path.Combine(run.Folder, "config", "teldavik.chestnetwork.cfg"))
            .Count(line => Regex.IsMatch(line, @"^\w+ = "));
        Assert.True(entries > 0);
        Assert.Equal(entries, written);

        Assert.Contains("600 frames;", run.Output);
        Assert.DoesNotContain("xception", run.Output);
        Assert.EndsWith("Bye.", run.Output.TrimEnd());
        Assert.Equal(0, run.ExitCode);
    }
}
