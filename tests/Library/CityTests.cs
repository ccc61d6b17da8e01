/*
 * Checks the city tier. `LeagueEngine.FoundCity` and `CityLeague.Create` raise three-player teams
 * from sources of citizens, play a double round robin and then a final between the top two, and
 * roll on to a new season. They also handle players lost, returned, replaced by the best free
 * citizen, covered by a ringer, and signed. `Specs` builds made-up sources, reused by
 * `LeagueTests`, and `PlayUntil` drives `CityLeague.PlayNext` until a chosen fixture has been
 * played.
 */
using GarroNex.Sim;
using GarroNex.Sim.League;
using Xunit;

namespace GarroNex.Tests;

public class CityTests
{
    /// <summary>
    /// A minimal citizen whose name comes from its id.
    /// </summary>
    static CitizenSpec Citizen(int id) => new() { Id = id, Name = $"Citizen {id}" };

    /// <summary>Made-up sources of three citizens each; source i's citizens are 10i+1 to 10i+3.</summary>
    internal static List<CityTeamSpec> Specs(int sources) => Enumerable.Range(0, sources).Select(i => new CityTeamSpec
    {
        Kind = i % 2 == 0 ? CityTeamKind.Company : CityTeamKind.Block, SourceId = i, SourceName = $"Source {i} Co.",
        Pool = Enumerable.Range(10 * i + 1, 3).Select(Citizen).ToList(),
    }).ToList();

    /// <summary>
    /// Plays at least one fixture, and keeps playing until `done` accepts one; it does not stop if
    /// no fixture ever qualifies.
    /// </summary>
    static CityFixture PlayUntil(CityLeague c, Func<CityFixture, bool> done)
    {
        CityFixture f;
        do f = c.PlayNext(); while (!done(f));
        return f;
    }

    [Theory]
    [InlineData(3, 8, 0)]
    [InlineData(6, 3, 0)]
    [InlineData(4, 8, 4)]
    [InlineData(5, 8, 4)]
    [InlineData(7, 6, 6)]
    public void ATierIsRaisedFromAnEvenNumberOfSourcesOfThree(int sources, int asked, int teams)
    {
        var specs = Specs(sources);
        // A source with only two citizens cannot field three players.
        specs.Insert(1, new CityTeamSpec { SourceId = 90, SourceName = "Two Hands", Pool = { Citizen(901), Citizen(902) } });
        // Two of these already play for the first source, which leaves too few.
        specs.Insert(2, new CityTeamSpec { SourceId = 91, SourceName = "Copycats", Pool = { Citizen(1), Citizen(2), Citizen(903) } });
        var e = LeagueEngine.New(new LeagueConfig(), 4);

        // The bool reports whether a tier was raised. The rows give: 3 sources asking 8 yields
        // none, 6 asking 3 none, 4 or 5 asking 8 yields 4, and 7 asking 6 yields 6.
        Assert.Equal(teams > 0, e.FoundCity(specs, asked));
        if (teams == 0) { Assert.Null(e.State.City); return; }
        var c = e.City!;
        Assert.Same(c.State, e.State.City);
        // Only the valid made-up sources become teams, in order from source 0; the two inserted
        // sources are skipped.
        Assert.Equal(Enumerable.Range(0, teams), c.State.Teams.Select(t => t.SourceId));
        // No citizen plays for two teams.
        Assert.Equal(teams * 3, c.Citizens().Distinct().Count());
        Assert.Equal(teams, c.State.Teams.Select(t => t.Code).Distinct().Count());
        Assert.All(c.State.Teams, t =>
        {
            // Players come in a fixed position order, with the rouleur holding the team's highest
            // Lob.
            Assert.Equal(new[] { Position.Rouleur, Position.Tireur, Position.Fielder }, t.Players.Select(p => p.Position));
            Assert.Equal(t.Players.Max(p => p.Lob), t.Players[0].Lob);
        });
        // Every pair meets twice: 4 teams make 12 fixtures, and 6 teams make 30.
        Assert.Equal(teams * (teams - 1), c.State.Fixtures.Count);
    }

    [Fact]
    public void TheTierPlaysItsTableThenAFinalOfTheTopTwoThenTheNextSeason()
    {
        var c = CityLeague.Create(11, Specs(6), 6)!;
        var final = PlayUntil(c, f => f.Final);
        var table = c.Standings();
        Assert.Equal((table[0].Team, table[1].Team), (final.Team1, final.Team2));
        // Six teams play 10 rounds of the table, so the final is round 11.
        Assert.Equal(11, final.Round);
        // A win is worth 3 points and a draw 1, and every team plays 10 table matches.
        Assert.All(table, r => Assert.Equal((10, 3 * r.Won + r.Drawn), (r.Played, r.Points)));
        // The final always yields a winner.
        Assert.NotEqual(-1, final.Winner);
        foreach (var t in c.State.Teams)
            Assert.All(t.Players, p => Assert.Equal(c.State.Fixtures.Count(f => f.Team1 == t.Index || f.Team2 == t.Index), p.Matches));
        Assert.Contains(c.State.Articles, a => a.Headline.EndsWith("WIN THE GUTTER FINAL"));

        // Moving on after the final records season 1's history and starts season 2 with a fresh
        // set of fixtures.
        var next = c.Next();
        var record = c.State.History.Single();
        Assert.Equal((1, final.Winner, final.Winner == final.Team1 ? final.Team2 : final.Team1),
            (record.Season, record.Champion, record.RunnerUp));
        Assert.Equal(table.Select(r => r.Team), record.FinalTable);
        Assert.Equal("city-champions", c.State.Articles.Last().Template);
        Assert.Equal((2, 2, 30), (c.State.Season, next.Season, c.State.Fixtures.Count));
        Assert.True(next.Id > final.Id);
    }

    [Fact]
    public void ALostPlayerIsCoveredUntilBackOrReplacedAndARingerUntilSomeoneSigns()
    {
        var c = CityLeague.Create(4, Specs(4), 4)!;
        var team = c.State.Teams[0];
        var p = team.Players[1];
        // `GoneReason.None` and an unknown citizen produce no story. A repeat hospital loss gives
        // nothing, but an arrest on top of it still does.
        Assert.Null(c.Lose(p.CitizenId, GoneReason.None));
        Assert.Null(c.Lose(999, GoneReason.Hospital));
        Assert.Equal("city-hospital", c.Lose(p.CitizenId, GoneReason.Hospital)!.Template);
        Assert.Null(c.Lose(p.CitizenId, GoneReason.Hospital));
        Assert.Equal("city-arrested", c.Lose(p.CitizenId, GoneReason.Arrested)!.Template);

        bool Ours(CityFixture f) => f.Team1 == 0 || f.Team2 == 0;
        List<string> Lineup(CityFixture f) => f.Team1 == 0 ? f.Lineup1 : f.Lineup2;
        // While away, the player's lineup slot 1 shows "ringer", and they keep their place on the
        // team with 0 matches.
        Assert.Equal("ringer", Lineup(PlayUntil(c, Ours))[1]);
        Assert.Equal((0, team), (p.Matches, c.TeamOf(p.CitizenId)));
        Assert.Equal("city-return", c.Return(p.CitizenId)!.Template);
        // A return is told once, and the player plays again from the next match.
        Assert.Null(c.Return(p.CitizenId));
        Assert.Equal(p.Surname, Lineup(PlayUntil(c, Ours))[1]);
        Assert.Equal(1, p.Matches);

        // A permanent loss: the best-rated citizen not yet playing takes the place for good.
        var q = team.Players[0];
        // `taken` already plays for team 1, so it must be passed over as a replacement.
        int taken = c.State.Teams[1].Players[0].CitizenId;
        var story = c.Lose(q.CitizenId, GoneReason.Murdered, new[] { Citizen(taken), Citizen(501), Citizen(502) })!;
        Assert.Equal(("city-murdered", true), (story.Template, story.Noir));
        Assert.Equal((GoneReason.Murdered, null), (q.Left, c.TeamOf(q.CitizenId)));
        Assert.Contains(q, team.Former);
        var x = team.Players[0];
        Assert.Equal(Position.Rouleur, x.Position);
        // The replacement takes the lost rouleur's position and is one of the two free citizens.
        Assert.Contains(x.CitizenId, new[] { 501, 502 });
        Assert.Contains(x.Name, story.Body);

        var other = c.State.Teams[2];
        // The other of 501 and 502 (1003 minus the first pick) fills team 2's fielder slot.
        c.Lose(other.Players[2].CitizenId, GoneReason.LeftJob, new[] { Citizen(1003 - x.CitizenId) });
        var y = other.Players[2];
        Assert.Equal(1003 - x.CitizenId, y.CitizenId);
        // The first pick must rate at least as high in total, with ties going to the lower citizen
        // id.
        Assert.True(x.Lob + x.Bat + x.Field > y.Lob + y.Bat + y.Field
            || x.Lob + x.Bat + x.Field == y.Lob + y.Bat + y.Field && x.CitizenId < y.CitizenId);

        // With nobody to take the place, a ringer is stored until a citizen signs.
        var gone = other.Players[1];
        // No candidates were given, so a ringer holds the tireur slot.
        Assert.Contains("make up the numbers", c.Lose(gone.CitizenId, GoneReason.MovedAway)!.Body);
        Assert.True(other.Players[1].Ringer && other.Players[1].Position == Position.Tireur);
        // A signing fails on a full side, on a citizen who already plays, and on team index 4,
        // which a four-team tier lacks. It succeeds once on team 2, after which there is no room.
        Assert.Null(c.Sign(1, Citizen(600)));                     // a full side
        Assert.Null(c.Sign(2, Citizen(c.State.Teams[1].Players[0].CitizenId)));
        Assert.Null(c.Sign(4, Citizen(600)));
        Assert.Equal("city-sign", c.Sign(2, Citizen(600))!.Template);
        Assert.Equal((600, Position.Tireur), (other.Players[1].CitizenId, other.Players[1].Position));
        Assert.Null(c.Sign(2, Citizen(601)));
    }
}
