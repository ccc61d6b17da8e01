using System.Globalization;
using System.Text.RegularExpressions;
using GarroNex.Sim.League;
using SyleRa;
using SyleRa.App;
using Xunit;

namespace GarroNex.Tests;

[Collection("World")]
public class BetTests
{
    /// <summary>A price's tile on the board.</summary>
    static string Label(BetLeg leg) => BetsPage.LegText(leg) + "  " + Odds.Format(leg.Odds);

    static int Stake(string screen) => int.Parse(Regex.Match(screen, @"\nSTAKE (\d+)\n").Groups[1].Value);

    /// <summary>The markets of the next fixtures, as the board shows them.</summary>
    static Market[] Markets(int count) => Play.Engine.State.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).Take(count)
        .Select(f => Play.Engine.MarketFor(f, LeagueHost.BetEdge)).ToArray();

    /// <summary>A new game at 08:00, at the cruncher on LeagueNet's board.</summary>
    static string Board(Play p)
    {
        p.W.NewGame();
        p.W.Computer();
        p.W.Open("LeagueNet");
        p.W.Click("BETS");
        return p.W.Click("BOARD");
    }

    /// <summary>Clicks a price of the board's n-th fixture (tiles of earlier fixtures may read the same).</summary>
    static string Pick(Play p, Market[] board, int fixture, BetLeg leg) =>
        p.W.Click(Label(leg), 1 + board.Take(fixture).Sum(m => m.All.Count(o => Label(o) == Label(leg))));

    [Fact]
    public void ABetFromTheBoardTakesTheStakeAtTheSlipsParlayPrice()
    {
        using var p = new Play();
        var screen = Board(p);
        var board = Markets(2);
        Assert.All(board.SelectMany(m => m.All), leg => Assert.Contains($"\n[{Label(leg)}]\n", screen));

        Pick(p, board, 0, board[0].Over);
        var slip = Pick(p, board, 1, board[1].Money2);
        int stake = Stake(slip);
        double price = board[0].Over.Odds * board[1].Money2.Odds;
        string wins = Math.Round(stake * price, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture);
        Assert.Contains($"\nPARLAY x2 PAYS {Odds.Format(price)}\n{stake} WINS {wins}!\n", slip);

        Assert.Contains("IT'S ON! BET #1", p.W.Click("PLACE BET"));
        Assert.Equal(500 - stake, p.W.Gameplay.money);
        var bet = Assert.Single(Play.Engine.State.Book.Bets);
        Assert.Equal(stake, bet.Stake);
        Assert.Equal(new[] { board[0].Fixture.Id, board[1].Fixture.Id }, bet.Legs.Select(l => l.FixtureId));
        Assert.Contains($"Bet #1 placed: {stake} cr at {Odds.Format(price)}", p.Log);
    }

    [Fact]
    public void AStakeAboveTheMoneyOrABetOnTheMatchOnAirIsRefused()
    {
        using var p = new Play();
        Board(p);
        var leg = Markets(1)[0].Money1;
        int stake = Stake(p.W.Click(Label(leg)));
        p.W.Gameplay.money = stake - 1;
        Assert.Contains("\nNOT ENOUGH CROWS\n", p.W.Click("PLACE BET"));
        Assert.Equal(stake - 1, p.W.Gameplay.money);

        // The pick is still on the slip when its match goes on air.
        p.W.Gameplay.money = 500;
        p.W.Wait(1.99);
        p.Until(() => Director.Live is { Started: true });
        Assert.Equal(leg.FixtureId, Director.Live.Setup.Fixture.Id);
        Assert.Contains("\nPICK A PRICE FIRST!\n", p.W.Click("PLACE BET"));
        Assert.Equal("BETTING HAS CLOSED ON A MATCH", LeagueHost.PlaceBet(new[] { leg }, stake, out var bet));
        Assert.Null(bet);
        Assert.Equal(500, p.W.Gameplay.money);
        Assert.Empty(Play.Engine.State.Book.Bets);
    }

    [Fact]
    public void AfterTheMatchTheBetsSettleAndThePayoutReachesTheMoney()
    {
        using var p = new Play();
        Board(p);
        var market = Markets(1)[0];
        // Over and under the same total: one of the two comes good.
        p.W.Click(Label(market.Over));
        int stake = Stake(p.W.Click("PLACE BET"));
        p.W.Click(Label(market.Under));
        p.W.Click("PLACE BET");
        Assert.Equal(500 - 2 * stake, p.W.Gameplay.money);
        p.W.Leave();

        p.W.Sleep(3);                             // the 10:00 match is resolved without broadcast
        p.W.Step();                               // and the bets are paid on the next frame
        var bets = Play.Engine.State.Book.Bets;
        Assert.Equal(2, bets.Count);
        Assert.All(bets, b => Assert.True(b.State != BetState.Open && b.Paid));
        Assert.True(bets.Sum(b => b.Payout) > 0);
        Assert.Equal(500 - 2 * stake + bets.Sum(b => b.Payout), p.W.Gameplay.money);
        foreach (var b in bets.Where(b => b.Payout > 0))     // a lost bet has nothing to pay
            Assert.Contains($"Bet #{b.Id} {b.State.ToString().ToLowerInvariant()}: {b.Payout} cr paid (stake {stake}).", p.Log);
    }
}
