/*
 * Checks the fan model: `Fandom.TeamOf` gives each citizen a team from a city key, a citizen id, a
 * neutral share, a five-team stock array, a swing and a die-hard share. The tests check that this
 * choice is repeatable, leaves non-fans and die-hards in place, and moves people only towards a
 * team whose stock rises. The helpers build a 20000-citizen city under one fixed key and one-team
 * stock arrays, then measure shares across that sample within tolerances. Later tests cover
 * `FormerTeam` read from stock history, `LastResult` picking a team's latest played fixture, and
 * the `Answer` and `Exchange` lines, each held to printable ASCII of at most 100 characters.
 */
using GarroNex.Sim.League;
using Xunit;

namespace GarroNex.Tests;

public class FandomTests
{
    /// <summary>
    /// With 20000 citizens, a 20% share has a standard error near 0.003, so the 0.015 bands below
    /// are about five errors wide.
    /// </summary>
    const int City = 20000;
    /// <summary>
    /// One key is shared by every test, so allocations from separate `Teams` calls can be compared
    /// citizen by citizen.
    /// </summary>
    static readonly ulong Key = Fandom.CityKey("harbour-42");

    /// <summary>
    /// Maps every citizen id from 0 to City-1 to `TeamOf`'s answer, and the tests read a negative
    /// value as no team. The defaults of 0.2 neutral and 0.3 die-hards match the literals used in
    /// the direct calls elsewhere.
    /// </summary>
    static int[] Teams(double[] stock, double swing, double neutral = 0.2, double dieHards = 0.3)
        => Enumerable.Range(0, City).Select(id => Fandom.TeamOf(Key, id, neutral, stock, swing, dieHards)).ToArray();

    /// <summary>
    /// Builds a five-team stock that is zero except for one team; for example, `Raised(1, 2.5)`
    /// gives {0, 2.5, 0, 0, 0}.
    /// </summary>
    static double[] Raised(int team, double by)
    {
        var stock = new double[5];
        stock[team] = by;
        return stock;
    }

    /// <summary>
    /// Builds a finished fixture at time `at` with `Played` set, so `LastResult` and the line
    /// generators treat it as a result.
    /// </summary>
    static Fixture Played(int team1, int team2, int score1, int score2, double at) => new()
    {
        Team1 = team1, Team2 = team2, Score1 = score1, Score2 = score2, Played = true, PlayedAt = at,
        // A level score goes to team1, as a playoff's higher-seed tie-break has it; it is still a draw.
        Winner = score2 > score1 ? team2 : team1,
    };

    /// <summary>
    /// A generated line must be non-blank, at most 100 characters long, and made only of the
    /// printable ASCII characters from space to tilde.
    /// </summary>
    static void Plain(string line)
    {
        Assert.False(string.IsNullOrWhiteSpace(line));
        Assert.True(line.Length <= 100, line);
        Assert.All(line, c => Assert.InRange(c, ' ', '~'));
    }

    [Fact]
    public void SameInputsGiveTheSameTeam()
    {
        // `CityKey` depends only on its string, and a different string gives a different key here.
        Assert.Equal(Fandom.CityKey("harbour-42"), Key);
        Assert.NotEqual(Fandom.CityKey(""), Key);
        double[] stock = { 0.8, -0.3, 0, 1.2, -2 };
        // The clone shows that the allocation depends on the stock values, not on which array
        // instance holds them.
        Assert.Equal(Teams(stock, 1.5), Teams((double[])stock.Clone(), 1.5));
        // A null stock is accepted, and changing only the city key changes the allocation.
        Assert.NotEqual(Teams(null, 1), Enumerable.Range(0, City).Select(id => Fandom.TeamOf(Fandom.CityKey(""), id, 0.2, null, 1, 0.3)));
    }

    [Theory]
    [InlineData(0.2)]
    public void AboutNonFanShareFollowNoTeamWhateverTheStock(double neutral)
    {
        // `calm` has no stock and no swing, while `moved` lifts team 1 by 2.5 with swing 2.
        int[] calm = Teams(null, 0, neutral), moved = Teams(Raised(1, 2.5), 2, neutral);
        // With neutral 0.2, between 0.185 and 0.215 of the city must follow no team, which is 3700
        // to 4300 of the 20000.
        Assert.InRange(calm.Count(t => t < 0) / (double)City, neutral - 0.015, neutral + 0.015);
        // The same citizens are neutral in both runs, so stock never moves anyone into or out of
        // having no team.
        Assert.Equal(calm.Select(t => t < 0), moved.Select(t => t < 0));
        // With no stock, fans split evenly: each team holds (1 - 0.2) / 5 = 0.16 of the city,
        // within 0.015.
        for (int t = 0; t < 5; t++)
            Assert.InRange(calm.Count(x => x == t) / (double)City, (1 - neutral) / 5 - 0.015, (1 - neutral) / 5 + 0.015);
    }

    [Theory]
    [InlineData(0.0, 0.3)]
    [InlineData(2.0, 1.0)]
    public void NoSwingAndDieHardsNeverMove(double swing, double dieHards)
    {
        // Both cases must leave every citizen in place: swing 0 with 30% die-hards, and swing 2
        // with everyone a die-hard.
        int[] before = Teams(null, swing, 0.2, dieHards);
        Assert.Equal(before, Teams(Raised(4, 2.5), swing, 0.2, dieHards));
        Assert.Equal(before, Teams(new double[] { -2.5, 2.5, -1, 1, 0 }, swing, 0.2, dieHards));
        // A die-hard keeps their team in a city where everyone else may move.
        for (int id = 0; id < 2000; id++)
            if (Fandom.IsDieHard(Key, id, 0.2, 0.3))
                Assert.Equal(Fandom.TeamOf(Key, id, 0.2, null, 2, 0.3), Fandom.TeamOf(Key, id, 0.2, Raised(0, -2.5), 2, 0.3));
    }

    [Theory]
    [InlineData(1.0)]
    public void FansFollowARaisedStockMoreWithMoreSwing(double swing)
    {
        // `after` lifts team 3 by 1 at swing 1, and `fickler` gives it the same lift at swing 2.
        int[] before = Teams(null, swing), after = Teams(Raised(3, 1), swing), fickler = Teams(Raised(3, 1), swing + 1);
        // From an even start of about 3200 fans (0.16 of 20000), team 3 must rise above roughly
        // 3840.
        Assert.True(after.Count(t => t == 3) > before.Count(t => t == 3) * 1.2);
        Assert.True(fickler.Count(t => t == 3) > after.Count(t => t == 3));
        // Nobody leaves the rising team, and everyone who moves goes to it.
        for (int id = 0; id < City; id++)
            Assert.True(before[id] == after[id] || after[id] == 3, $"citizen {id}: {before[id]} to {after[id]}");
    }

    [Fact]
    public void ShareRisesSmoothlyWithStock()
    {
        // Walks team 0's stock from -2.5 upwards in steps of 0.05, comparing each allocation with
        // the one before.
        int[] last = null;
        for (double x = -2.5; x <= 2.5; x += 0.05)
        {
            int[] now = Teams(Raised(0, x), 1);
            if (last != null)
            {
                int gained = now.Count(t => t == 0) - last.Count(t => t == 0);
                int moved = now.Zip(last).Count(p => p.First != p.Second);
                // Team 0 never loses fans as its stock rises, and gains at most 200 citizens (1%
                // of the city) per step.
                Assert.InRange(gained, 0, City / 100);
                // At most 200 citizens change team in total per step, so raising one team barely
                // reshuffles the others.
                Assert.True(moved <= City / 100, $"stock {x:0.00}: {moved} moved");
            }
            last = now;
        }
        // By the last step, team 0 holds more than 9000 citizens, against about 3200 at zero
        // stock.
        Assert.True(last.Count(t => t == 0) > City * 0.45);
    }

    [Theory]
    [InlineData(0, 3)]
    [InlineData(15, 3)]
    [InlineData(35, -1)]
    public void LastResultHonoursSince(double since, int expectedId)
    {
        // Team 0 plays two results, at times 10 and 30, plus an unplayed fixture against team 4.
        // The 2–3 draw at time 20 does not involve team 0.
        var state = new LeagueState();
        state.Fixtures.Add(Played(0, 1, 3, 2, 10));
        state.Fixtures.Add(Played(2, 3, 1, 1, 20));
        state.Fixtures.Add(Played(1, 0, 4, 0, 30));
        state.Fixtures.Add(new Fixture { Team1 = 0, Team2 = 4 });
        // Ids are given in insertion order, 1 to 4, so a result can be checked by its id.
        for (int i = 0; i < state.Fixtures.Count; i++) state.Fixtures[i].Id = i + 1;
        // With `since` at 0 or 15, team 0's latest result is id 3 at time 30. With 35, nothing
        // qualifies, so `LastResult` returns null, which the test maps to -1.
        Assert.Equal(expectedId, Fandom.LastResult(state, 0, since)?.Id ?? -1);
        // Team 4's only fixture is unplayed, so it has no result to return.
        Assert.Null(Fandom.LastResult(state, 4, 0));
    }

    [Fact]
    public void FormerTeamIsTheTeamBeforeTheStockMoved()
    {
        // In the first snapshot kept, team 2's stock stood 2 up; it has fallen back since, so
        // those who went over to team 2 then have left it again, and nobody else has moved.
        var state = new LeagueState();
        // The oldest snapshot has team 2's stock at 2; the newer snapshot and the current stock
        // are all zero.
        state.StockHistory.Add(new StandingSnapshot { Stock = Raised(2, 2) });
        state.StockHistory.Add(new StandingSnapshot { Stock = new double[5] });
        state.Stock = new double[5];
        // Asks every citizen's former team at swing 1 with the same neutral and die-hard shares
        // used by `Teams`.
        int[] former = Enumerable.Range(0, City).Select(id => Fandom.FormerTeam(Key, id, 0.2, state, 1, 0.3)).ToArray();
        Assert.All(former, t => Assert.True(t == -1 || t == 2, $"former team {t}"));
        // Then team 2 had e² / (e² + 4) of the fans who are not die-hards, not a fifth.
        double left = City * 0.8 * 0.7 * (Math.Exp(2) / (Math.Exp(2) + 4) - 0.2);
        // Worked number: e² / (e² + 4) ≈ 0.649, and 0.649 - 0.2 = 0.449. The base is 20000 × 0.8 ×
        // 0.7 = 11200, which gives about 5027 citizens, and the count may fall within 10% of that.
        Assert.InRange(former.Count(t => t == 2), left * 0.9, left * 1.1);
    }

    [Theory]
    [InlineData(3, 1, "Woodpeckers", "3-1")]
    [InlineData(1, 3, "Woodpeckers", "3-1")]
    [InlineData(2, 2, "Woodpeckers", "2-2")]
    public void AnswerNamesTheTeamAndTheResult(int score1, int score2, string opponent, string score)
    {
        // Team 0 met team 2 at time 5, and `Played` makes team 2 the winner only when its score is
        // higher.
        var last = Played(0, 2, score1, score2, 5);
        var lines = new HashSet<string>();
        for (ulong seed = 0; seed < 40; seed++)
        {
            // The plain line is built for team 0 with -1 in the third and last slots and the
            // die-hard flag off; the other calls vary one of these at a time.
            string plain = Fandom.Answer(0, last, -1, seed, false, -1);
            Plain(plain);
            Assert.Contains(opponent, plain);
            // Without a last result, the line for team 0 still names the Bloodhounds.
            Assert.Contains("Bloodhounds", Fandom.Answer(0, null, -1, seed, false, -1));
            string dieHard = Fandom.Answer(0, last, -1, seed, true, -1), former = Fandom.Answer(0, last, -1, seed, false, 4);
            Plain(dieHard);
            Plain(former);
            Assert.NotEqual(plain, dieHard);
            // Passing 4 as the last argument brings the Sugarbirds into the line.
            Assert.Contains("Sugarbirds", former);
            // Passing 0 in the third slot instead of -1 gives a different line for the same seed.
            Assert.NotEqual(plain, Fandom.Answer(0, last, 0, seed, false, -1));
            Plain(Fandom.Answer(-1, null, 0, seed, false, -1));
            // For -1 as the first argument, the line stays printable and never names the
            // Bloodhounds.
            Assert.DoesNotContain("Bloodhounds", Fandom.Answer(-1, null, 0, seed, false, -1));
            // The score is shown with the larger number first, so the 1-3 case still reads "3-1".
            Assert.Contains(score, plain);
            lines.Add(plain);
        }
        // Forty seeds must produce at least three distinct lines, so the wording varies with the
        // seed.
        Assert.True(lines.Count >= 3);
    }

    [Theory]
    [InlineData(5, 2, 1, 5)]
    [InlineData(5, 2, 0, 3)]
    [InlineData(5, 2, 3, 2)]
    [InlineData(5, 2, -1, 1)]
    [InlineData(2, 5, 1, 5)]
    [InlineData(4, 4, 1, 3)]
    [InlineData(4, 4, 0, 2)]
    public void ExchangeIsLivelierBetweenRivals(int score1, int score2, int listener, int expectedWeight)
    {
        // Team 0 met team 1. With listener 1 the weight is 5 after a decided match and 3 after a
        // draw; the other listeners get lower weights, as the data rows give.
        var last = Played(0, 1, score1, score2, 5);
        // Orders the score larger first, so a 2–5 result reads "5-2".
        string score = $"{Math.Max(score1, score2)}-{Math.Min(score1, score2)}";
        var replies = new HashSet<string>();
        for (ulong seed = 0; seed < 30; seed++)
        {
            // Starting from -7 shows that `Exchange` always overwrites the weight.
            int weight = -7;
            var lines = Fandom.Exchange(last, 0, listener, seed, ref weight);
            Assert.Equal(expectedWeight, weight);
            Plain(lines.Value.Item1);
            Plain(lines.Value.Item2);
            Assert.Contains(score, lines.Value.Item1);
            replies.Add(lines.Value.Item2);
        }
        Assert.True(replies.Count >= 2);
        int none = 9;
        // Team 3 did not play this fixture, so no exchange is produced and the weight is set to 0.
        Assert.Null(Fandom.Exchange(last, 3, 0, 1, ref none));
        Assert.Equal(0, none);
    }
}
