/*
 * Plays the Mods tab, the telemetry consent popup, telemetry delivery and the translated texts
 * through the host, reading each command's replies from the output. The telemetry tests set two
 * environment variables to point the host at a loopback port. That port has either nothing
 * listening on it or a Collector child process, whose printed batches are read only after it is
 * stopped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ChestNetwork.Host.Tests;

/// <summary>The Mods tab, the consent question, telemetry to the collector and the texts, played
/// through the host.</summary>
public class SettingsTests
{
    /// <summary>
    /// These are the languages expected to have their own texts; the texts test appends Swedish
    /// last.
    /// </summary>
    private static readonly string[] Languages = { "English", "French", "German", "Spanish", "Portuguese_Brazilian", "Polish", "Russian", "Chinese" };

    /// <summary>What the host printed for each run of a command (the lines after its "> command" echo).</summary>
    private static List<string> Replies(string output, string command) =>
        output.Split("\n> ").Skip(1).Where(part => part.StartsWith(command + "\n") || part.StartsWith(command + " "))
            .Select(part => part[(part.IndexOf('\n') + 1)..]).ToList();

    /// <summary>
    /// Drops a trailing carriage return so lines compare alike whatever the line endings.
    /// </summary>
    private static List<string> Lines(string reply) => reply.Split('\n').Select(line => line.TrimEnd('\r')).ToList();

    /// <summary>A loopback port nothing listens on (the system's pick).</summary>
    private static int FreePort()
    {
        // Port 0 lets the system pick; the listener stops at once, so the port stays unused only
        // until something else takes it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Telemetry to that port every interval seconds.</summary>
    private static Dictionary<string, string> Endpoint(int port, int interval = 1) => new()
    {
        ["CHESTNETWORK_TELEMETRY_ENDPOINT"] = $"http://127.0.0.1:{port}/v1/metrics",
        ["CHESTNETWORK_TELEMETRY_INTERVAL"] = interval.ToString(),
    };

    [Fact]
    public void ModsTab_ShowsTheRows_OkWritesOnlyTheChangedValues_AndThePluginApplies_BackWritesNothing()
    {
        // The peer joins first so the configuration broadcast after ok can be counted. The second
        // settings visit changes KeepOnePerChest and backs out.
        using var run = HostProcess.Run("peer join Ann 6 1.0.2\naim smelter.ore\nconfig\nsettings\nrow 12 off\nrow 6 3\n"
            + "row InventoryUse After the chests\nrow Shortcut leftCtrl+f\nok\nconfig\nhover\nsettings\nrow KeepOnePerChest off\nback\nconfig\nframes 1\n");

        // Replies keeps each part after a newline and > whose echo is the command alone or
        // followed by a space, so [0] is the first visit's page.
        var page = Replies(run.Output, "settings")[0];
        Assert.Contains("tabs: Gameplay, Graphics, Mods", page);
        foreach (var row in new[] { "1 Enabled \"Use the chest network\": on", "6 ChestReserve \"Units kept in each chest\": 1",
                     "9 Shortcut \"Extra shortcut\": None", "13 InventoryUse \"Use my inventory\": Before the chests" })
            Assert.Contains(row, page);
        Assert.Contains("\n  Telemetry\n", page);
        // None of these keys may show as a numbered row.
        Assert.DoesNotMatch(@"\d (ConnectionRule|RefreshInterval|ConsentAsked|Sets|Wide) ", page);

        var configs = Replies(run.Output, "config").Select(Lines).ToList();
        // Lines are paired by position, so only values rewritten in place show up as changed.
        var changed = configs[0].Zip(configs[1]).Where(pair => pair.First != pair.Second).Select(pair => pair.Second.Trim());
        Assert.Equal(new[] { "ChestReserve = 5", "Enabled = false", "InventoryUse = Last", "Shortcut = F + LeftControl" }, changed);
        // Backing out of the second visit wrote nothing, so the third dump equals the second.
        Assert.Equal(configs[1], configs[2]);

        // The plug-in rebuilt once for the batch: the peer got the new configuration once, and the
        // fill hint left the machine.
        var ok = Replies(run.Output, "ok")[0];
        // A single config message goes out for the whole batch, carrying the new chestreserve of
        // 5.
        Assert.Single(Regex.Matches(ok, "got ChestNetwork_Config"));
        Assert.Contains("|chestreserve=5|", ok);
        Assert.Contains("Fill from chests", Replies(run.Output, "aim")[0]);
        Assert.DoesNotContain("Fill from chests", Replies(run.Output, "hover")[0]);
    }

    [Fact]
    public void Consent_IsAskedOnceOnTheMainMenu_AndTheAnswerIsKept()
    {
        // A dead port keeps telemetry from reaching anything. The second run reuses the first
        // run's folder, so the saved answer is read back.
        var env = Endpoint(FreePort());
        using var first = HostProcess.Run("wait 2\nlogout\nwait 2\npopup yes\nconfig Telemetry.Enabled\nconfig Telemetry.ConsentAsked\nframes 1\n", env: env);
        using var again = HostProcess.Run("logout\nwait 3\nconfig Telemetry.Enabled\n", folder: first.Folder, env: env);

        // The first wait, before logout, shows no popup; the second, on the main menu after
        // logout, asks.
        Assert.DoesNotContain("popup:", Replies(first.Output, "wait")[0]);
        Assert.Contains("popup: Help improve ChestNetwork? | ChestNetwork would like to collect anonymous usage statistics", Replies(first.Output, "wait")[1]);
        Assert.Contains("Consent for Telemetry.Enabled: accepted.", first.Output);
        Assert.Equal(new[] { "[Telemetry] Enabled = True", "[Telemetry] ConsentAsked = True" },
            Replies(first.Output, "config").Select(reply => reply.Trim()));
        // With the kept answer there is no popup and telemetry stays enabled.
        Assert.DoesNotContain("popup:", again.Output);
        Assert.Contains("[Telemetry] Enabled = True", again.Output);
    }

    /// <summary>The loopback collector of stubs/TelemetryCollector, run beside the host on a port of its own.</summary>
    private sealed class Collector : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();
        public readonly int Port = FreePort();

        public Collector()
        {
            // Walks up from the test assembly's folder to the one holding ChestNetwork.sln, then
            // builds the collector's path with the same two output folder names as this assembly.
            var tfm = new DirectoryInfo(Path.GetDirectoryName(typeof(Collector).Assembly.Location)!);
            var root = tfm.Parent!;
            while (!File.Exists(Path.Combine(root.FullName, "ChestNetwork.sln"))) root = root.Parent!;
            var dll = Path.Combine(root.FullName, "stubs", "TelemetryCollector", "bin", tfm.Parent!.Name, tfm.Name, "TelemetryCollector.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", new[] { dll, Port.ToString() }) { RedirectStandardOutput = true })!;
            var listening = new ManualResetEventSlim();
            // Output arrives on another thread, so the buffer is locked; the ready line releases
            // the wait below.
            _process.OutputDataReceived += (_, line) =>
            {
                lock (_output) _output.AppendLine(line.Data);
                if (line.Data?.StartsWith("Collector listening") == true) listening.Set();
            };
            _process.BeginOutputReadLine();
            // If the ready line does not show within 30 s, the child is killed before the timeout
            // is thrown.
            if (listening.Wait(TimeSpan.FromSeconds(30))) return;
            Dispose();
            throw new TimeoutException("the collector did not start");
        }

        /// <summary>Stops it; what it printed, one entry per batch received.</summary>
        public List<string> Batches()
        {
            // Stopping first lets all output arrive before it is read; the text before the first
            // batch marker is dropped.
            Dispose();
            lock (_output) return _output.ToString().Split("--- batch ").Skip(1).ToList();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; a second call, from using after Batches,
            // finds the process exited and only waits.
            if (!_process.HasExited) _process.Kill(true);
            _process.WaitForExit();
        }
    }

    [Fact]
    public void Telemetry_ReachesTheCollector_OnTheIntervalAndAtQuit()
    {
        using var collector = new Collector();
        // Row 28 turns telemetry on. With a 3 s interval, idling 3.5 s lets one interval batch go
        // before the fire is filled, and quitting sends the rest.
        using var run = HostProcess.Run("settings\nrow 28 on\nok\naim smelter.ore\naltuse\naim chest1\naltuse\nidle 3.5\naim fire\naltuse\n",
            env: Endpoint(collector.Port, 3));
        var batches = collector.Batches();

        Assert.Contains($"Telemetry to http://127.0.0.1:{collector.Port}/v1/metrics every 3 s", run.Output);
        Assert.True(batches.Count >= 2, string.Join("", batches));
        Assert.All(batches, batch => Assert.Contains("from ChestNetwork/1.0.2 at /v1/metrics", batch));
        // Every batch but the last is treated as sent during play.
        var played = string.Join("", batches.SkipLast(1));
        foreach (var metric in new[] { "chestnetwork.config.setting{key=filling.enabled,value=true}", "chestnetwork.action{flow=fill,stage=commit",
                     "chestnetwork.fill{machine=smelter,slot=ore", "chestnetwork.credit{side=client,result=deposit}", "role=host" })
            Assert.Contains(metric, played);
        Assert.DoesNotContain("key=telemetry.", played);
        // The fire's fill came after the interval's batch (the quit follows within the next): the quit sent it.
        Assert.DoesNotContain("slot=fuel", played);
        Assert.Contains("slot=fuel", batches.Last());
    }

    [Fact]
    public void Telemetry_TurnedOff_SendsNothingMore_AndDropsWhatWasUnsent()
    {
        using var collector = new Collector();
        using var run = HostProcess.Run("config Telemetry.Enabled true\naim smelter.ore\naltuse\nsettings\nrow 28 off\nok\naim fire\naltuse\nidle 3.5\n",
            env: Endpoint(collector.Port, 3));

        Assert.Contains("Telemetry to http://127.0.0.1:", run.Output);
        // The fill made before row 28 is switched off still succeeds, yet nothing reaches the
        // collector.
        Assert.Contains("centre: +", Replies(run.Output, "altuse")[0]);
        Assert.Empty(collector.Batches());
    }

    [Fact]
    public void Telemetry_ToADeadCollector_NeverDisturbsTheGame()
    {
        var clock = Stopwatch.StartNew();
        // Nothing listens on the port, yet the fill succeeds, idle reports its real time, the host
        // exits cleanly and the run stays under 30 s.
        using var run = HostProcess.Run("config Telemetry.Enabled true\naim smelter.ore\naltuse\nidle 1.5\nmachine smelter\n", env: Endpoint(FreePort()));

        Assert.Contains("centre: +", Replies(run.Output, "altuse")[0]);
        Assert.Contains("1.5 s of real time", run.Output);
        Assert.DoesNotContain("xception", run.Output);
        Assert.EndsWith("Bye.", run.Output.TrimEnd());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void Texts_ShowInEveryLanguage_SwitchAtRunTime_AndFallBackToEnglish()
    {
        // For each language, an altuse on faraway gives one centre message and a settings visit
        // gives the first row's label.
        var script = new StringBuilder("goto faraway\naim faraway\n");
        foreach (var language in Languages.Append("Swedish")) script.Append($"language {language}\naltuse\nsettings\nback\n");
        using var run = HostProcess.Run(script.ToString());

        // Single requires exactly one centre line per altuse reply.
        var messages = Replies(run.Output, "altuse").Select(reply => Lines(reply).Single(line => line.StartsWith("  centre: "))).ToList();
        var labels = Replies(run.Output, "settings").Select(reply => Regex.Match(reply, "1 Enabled \"([^\"]*)\"").Groups[1].Value).ToList();
        Assert.Equal("  centre: This chest is not in a crafting station network", messages[0]);
        Assert.Equal("  centre: Ce coffre n'est pas dans un réseau d'établis", messages[1]);
        Assert.Equal("Truhennetz verwenden", labels[2]);
        // Each language its own words, none a bare token; a language without a table reads English.
        Assert.Equal(Languages.Length, messages.Take(Languages.Length).Distinct().Count());
        Assert.Equal(Languages.Length, labels.Take(Languages.Length).Distinct().Count());
        Assert.DoesNotContain(messages.Concat(labels), text => text.Length == 0 || text.Contains('['));
        // Swedish, the last entry, must read the same as English, the first.
        Assert.Equal((messages[0], labels[0]), (messages[^1], labels[^1]));
    }
}
