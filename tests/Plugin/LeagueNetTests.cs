/*
 * Drives the LeagueNet desktop app through the test world. It checks that the app is installed
 * only on cruncher presets and that each tab draws what the engine state holds: standings,
 * schedule, scores, rules, news, stats, teams and the live board. It also covers the ads file,
 * which is written on first use and read again, and the match sound that plays at the cruncher
 * while the app is open during a broadcast. Play.InOrder checks that the expected strings appear
 * in the given order.
 */
extern alias host;
using System.Text.RegularExpressions;
using GarroNex.Sim;
using GarroNex.Sim.League;
using SyleRa;
using SyleRa.App;
using Xunit;

namespace GarroNex.Tests;

[Collection("World")]
public class LeagueNetTests
{
    /// <summary>
    /// Team short names are drawn upper-cased on every tab.
    /// </summary>
    static string Name(int team) => Roster.ShortNames[team].ToUpperInvariant();

    [Fact]
    public void InstalledOnceOnEveryCruncherBeforeLoginWithItsLabel()
    {
        using var p = new Play();
        // Creating a main menu object makes the install hook run again, which tests that it
        // installs only once.
        new host::UnityEngine.GameObject("MainMenu").AddComponent<host::MainMenuController>();
        p.W.Step();                               // the main menu comes up again
        foreach (var preset in host::UnityEngine.Resources.FindObjectsOfTypeAll<host::InteractablePreset>())
        {
            var apps = Enumerable.Range(0, preset.additionalApps.Count).Select(i => preset.additionalApps[i].name).ToList();
            // Cruncher presets get LeagueNet between VMail and Login. No other preset ever lists
            // it.
            if (preset.name.Contains("Cruncher")) Assert.Equal(new[] { "VMail", "LeagueNet", "Login" }, apps);
            else Assert.DoesNotContain("LeagueNet", apps);
        }
        // The install message appears once even though the menu started twice.
        Assert.Equal(1, p.Count("LeagueNet installed on"));
        Assert.Contains("LeagueNet installed on 2 cruncher presets.", p.Log);
        Assert.Equal("LeagueNet", host::Lib.DdsStrings.Get("computer", "leaguenet"));
        Assert.Contains("desktop: VMail, LeagueNet, Log Out", p.W.Computer());
    }

    [Fact]
    public void EachTabDrawsWhatTheLeagueHolds()
    {
        using var p = new Play();
        var w = p.W;
        w.NewGame();
        w.Sleep(9);                               // the 10:00 and 14:00 matches are resolved
        var e = Play.Engine;
        var rows = e.Standings();
        w.Computer();
        // Prepend reverses the order of the calls, so TOP STORY comes first, then TABLE, then
        // teams in standings order.
        Play.InOrder(w.Open("LeagueNet"), rows.Select(r => Name(r.Team)).Prepend("TABLE").Prepend("TOP STORY"));
        Play.InOrder(w.Click("LEAGUE"), rows.Select((r, i) => $"{i + 1} {Name(r.Team)}").Prepend($"SEASON {e.State.Season}"));

        // Unplayed fixtures sorted by id are the ones the schedule lists as 18:00 and 22:00 today.
        var next = e.State.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).ToList();
        Play.InOrder(w.Click("SCHED"), new[] { "TODAY 18:00", $"{Name(next[0].Team1)}  v  {Name(next[0].Team2)}",
            "TODAY 22:00", $"{Name(next[1].Team1)}  v  {Name(next[1].Team2)}" });
        // Scores are listed newest first. Team 1's halves are HalfScores[0] and [2], team 2's are
        // [1] and [3], each followed by the total.
        Play.InOrder(w.Click("SCORES"), e.State.Fixtures.Where(f => f.Played).OrderByDescending(f => f.Id).SelectMany(f => new[]
        {
            $"FINAL · ROUND {f.Round}", Name(f.Team1), $"{f.HalfScores[0]}  {f.HalfScores[2]}   {f.Score1}",
            Name(f.Team2), $"{f.HalfScores[1]}  {f.HalfScores[3]}   {f.Score2}",
        }));

        Play.InOrder(w.Click("RULES"), new[] { "1 / 10", "THE IDEA" });
        Play.InOrder(w.Click("NEXT"), new[] { "2 / 10", "A MATCH" });
        Assert.Contains(e.State.Articles.Last(a => a.Kind != "match").Headline, w.Click("NEWS"));

        // Sixteen more hours of sleep bring the count to six played matches, so every stats board
        // has at least one row.
        w.Sleep(16);                              // six matches played: every board has rows
        w.Click("LEAGUE");
        var stats = w.Click("STATS");
        // Finds the top count among players with a positive count. At least one of the players
        // tied at the top must appear as surname then count, each on its own line.
        void Leads(Func<PlayerSeasonStats, int> count)
        {
            var rows = e.State.Stats.Where(kv => count(kv.Value) > 0).ToList();
            int most = rows.Max(kv => count(kv.Value));
            Assert.Contains(rows.Where(kv => count(kv.Value) == most),
                kv => stats.Contains($"\n{e.PlayerById(kv.Key)!.Surname.ToUpperInvariant()}\n{most}\n"));
        }
        Leads(s => s.Batting.HomeRuns);
        Leads(s => s.Batting.RunsBattedIn);
        Leads(s => s.Lobbing.OutsInduced);
    }

    [Fact]
    public void TheAdsFileIsWrittenAtTheFirstAdAndAnEditedLineShowsInTheSlot()
    {
        using var p = new Play();
        // The ads file is created only when an ad is first shown.
        var ads = Ads.FilePath;
        p.OnAir();                                // the 10:00 first lob, before its first play
        Assert.False(File.Exists(ads));
        p.W.Computer();
        p.W.Open("LeagueNet");                    // the live box carries an ad
        Assert.Contains("# LeagueNet ad copy.", File.ReadAllText(ads));

        File.WriteAllText(ads, "elgen | <Elgen> labs of tomorrow | you, but better\nacme | ACME | NOT A SPONSOR\n");
        p.W.Frames(5);                            // the file is looked at again after 2 real seconds
        // The brand loses its angle brackets and is cut to 18 characters, "Elgen labs of tomo",
        // then upper-cased with its slogan.
        Assert.Contains(" ELGEN LABS OF TOMO YOU, BUT BETTER]", p.W.Click("FRONT"));
        Assert.Contains("Ads: 1 lines read from garronex.ads.txt. Problems: line 1: brand cut to 18 characters; line 2: unknown sponsor 'acme'", p.Log);
    }

    [Fact]
    public void FollowOnTheTeamsTabChangesTheFavouriteAndTheTheme()
    {
        using var p = new Play();
        p.W.NewGame();
        p.W.Computer();
        p.W.Open("LeagueNet");
        Assert.Contains(Roster.FullNames[0].ToUpperInvariant(), p.W.Click("TEAMS"));
        // Clicking a team code opens that team's page, here team 3, listing every player's
        // surname.
        var blues = p.W.Click(Roster.Codes[3]);
        Assert.Contains(Roster.FullNames[3].ToUpperInvariant(), blues);
        Assert.All(Play.Engine.TeamPlayers(3), pl => Assert.Contains(pl.Surname.ToUpperInvariant(), blues));
        Assert.Contains("\n[FOLLOW]\n", blues);

        // FOLLOW sets the favourite and the UI theme to the team and writes it to the config.
        Assert.Contains("\n[FOLLOWING]\n", p.W.Click("FOLLOW"));
        Assert.Equal(3, Plugin.FavouriteTeam.Value);
        Assert.Equal(3, Ui.ThemeTeam);
        Assert.Contains("FavouriteTeam = 3", p.Config);

        // Clicking again unfollows, and both values go back to -1.
        Assert.Contains("\n[FOLLOW]\n", p.W.Click("FOLLOWING"));
        Assert.Equal(-1, Plugin.FavouriteTeam.Value);
        Assert.Equal(-1, Ui.ThemeTeam);
    }

    [Fact]
    public void TheLiveTabShowsTheMatchOnAir()
    {
        using var p = new Play();
        var f = p.OnAir().Setup.Fixture;
        p.W.Frames(30);
        p.W.Computer();
        var front = p.W.Open("LeagueNet");
        Assert.Contains("[WATCH LIVE >]", front);
        Assert.Contains($"ON AIR  {Name(f.Team1)} v {Name(f.Team2)}", front);
        var board = p.W.Click("WATCH LIVE");
        Play.InOrder(board, new[] { "[< FRONT]", $"LIVE · ROUND {f.Round}", Name(f.Team1), Name(f.Team2) });
        // The board shows either a half label from 1 to 4 or FINAL INNINGS, depending on where the
        // match stands.
        Assert.Matches(new Regex(@"\nHALF [1-4] OF 4\n|\nFINAL INNINGS\n"), board);
        p.W.Click("LEAGUE");
        Play.InOrder(p.W.Click("SCHED"), new[] { "ON AIR NOW", $"{Name(f.Team1)}  v  {Name(f.Team2)}" });
    }

    [Fact]
    public void MatchSoundPlaysAtTheCruncherWhileLeagueNetIsOpenDuringABroadcast()
    {
        using var p = new Play();
        var w = p.W;
        var sounds = host::AudioController.Instance.loopingSounds;
        w.NewGame();
        w.Computer();
        w.Open("LeagueNet");
        Assert.DoesNotContain("Match sound on", p.Log);   // nothing on air yet
        // The clock runs to just before the kickoff, then frames step until the broadcast has
        // started.
        w.Wait(1.99);
        p.Until(() => Director.Live is { Started: true });
        w.Frames(2);
        Assert.Equal(1, p.Count("Match sound on at the cruncher."));
        var loop = Assert.Single(sounds);
        Assert.Equal("GarroNex broadcast", loop.eventPreset.name);
        // The looping sound sits at the cruncher's position.
        Assert.Equal(w.Cruncher.ic.interactable.wPos.x, loop.position.x);

        w.Leave();
        w.Frames(2);
        Assert.Contains("Match sound off at the cruncher.", p.Log);
        Assert.Empty(sounds);
        // Leaving the computer stops only the sound. The broadcast keeps running.
        Assert.NotNull(Director.Live);            // the match goes on without the sound
    }
}
