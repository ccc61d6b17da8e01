using Game;
using GarroNex.Sim.League;
using SyleRa;
using Xunit;

namespace GarroNex.Tests;

/// <summary>
/// The plug-in and the stand-ins keep process-wide state, so the tests that start a world run one
/// at a time.
/// </summary>
[CollectionDefinition("World", DisableParallelization = true)]
public class WorldCollection { }

/// <summary>
/// A game folder of its own and the stand-in game started on it, as a fresh game process; the
/// folder goes when the test ends.
/// </summary>
internal sealed class Play : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "garronex-" + Guid.NewGuid().ToString("N"));
    public World W { get; private set; }

    /// <param name="settings">Lines of the settings file, written before the plug-in loads.</param>
    public Play(params string[] settings)
    {
        if (settings.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllLines(ConfigPath, settings);
        }
        W = new World(Folder);
    }

    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");
    public string LogPath => Path.Combine(Folder, "BepInEx", "GarroNex.log");
    public string Config => File.ReadAllText(ConfigPath);

    /// <summary>The plug-in's log so far; the plug-in holds the file open for writing.</summary>
    public string Log
    {
        get
        {
            using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(file).ReadToEnd();
        }
    }

    public int Count(string text) => Log.Split(text).Length - 1;

    public static LeagueEngine Engine => LeagueHost.Engine;
    public static int Played => Engine.State.Fixtures.Count(f => f.Played);

    /// <summary>The same folder started again, as a new game process.</summary>
    public World Restart() => W = new World(Folder);

    /// <summary>Frames pass until the condition holds; fails past max frames.</summary>
    public void Until(Func<bool> done, int max = 3000)
    {
        for (int i = 0; i < max && !done(); i++) W.Step();
        Assert.True(done(), $"not reached within {max} frames");
    }

    /// <summary>A new game at 08:00, then frames until the 10:00 first lob is on air.</summary>
    public LiveMatch OnAir()
    {
        W.NewGame();
        W.Wait(1.99);
        Until(() => Director.Live is { Started: true });
        return Director.Live;
    }

    /// <summary>
    /// The fixture was committed once: played, one FULL TIME line and one match report for it,
    /// and no fault logged (a second commit throws).
    /// </summary>
    public void CommittedOnce(MatchSetup setup, bool faultsAllowed = false)
    {
        Assert.True(setup.Fixture.Played);
        Assert.Single(FullTime(setup));
        Assert.Equal(Played, Engine.State.Articles.Count(a => a.Kind == "match"));
        if (!faultsAllowed) Assert.DoesNotContain("!!", Log);
    }

    /// <summary>The FULL TIME lines logged for the match.</summary>
    public List<string> FullTime(MatchSetup setup) =>
        Log.Split('\n').Where(l => l.Contains("FULL TIME (") && l.Contains(LeagueHost.Describe(setup) + ";")).ToList();

    /// <summary>Each part is found in the text after the one before it.</summary>
    public static void InOrder(string text, IEnumerable<string> parts)
    {
        int at = 0;
        foreach (var part in parts)
        {
            int found = text.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{part}' not found after position {at} in:\n{text}");
            at = found + part.Length;
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
