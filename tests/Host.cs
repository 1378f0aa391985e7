using System.IO;
using BepInEx;
using Example;
using Xunit;

// One world, one clock and one set of patches: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Starts the plug-in as the example's host does, in a fresh config folder.
static class Host
{
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, "garrerel.fate.aiming.cfg");

    // config: lines already in the plug-in's config file before it starts.
    public static Game Start(string config = null)
    {
        var folder = Directory.CreateTempSubdirectory("aiming").FullName;
        if (config != null) File.WriteAllText(Path.Combine(folder, "garrerel.fate.aiming.cfg"), config);
        return new Game(folder);
    }

    public static void Do(this Game game, params string[] commands)
    {
        foreach (var command in commands) game.Run(command);
    }

    // Toggles aiming on and lets the three settle frames pass.
    public static void Aim(this Game game) =>
        game.Do("press <Mouse>/middleButton", "frame", "release <Mouse>/middleButton", "frame 3");

    public static void Set<T>(this Game game, string section, string key, T value)
    {
        Assert.True(game.Plugin.Config.TryGetEntry<T>(section, key, out var entry));
        entry.Value = value;
    }
}
