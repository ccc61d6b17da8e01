/*
 * Checks the plugin's start-up and persistence. On load it writes default settings, opens its log
 * and installs Harmony patches owned by its guid. A restart must reread edited settings and set
 * aside an oversized log. The league goes into a JSON file inside each save's data folder. It is
 * restored on load with the current settings reapplied, removed on delete, and replaced by a new
 * league when unreadable. A save made mid-broadcast replays its fixture at the same slot. The dump
 * key writes a summary to the log.
 */
extern alias host;
using GarroNex.Sim;
using HarmonyLib;
using SyleRa;
using Xunit;
using Channel = host::SessionData.TelevisionChannel;

namespace GarroNex.Tests;

[Collection("World")]
public class LoadAndSaveTests
{
    /// <summary>
    /// A method with no patch info counts as having neither prefix nor postfix. Only patches owned
    /// by the plugin's guid are counted.
    /// </summary>
    static void Patched(Type type, string method, bool prefix, bool postfix)
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        Assert.Equal(prefix, info?.Prefixes.Any(x => x.owner == Plugin.Guid) == true);
        Assert.Equal(postfix, info?.Postfixes.Any(x => x.owner == Plugin.Guid) == true);
    }

    /// <summary>
    /// Played fixtures as (id, score1, score2), used to compare league state before and after a
    /// load.
    /// </summary>
    static List<(int, int, int)> Results() =>
        Play.Engine.State.Fixtures.Where(f => f.Played).Select(f => (f.Id, f.Score1, f.Score2)).ToList();

    [Fact]
    public void LoadWritesTheSettingsOpensTheLogAndPatchesTheGame()
    {
        using var p = new Play();
        var settings = p.Config;
        foreach (var line in new[] { "KickoffTimes = 02:00,06:00,10:00,14:00,18:00,22:00", "DumpKey = F9", "MaxStake = 250",
                     "FavouriteTeam = -1", "LiveAudio = true", "NonFanShare = 0.2" })
            Assert.Contains(line, settings);
        Assert.Contains($"GarroNex {Plugin.Version} loaded", p.Log);
        Patched(typeof(Channel), nameof(Channel.ProcessTelevisionBroadcast), true, true);
        Patched(typeof(Channel), nameof(Channel.ProcessDynamicShow), true, false);
        Patched(typeof(Channel), nameof(Channel.GetEvent), false, true);
        Patched(typeof(host::MainMenuController), nameof(host::MainMenuController.Start), true, false);
        Patched(typeof(host::DesktopApp), nameof(host::DesktopApp.OnSetup), true, false);

        // A changed setting is read back on the next start; a log past 2 MiB is kept aside.
        File.WriteAllText(p.ConfigPath, settings.Replace("MaxStake = 250", "MaxStake = 100"));
        // 2,100,000 bytes pushes the log past 2 MiB, which is 2,097,152 bytes.
        File.AppendAllText(p.LogPath, new string('#', 2_100_000));
        p.Restart();
        Assert.Equal(100, Plugin.MaxStake.Value);
        Assert.Contains("MaxStake = 100", p.Config);
        // The oversized log is moved aside as GarroNex.prev.log.
        Assert.True(new FileInfo(Path.Combine(p.Folder, "BepInEx", "GarroNex.prev.log")).Length > 2_097_152);
        // The fresh log holds a single loaded line, which shows the old log was moved rather than
        // appended to.
        Assert.Equal(1, p.Count($"GarroNex {Plugin.Version} loaded"));
    }

    [Fact]
    public void NewGameSaveLoadAndDeleteCarryTheLeague()
    {
        using var p = new Play();
        var w = p.W;
        w.NewGame();
        Assert.Contains("New league started (new game)", p.Log);
        Assert.Equal(0, Play.Played);

        w.Sleep(9);                               // the 10:00 and 14:00 matches are resolved
        var saved = Results();
        Assert.Equal(2, saved.Count);
        w.Save("day1");
        var file = Path.Combine(w.Saves, "day1.sav.data", "garronex-league.json");
        Assert.True(File.Exists(file));
        Assert.Contains("League saved (season 1).", p.Log);

        // Eight more hours play further matches, so the results differ from the saved ones.
        w.Sleep(8);
        Assert.NotEqual(saved, Results());
        // The setting is changed after saving, and the loaded league must take the current value.
        Plugin.MeetingsPerPair.Value = 3;         // changed since the save: reapplied on load
        w.Load("day1");
        // Two of twenty fixtures were played at save time, and loading restores exactly those
        // results.
        Assert.Contains("League loaded: season 1, 2 of 20 fixtures played.", p.Log);
        Assert.Equal(saved, Results());
        Assert.Equal(3, Play.Engine.State.Config.MeetingsPerPair);

        w.Delete("day1");
        Assert.False(File.Exists(file));
        // Deleting the save removes the league file and its data folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
    }

    [Fact]
    public void ASaveDuringABroadcastPlaysItsFixtureAgainAtItsOwnKickoffOnLoad()
    {
        using var p = new Play();
        var live = p.OnAir();                     // the 10:00 first lob
        // Saving a tenth of an hour into the broadcast stores a fixture that is not yet played.
        p.W.Wait(0.1);
        p.W.Save("live");
        p.W.Load("live");
        p.Until(() => Director.Live is { Started: true });
        // After loading, the same fixture airs again at its original slot time.
        Assert.Equal((live.Setup.Fixture.Id, live.SlotTime), (Director.Live.Setup.Fixture.Id, Director.Live.SlotTime));
    }

    [Fact]
    public void LoadWithACorruptLeagueFileStartsANewLeague()
    {
        using var p = new Play();
        p.W.NewGame();
        p.W.Sleep(3);
        p.W.Save("bad");
        // Overwrites the league file with text that is not valid JSON, so loading must fall back.
        File.WriteAllText(Path.Combine(p.W.Saves, "bad.sav.data", "garronex-league.json"), "{ not a league");
        p.W.Load("bad");
        Assert.Contains("!! could not read the saved league, starting a new one", p.Log);
        Assert.Contains("New league started (no league in this save yet)", p.Log);
        // The new league has no played fixtures.
        Assert.Equal(0, Play.Played);
    }

    [Fact]
    public void DumpKeyWritesTheStandingsFixturesAndNewsToTheLog()
    {
        using var p = new Play();
        p.W.NewGame();
        p.W.Sleep(9);
        p.W.Key("F9");
        var st = Play.Engine.State;
        var next = st.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).First();
        var log = p.Log;
        // Reads the log from the dump's header onward, so older log lines cannot match.
        var dump = log[log.IndexOf("===== GARRONEX", StringComparison.Ordinal)..];
        Assert.StartsWith($"===== GARRONEX: season 1, defending champions: {Roster.FullNames[st.DefendingChampion]} =====", dump);
        // Standings are numbered from 1. Then come the next unplayed fixture by id, the latest
        // non-match headline and the latest match headline, in that order.
        Play.InOrder(dump, Play.Engine.Standings().Select((r, i) => $"  {i + 1}. {Roster.FullNames[r.Team]}")
            .Append($"Next fixtures:\n  day 1 18:00: {Roster.FullNames[next.Team1]} v {Roster.FullNames[next.Team2]} (round {next.Round})")
            .Append("Latest news:\n  " + st.Articles.Last(a => a.Kind != "match").Headline)
            .Append("Latest results:\n  " + st.Articles.Last(a => a.Kind == "match").Headline));
    }
}
