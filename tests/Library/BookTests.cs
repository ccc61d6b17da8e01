/*
 * Checks the betting book. `LeagueEngine.MarketFor` turns a fixture's simulated margins and totals
 * into money-line, spread and total prices at a given edge. `Quote` prices a slip of legs,
 * `PlaceBet` records it against stake and open-bet limits, and playing fixtures settles open bets.
 * The helpers regrade the market's own simulation samples with `Odds.Grade`, so every price can be
 * recomputed independently of the engine. `Snap` applies the same rounding through American odds
 * that the engine's prices carry. Odds formatting and single-leg grading are then checked on fixed
 * scores.
 */
using GarroNex.Sim;
using GarroNex.Sim.League;
using Xunit;

namespace GarroNex.Tests;

public class BookTests
{
    /// <summary>
    /// The edge passed to every pricing call; same-fixture prices below scale by 1 + Edge once per
    /// leg.
    /// </summary>
    const double Edge = 0.05;

    static LeagueEngine New(ulong seed) => LeagueEngine.New(new LeagueConfig(), seed);

    /// <summary>
    /// Rounds a decimal price through its American form, so a recomputed price matches the engine's
    /// rounded one.
    /// </summary>
    static double Snap(double dec) => Odds.FromAmerican(Odds.ToAmerican(dec));

    /// <summary>
    /// Counts the simulations in which every given leg grades Won, where `Margins[i]` and
    /// `Totals[i]` describe simulation i from team1's side.
    /// </summary>
    static int Count(Market m, int team1, params BetLeg[] legs) => Enumerable.Range(0, m.Margins.Length)
        .Count(i => legs.All(l => Odds.Grade(l, team1, m.Margins[i], m.Totals[i]) == LegResult.Won));

    [Fact]
    public void TheMarketPricesAFixtureFromItsSimulations()
    {
        var e = New(3);
        var f = e.Next();
        var m = e.MarketFor(f, Edge);

        int n = m.Margins.Length;
        // Win shares are the fractions of simulations with a positive or negative margin; the rest
        // are draws, so the three shares sum to 1.
        Assert.Equal((m.Win1, m.Win2), (m.Margins.Count(x => x > 0) / (double)n, m.Margins.Count(x => x < 0) / (double)n));
        Assert.Equal(1, m.Win1 + m.Draw + m.Win2, 9);
        Assert.Equal((f.Team1, f.Team2), (m.Money1.Team, m.Money2.Team));
        // The money line prices the win chance given a decided match: Win1 0.5 and Win2 0.3 price
        // 0.625 at the edge.
        Assert.Equal(Odds.Price(m.Win1 / (m.Win1 + m.Win2), Edge), m.Money1.Odds);

        // The favourite gives the half-line whose cover rate is nearest to even.
        var (fav, dog) = m.MeanMargin >= 0 ? (m.Spread1, m.Spread2) : (m.Spread2, m.Spread1);
        // Measures how far from 0.5 the favourite's cover rate lies when it gives `line` runs.
        double Cover(double line) => Math.Abs(Count(m, f.Team1, new BetLeg { Kind = BetKind.Spread, Team = fav.Team, Line = -line }) / (double)n - 0.5);
        Assert.All(new[] { 0.5, 1.5, 2.5, 3.5 }, l => Assert.True(Cover(-fav.Line) <= Cover(l)));
        // The underdog's line mirrors the favourite's, and the favourite's odds price its own
        // cover rate across the simulations.
        Assert.Equal((-fav.Line, Odds.Price(Count(m, f.Team1, fav) / (double)n, Edge)), (dog.Line, fav.Odds));
        // Over and under share one line and differ only in their `Over` flag.
        Assert.Equal((m.Over.Line, true, false), (m.Under.Line, m.Over.Over, m.Under.Over));
        Assert.Equal(Odds.Price(Count(m, f.Team1, m.Over) / (double)n, Edge), m.Over.Odds);

        // Asking again returns the same market object.
        Assert.Same(m, e.MarketFor(f, Edge));
        // Raising team1's tireur by 15 Bat must yield a recomputed market in which team1 wins more
        // often.
        e.PlayerById(Roster.Keys[f.Team1] + "-tireur")!.Bat += 15;
        Assert.True(e.MarketFor(f, Edge).Win1 > m.Win1);
    }

    [Fact]
    public void QuotesPriceSinglesParlaysAndSameFixtureCombinations()
    {
        var e = New(3);
        var (f1, f2) = (e.State.Fixtures[0], e.State.Fixtures[1]);
        var (m1, m2) = (e.MarketFor(f1, Edge), e.MarketFor(f2, Edge));

        // `Quote` returns null on success or an error string otherwise, and passes out the copied
        // legs and the combined odds. A single leg keeps its own price.
        Assert.Null(e.Quote(new[] { m1.Money1 }, Edge, -1, out var legs, out var odds));
        Assert.Equal(m1.Money1.Odds, odds);
        Assert.Null(e.Quote(new[] { m1.Money1, m2.Over }, Edge, -1, out legs, out odds));
        // Legs on different fixtures multiply their prices.
        Assert.Equal(m1.Money1.Odds * m2.Over.Odds, odds, 9);

        // Legs on one fixture are priced on the simulated matches that win them all.
        Assert.Null(e.Quote(new[] { m1.Spread1, m1.Over }, Edge, -1, out legs, out odds));
        int n = m1.Margins.Length, hits = Count(m1, f1.Team1, m1.Spread1, m1.Over);
        // Worked number: with n 1000 and 300 simulations winning both legs, the price is 1.1025 ×
        // 1000 / 300 = 3.675 before `Snap`.
        Assert.Equal(Snap((1 + Edge) * (1 + Edge) * n / hits), odds);
        // Without a money line, every leg carries the group price in `Combo`, and `ComboDraw`
        // stays 0.
        Assert.All(legs, l => Assert.Equal((odds, 0.0), (l.Combo, l.ComboDraw)));

        // With a money line, a draw that wins the other legs pays at their own price.
        Assert.Null(e.Quote(new[] { m1.Money1, m1.Over }, Edge, -1, out legs, out odds));
        // `decided` counts the simulations where the over wins, and `both` counts those where both
        // legs win.
        int decided = Count(m1, f1.Team1, m1.Over), both = Count(m1, f1.Team1, m1.Money1, m1.Over);
        int drawHits = Enumerable.Range(0, n).Count(i => m1.Margins[i] == 0 && m1.Totals[i] > m1.Over.Line);
        double wn = Snap((1 + Edge) * n / decided);
        // `wn` is the over's own price, paid when a draw pushes the money line. The group price
        // takes the draw's share of return, drawHits / n × wn, off (1 + Edge)² and spreads the
        // rest over the rate at which both legs win.
        Assert.Equal((wn, Snap(((1 + Edge) * (1 + Edge) - (double)drawHits / n * wn) / ((double)both / n))), (legs[0].ComboDraw, odds));
        // `Quote` works on copies, leaving the market's own leg with `Combo` 0.
        Assert.NotSame(m1.Money1, legs[0]);
        Assert.Equal(0, m1.Money1.Combo);
    }

    [Theory]
    [InlineData("none", "PICK SOMETHING FIRST")]
    [InlineData("five", "4 PICKS AT MOST")]
    [InlineData("played", "BETTING HAS CLOSED ON A MATCH")]
    [InlineData("twice", "ONE PICK PER MARKET")]
    [InlineData("moved", "THE LINE HAS MOVED")]
    [InlineData("contrary", "NO PRICE ON THAT COMBINATION")]
    public void QuotesRefuseBadSlips(string slip, string error)
    {
        var e = New(3);
        // Playing the first fixture closes betting on fixture id 1.
        e.PlayNext();
        var f = e.Next();
        var m = e.MarketFor(f, Edge);
        // The bad slips are: no legs; five legs against a cap of four; a closed fixture; both
        // money lines of one fixture; a total line one off the market's; and a pair that no
        // simulation wins together.
        var picks = slip switch
        {
            "none" => new BetLeg[0],
            "five" => e.State.Fixtures.Skip(1).Take(5).Select(x => new BetLeg { FixtureId = x.Id, Team = x.Team1 }).ToArray(),
            "played" => new[] { new BetLeg { FixtureId = 1 } },
            "twice" => new[] { m.Money1, m.Money2 },
            "moved" => new[] { new BetLeg { FixtureId = f.Id, Kind = BetKind.Total, Over = true, Line = m.Over.Line + 1 } },
            // The underdog to win while the favourite covers.
            "contrary" => m.MeanMargin >= 0 ? new[] { m.Money2, m.Spread1 } : new[] { m.Money1, m.Spread2 },
            _ => new[] { m.Money1 },
        };
        Assert.Equal(error, e.Quote(picks, Edge, -1, out _, out _));
    }

    [Theory]
    [InlineData(5, 0, "MINIMUM STAKE 10")]
    [InlineData(1001, 0, "MAXIMUM STAKE 1000")]
    [InlineData(100, 2, "2 OPEN BETS AT MOST")]
    public void PlacingRefusesStakesOutOfBoundsAndTooManyOpenBets(int stake, int open, string error)
    {
        var e = New(3);
        var m = e.MarketFor(e.Next(), Edge);
        // The arguments include stake 10, a minimum of 10, a maximum of 1000 and at most 2 open
        // bets; these loops fill the open slots first.
        for (int i = 0; i < open; i++) Assert.Null(e.PlaceBet(new[] { m.Money1 }, 10, Edge, 10, 1000, 2, -1, 0, out _));

        // A refused bet comes back null and changes neither the placed count nor the bet list.
        Assert.Equal(error, e.PlaceBet(new[] { m.Money1 }, stake, Edge, 10, 1000, 2, -1, 0, out var bet));
        Assert.Null(bet);
        Assert.Equal((open, open), (e.State.Book.Placed, e.State.Book.Bets.Count));
    }

    [Fact]
    public void BetsSettleOnTheirFixturesResults()
    {
        // Seed 2's first fixture is decided and its second drawn, so money lines on it push.
        var e = New(2);
        var (f1, f2) = (e.State.Fixtures[0], e.State.Fixtures[1]);
        var (m1, m2) = (e.MarketFor(f1, Edge), e.MarketFor(f2, Edge));
        var slips = new[]
        {
            new[] { m1.Money1 }, new[] { m1.Money2 }, new[] { m2.Money1 }, new[] { m1.Over, m2.Under },
            new[] { m1.Money2, m2.Money2 }, new[] { m1.Money1, m2.Money2 }, new[] { m2.Money1, m2.Over },
        };
        // Stakes of 100 to 106 differ per slip, and the limits (minimum 1, maximum 1000, up to 10
        // open) let all seven through.
        var bets = slips.Select((s, i) =>
        {
            Assert.Null(e.PlaceBet(s, 100 + i, Edge, 1, 1000, 10, -1, 5.5, out var bet));
            return bet!;
        }).ToList();

        // Plays the two fixtures in order and, after each one, re-checks every bet that was still
        // open before it.
        foreach (var f in new[] { f1, f2 })
        {
            var open = bets.Where(b => b.State == BetState.Open).ToList();
            Assert.Same(f, e.PlayNext().Fixture);
            foreach (var b in open)
            {
                // Each leg on the fixture just played takes `Odds.Settle`'s grade for that score.
                Assert.All(b.Legs.Where(l => l.FixtureId == f.Id),
                    l => Assert.Equal(Odds.Settle(l, f.Team1, f.Score1, f.Score2), l.Result));
                // One lost leg loses the slip at once.
                var expected = b.Legs.Any(l => l.Result == LegResult.Lost) ? BetState.Lost
                    : b.Legs.Any(l => l.Result == LegResult.Pending) ? BetState.Open
                    : b.Legs.All(l => l.Result == LegResult.Push) ? BetState.Void : BetState.Won;
                Assert.Equal(expected, b.State);
                // A winning payout is stake × odds rounded half away from zero; for example, 101 ×
                // 2.35 = 237.35 pays 237. A void bet refunds its stake.
                Assert.Equal(expected == BetState.Won ? (int)Math.Round(b.Stake * b.Odds, MidpointRounding.AwayFromZero)
                    : expected == BetState.Void ? b.Stake : 0, b.Payout);
            }
        }
        var book = e.State.Book;
        // Fixture 1's team2 won, so `Money1` lost and `Money2` won; fixture 2 was drawn, so its
        // money line is void.
        Assert.Equal(new[] { BetState.Lost, BetState.Won, BetState.Void }, bets.Take(3).Select(b => b.State));
        // A pushed leg counts as 1; a same-fixture group with a pushed money line pays the other legs' price.
        Assert.Equal(m1.Money2.Odds, bets[4].Odds);
        // If that same-fixture slip won, its money line pushed on the draw, so it pays the over's
        // own price held in `ComboDraw`.
        Assert.Equal(bets[6].Legs[0].ComboDraw, bets[6].State == BetState.Won ? bets[6].Odds : bets[6].Legs[0].ComboDraw);
        Assert.Equal((7, 7), (book.Placed, book.Won + book.Lost + book.Void));
        Assert.Equal((bets.Sum(b => (long)b.Stake), bets.Sum(b => (long)b.Payout)), (book.Staked, book.Returned));
        // `UnpaidBets` lists the won and void bets in placement order, since only those return
        // money.
        Assert.Equal(bets.Where(b => b.State != BetState.Lost), e.UnpaidBets());
    }

    [Theory]
    [InlineData(2.5, "+150")]
    [InlineData(1.99, "+100")]
    [InlineData(1.75, "-130")]
    public void OddsFormatAsAmericanInStepsOfFive(double dec, string shown)
    {
        // These rows fix the shown steps: 2.5 shows +150, 1.99 shows +100 and 1.75 shows -130.
        Assert.Equal(shown, Odds.Format(dec));
        // Converting back and forth again leaves the American figure unchanged.
        Assert.Equal(Odds.ToAmerican(dec), Odds.ToAmerican(Odds.FromAmerican(Odds.ToAmerican(dec))));
    }

    [Theory]
    [InlineData(BetKind.Moneyline, true, false, 0, 3, 1, LegResult.Won)]
    [InlineData(BetKind.Moneyline, false, false, 0, 2, 2, LegResult.Push)]
    [InlineData(BetKind.Spread, true, false, -1.5, 3, 2, LegResult.Lost)]
    [InlineData(BetKind.Spread, true, false, -1.5, 4, 2, LegResult.Won)]
    [InlineData(BetKind.Spread, false, false, 1, 3, 2, LegResult.Push)]
    [InlineData(BetKind.Total, false, true, 4.5, 3, 2, LegResult.Won)]
    [InlineData(BetKind.Total, false, false, 4.5, 3, 2, LegResult.Lost)]
    [InlineData(BetKind.Total, false, true, 5, 3, 2, LegResult.Push)]
    public void LegsGradeOnTheScore(BetKind kind, bool onTeam1, bool over, double line, int s1, int s2, LegResult result)
    {
        // Team 4 is team1 and team 2 is team2 here, and total legs use -1 as their team.
        var leg = new BetLeg { Kind = kind, Team = kind == BetKind.Total ? -1 : onTeam1 ? 4 : 2, Over = over, Line = line };
        // Grading on the margin and the total agrees with settling on the raw scores. For example,
        // team1 at -1.5 wins 4–2 but loses 3–2, and team2 at +1 pushes a one-run loss.
        Assert.Equal(result, Odds.Grade(leg, 4, s1 - s2, s1 + s2));
        Assert.Equal(result, Odds.Settle(leg, 4, s1, s2));
    }
}
