namespace GarroNex.Sim.League;

public static class Odds
{
    // American for the board — whole numbers in steps of 5.
    public static int ToAmerican(double dec)
    {
        // Rounds up to a multiple of 5: 2.33 gives 133.3 and then +135. The epsilon keeps exact
        // steps exact, so 2.5 gives +150.
        if (dec >= 2) return (int)Math.Ceiling((dec - 1) * 100 / 5 - 1e-9) * 5;
        // 1.75 gives 100 / 0.75 = 133.3, floored to -130. Prices just under 2 (1.99 gives 100)
        // come out as +100. Both roundings lengthen the price, never shorten it.
        int a = (int)Math.Floor(100 / (dec - 1) / 5 + 1e-9) * 5;
        return a > 100 ? -a : 100;
    }

    // Back to the multiplier — what the wallet is actually credited at, and what
    // a boost multiplies, so the two can never disagree by a rounding step.
    public static double FromAmerican(int am) => am > 0 ? 1 + am / 100.0 : 1 + 100.0 / -am;

    public static string Format(double dec)
    {
        int a = ToAmerican(dec);
        return a > 0 ? "+" + a : a.ToString();
    }

    // Decimal price for win probability p with the book's edge, clamped and rounded to a board number.
    public static double Price(double p, double edge)
    {
        // p = 0.6 with edge 0.05 gives 1.75, quoted at -130, which pays 1.769. Both clamps keep
        // dec at or above 1.02, so ToAmerican never divides by zero.
        p = Math.Min(0.97, Math.Max(0.02, p));
        double dec = 1 / p * (1 + edge);
        dec = Math.Min(51, Math.Max(1.02, dec));
        return FromAmerican(ToAmerican(dec));
    }

    /// <summary>
    /// margin is team1's score minus team2's, and team1 is team1's index. The comparison below
    /// reads as (leg.Team == team1) == t1. A spread of -1.5 needs a win by 2; whole-number lines
    /// and totals can push.
    /// </summary>
    public static LegResult Grade(BetLeg leg, int team1, int margin, int total)
    {
        switch (leg.Kind)
        {
            case BetKind.Moneyline:
                if (margin == 0) return LegResult.Push;
                bool t1 = margin > 0;
                return leg.Team == team1 == t1 ? LegResult.Won : LegResult.Lost;
            case BetKind.Spread:
                double s = (leg.Team == team1 ? margin : -margin) + leg.Line;
                return s > 0 ? LegResult.Won : s < 0 ? LegResult.Lost : LegResult.Push;
            default:
                double d = total - leg.Line;
                if (d == 0) return LegResult.Push;
                return (d > 0) == leg.Over ? LegResult.Won : LegResult.Lost;
        }
    }

    // Same rule from raw scores.
    public static LegResult Settle(BetLeg leg, int team1, int score1, int score2)
    {
        switch (leg.Kind)
        {
            case BetKind.Moneyline:
                if (score1 == score2) return LegResult.Push;
                bool t1 = score1 > score2;
                return leg.Team == team1 == t1 ? LegResult.Won : LegResult.Lost;
            case BetKind.Spread:
                double s = (leg.Team == team1 ? score1 - score2 : score2 - score1) + leg.Line;
                return s > 0 ? LegResult.Won : s < 0 ? LegResult.Lost : LegResult.Push;
            default:
                double d = score1 + score2 - leg.Line;
                if (d == 0) return LegResult.Push;
                return (d > 0) == leg.Over ? LegResult.Won : LegResult.Lost;
        }
    }
}
