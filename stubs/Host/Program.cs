// The start (stubs/Host): a console program that plays the mod loader and the game around the
// ChestNetwork plug-in. `dotnet run --project stubs/Host [-- --world FILE]`; then one command a
// line on standard input (`help` lists them), so that a script can be piped in. The config folder
// and the saves are made in the working directory.
using System;
using System.IO;

namespace ChestNetwork.Host;

internal static class Program
{
    private static int Main(string[] args)
    {
        // One stream, in order: the engine's and the game's errors go where the rest goes.
        Console.SetError(Console.Out);
        var world = Path.Combine(AppContext.BaseDirectory, "world.txt");
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--world" && i + 1 < args.Length) world = Path.GetFullPath(args[++i]);
            else
            {
                Console.WriteLine("usage: Host [--world FILE]   (commands on standard input; `help` lists them)");
                return 2;
            }
        }

        try
        {
            Host.Start(world);
        }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException)
        {
            Console.WriteLine($"The world could not be made from {world}: {e.Message}");
            return 1;
        }
        Console.WriteLine("Commands one a line (`help` lists them); the end of the input quits.");
        string line;
        while (!Host.Quitting && (line = Console.ReadLine()) != null) Commands.Run(line);
        Host.Stop();
        Console.WriteLine("Bye.");
        return 0;
    }
}
