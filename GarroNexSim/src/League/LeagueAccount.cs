namespace GarroNex.Sim.League;

/// <summary>
/// A paper-trading ledger over the league: real odds, real settlement, fictional money.
/// </summary>
public sealed class BetBook
{
    public int Placed, Won, Lost, Void;
    public long Staked, Returned;
    public int NextId = 1;
    public List<Bet> Bets = new();
}

/// <summary>
/// One fixture's whole market: money lines, spreads and totals for both sides.
/// </summary>
public sealed class Market
{
    public Fixture Fixture;
    public BetLeg Money1, Money2, Spread1, Spread2, Over, Under;

    public double MeanTotal, MeanMargin;
    public double Win1, Draw, Win2;

    public int[] Margins, Totals;

    /// <summary>
    /// Always yields six legs in this order; any leg not set comes through as null.
    /// </summary>
    public IEnumerable<BetLeg> All
    {
        get
        {
            yield return Money1; yield return Money2;
            yield return Spread1; yield return Spread2;
            yield return Over; yield return Under;
        }
    }
}

public enum LegResult { Pending, Won, Lost, Push }
public enum BetState { Open, Won, Lost, Void, Cashed }

/// <summary>
/// One leg of a bet: a money line, spread or total on one fixture, at quoted odds.
/// </summary>
public sealed class BetLeg
{
    public int FixtureId;
    public BetKind Kind;
    public int Team = -1, Team1 = -1, Team2 = -1;
    public bool Over;
    public double Line;
    public double Odds;
    public LegResult Result;
    public bool Boosted;
    /// <summary>
    /// Group prices that Bet.Odds reads from the first leg when several legs share a fixture.
    /// </summary>
    public double Combo, ComboDraw;

    /// <summary>
    /// Whether another leg is the very same one: same fixture, kind, team, side and line.
    /// </summary>
    public bool Same(BetLeg o) =>
        o is not null && FixtureId == o.FixtureId && Kind == o.Kind && Team == o.Team
        && Over == o.Over && Math.Abs(Line - o.Line) < 1e-2;
}

public sealed class Bet
{
    public int Id, Season;
    public List<BetLeg> Legs = new();
    public int Stake;
    public BetState State;
    public int Payout;
    public bool Paid;
    public double PlacedAt;

    /// <summary>
    /// Multiplies one price per fixture. A single pushed leg counts as 1, so the stake comes back.
    /// Within a same-fixture group, no push uses Combo and a partial push uses ComboDraw, while a
    /// group that pushed entirely counts as 1. Two fixtures at 1.9 and 2.5 give 4.75.
    /// </summary>
    public double Odds => Legs
        .GroupBy(l => l.FixtureId)
        .Aggregate(1.0, (p, g) =>
        {
            var grp = g.ToList();
            bool drawn = grp.Any(l => l.Result == LegResult.Push);
            if (grp.Count == 1) return p * (drawn ? 1 : grp[0].Odds);
            if (!drawn) return p * grp[0].Combo;
            return p * (grp.Any(l => l.Result != LegResult.Push) ? grp[0].ComboDraw : 1);
        });
}
