/*
 * Test helpers that give each test a fresh temporary game folder, run the built example there
 * through dotnet, feed it actions on standard input and return everything it printed. Parallel
 * runs are switched off for the whole test assembly.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TreehouseBranchClear.Tests;

/// Plays the example, the loader's and the game's part, in a process of its own, as a player would.
internal static class Game
{
    internal static string NewFolder() => Directory.CreateTempSubdirectory("treehouse").FullName;

    internal static string Config(string game, string file = "galteno.sotf.treehousebranchclear.cfg")
        => Path.Combine(game, "BepInEx", "config", file);

    /// <summary>
    /// Splitting yields one piece more than there are matches: "a,b,a" split on "a" gives three
    /// pieces, so 2.
    /// </summary>
    internal static int Count(string text, string part) => text.Split(part).Length - 1;

    internal static string Play(string game, params string[] actions)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(game);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(string.Join("\n", actions) + "\n");
        // Closing input gives the example end-of-file, so its ReadLine returns null and it exits;
        // otherwise ReadToEnd would wait forever.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
