namespace GarroNex.Sim.League;

/// <summary>
/// The bookmaker: pre-game prices read off simulated matches, slip placement and quoting,
/// combination pricing, and settlement of the bets on each committed fixture.
/// </summary>
public sealed partial class LeagueEngine
{
    /// <summary>
    /// One cached market per fixture id. It is replaced, not added to, when the key changes.
    /// </summary>
    readonly Dictionary<int, (string Key, Market Market)> _markets = new();

    /// <summary>The bookmaker's prices for a fixture. Deterministic per state, and cached
    /// against a key of the edge, the boost and the matchday lineups.</summary>
    public Market MarketFor(Fixture f, double edge)
    {
        // Throwaway absent lists let this apply the same reserve substitution as Prepare, so
        // prices follow the lineup that will actually play.
        var home = MatchdayTeam(f.Team1, new List<Player>());
        var away = MatchdayTeam(f.Team2, new List<Player>());
        // A change to any matchday player's id or ratings reprices the fixture. Edge is keyed to 4
        // places and boost to 3, so smaller changes reuse the cached market.
        var key = $"{edge:0.0000}|{BoostSize:0.000}|{string.Join(",", home.Players.Concat(away.Players).Select(p => $"{p.Id}:{p.Lob}:{p.Bat}:{p.Field}"))}";
        if (_markets.TryGetValue(f.Id, out var hit) && hit.Key == key) return hit.Market;

        // The seed depends only on the base seed and the fixture id. A reprice after a lineup
        // change reuses the same draws, so only the lineup moves the prices.
        var seed = Rng.Mix(State.BaseSeed ^ 0x5B00C0FFEEul, (ulong)f.Id + 0x9000);
        var margins = new int[MarketSims]; var totals = new int[MarketSims];
        int wins = 0, other = 0;
        for (int s = 0; s < MarketSims; s++)
        {
            var r = Simulator.PlayMatch(home, away, MatchRules, MatchModel, Rng.Mix(seed, (ulong)s));
            margins[s] = r.Score1 - r.Score2; totals[s] = r.Score1 + r.Score2;
            // A draw adds to neither count, so Draw is the remainder.
            if (r.Score1 > r.Score2) wins++; else if (r.Score2 > r.Score1) other++;
        }

        double n = MarketSims;
        var market = new Market { Fixture = f, Win1 = wins / n, Win2 = other / n, Draw = (n - wins - other) / n,
            MeanMargin = margins.Average(), MeanTotal = totals.Average(), Margins = margins, Totals = totals };
        BetLeg MarketLeg(BetKind kind, int team, bool over, double line, double p) => new BetLeg
        {
            FixtureId = f.Id, Kind = kind, Team = team, Over = over, Line = line,
            Odds = Odds.Price(p, edge), Team1 = f.Team1, Team2 = f.Team2,
        };

        // Money line: priced on the decided matches only.
        double wp = Math.Max(1, wins + other);
        // Example: 2,000 wins, 1,200 losses and 800 draws price team 1 at 2000/3200 = 0.625. The
        // Max(1, ...) stops an all-draw run from dividing by zero.
        market.Money1 = MarketLeg(BetKind.Moneyline, f.Team1, false, 0, wins / wp);
        market.Money2 = MarketLeg(BetKind.Moneyline, f.Team2, false, 0, other / wp);

        // Ties go to team 1 as favourite.
        bool fav1 = market.MeanMargin >= 0;
        // Spread: the half-line whose cover rate is closest to 50%.
        double line = 0.5, share = 0.5, best = double.MaxValue;
        foreach (var l in new[] { 0.5, 1.5, 2.5, 3.5 })
        {
            // Margins are whole runs, so a half-line never pushes. At 1.5 the favourite must win
            // by two or more.
            double cover = margins.Count(x => (fav1 ? x : -x) > l) / n;
            if (Math.Abs(cover - 0.5) < best) { best = Math.Abs(cover - 0.5); line = l; share = cover; }
        }
        // The favourite's leg carries the negative line at its cover rate, and the other side gets
        // the complement.
        market.Spread1 = MarketLeg(BetKind.Spread, f.Team1, false, fav1 ? -line : line, fav1 ? share : 1 - share);
        market.Spread2 = MarketLeg(BetKind.Spread, f.Team2, false, fav1 ? line : -line, fav1 ? 1 - share : share);

        // Total: the X.5 closest to the coin flip, over then under at the same line.
        best = double.MaxValue;
        double total = 5.5, overShare = 0.5;
        // Twelve candidate lines, 1.5 to 12.5. The strict < in the comparison keeps the lower line
        // on a tie.
        for (double tl = 1.5; tl <= 12.5; tl += 1)
        {
            double ov = totals.Count(x => x > tl) / n;
            if (Math.Abs(ov - 0.5) < best) { best = Math.Abs(ov - 0.5); total = tl; overShare = ov; }
        }
        market.Over = MarketLeg(BetKind.Total, -1, true, total, overShare);
        market.Under = MarketLeg(BetKind.Total, -1, false, total, 1 - overShare);

        // Boost: one fixture in three gets a raised price on one of its six legs.
        if (BoostSize > 0)
        {
            // The boost is chosen by a hash of the base seed and the fixture id, so a fixture gets
            // the same boost, or none, every time it is priced.
            var h = Rng.Mix(State.BaseSeed ^ 0xB0057EDul, (ulong)f.Id);
            if (h % BoostOneIn == 0)
            {
                // Bits above the lowest eight choose the leg, which keeps that choice apart from
                // the one-in-BoostOneIn test. The index is taken mod 6, matching the six legs set
                // above.
                var legs = market.All; var pick = legs.ElementAt((int)((h >> 8) % 6ul));
                // The boosted decimal price is capped at 51, then round-tripped through American
                // odds to land on a quotable price. For example, 1.90 with a 0.1 boost gives 2.09
                // before snapping.
                pick.Odds = Odds.FromAmerican(Odds.ToAmerican(Math.Min(51, pick.Odds * (1 + BoostSize))));
                pick.Boosted = true;
            }
        }

        _markets[f.Id] = (key, market);
        return market;
    }

    /// <summary>Place a slip. Returns an error message, or null when the bet was placed.</summary>
    public string? PlaceBet(IList<BetLeg> picks, int stake, double edge, int minStake, int maxStake,
        int maxOpenBets, int lockedFixture, double gameTime, out Bet? bet)
    {
        bet = null;
        if (stake < minStake) return $"MINIMUM STAKE {minStake}";
        if (stake > maxStake) return $"MAXIMUM STAKE {maxStake}";
        if (State.Book.Bets.Count(b => b.State == BetState.Open) >= maxOpenBets)
            return $"{maxOpenBets} OPEN BETS AT MOST";

        // Stake and open-bet checks come first, so a rejected stake never triggers the market
        // simulations.
        var err = Quote(picks, edge, lockedFixture, out var legs, out _);
        if (err != null) return err;

        var book = State.Book;
        // The slip keeps the legs as Quote just repriced them, not the caller's picks.
        bet = new Bet { Id = book.NextId++, Season = State.Season, Stake = stake, Legs = legs, PlacedAt = gameTime };
        book.Bets.Add(bet);
        book.Placed++;
        return null;
    }

    /// <summary>Price a slip. Returns an error message, or null with the priced legs and the
    /// total odds.
    ///
    /// A single leg on a fixture prices at its market's own odds (boost included). Several legs
    /// on one fixture are a combination and are priced from the simulated matches of that
    /// fixture's market, snapped to a legal price.</summary>
    public string? Quote(IList<BetLeg> picks, double edge, int lockedFixture,
        out List<BetLeg> legs, out double odds)
    {
        // Clamps a decimal price to 1.02..101 and then rounds it through American odds.
        double Snap(double dec) => Odds.FromAmerican(Odds.ToAmerican(Math.Min(101, Math.Max(1.02, dec))));

        legs = new List<BetLeg>(); odds = 1;
        // On any error, odds and legs are not a valid quote. Legs may already hold earlier
        // fixtures' legs.
        if (picks == null || picks.Count == 0) return "PICK SOMETHING FIRST";
        if (picks.Count > MaxLegs) return $"{MaxLegs} PICKS AT MOST";

        // Legs on different fixtures multiply. Legs on one fixture share the same simulated
        // matches and are priced together below.
        foreach (var match in picks.GroupBy(p => p.FixtureId))
        {
            var f = State.Fixtures.FirstOrDefault(x => x.Id == match.Key);
            // lockedFixture is closed before it has been marked played.
            if (f == null || f.Played || f.Id == lockedFixture) return "BETTING HAS CLOSED ON A MATCH";
            // Two picks of one kind on a fixture, such as both money lines, are refused.
            if (match.Select(p => p.Kind).Distinct().Count() != match.Count()) return "ONE PICK PER MARKET";

            var market = MarketFor(f, edge);
            var ours = new List<BetLeg>();
            foreach (var pick in match)
            {
                var m = market.All.FirstOrDefault(o => o.Same(pick));
                if (m == null) return "THE LINE HAS MOVED";
                // The legs are copies, so writing Combo and ComboDraw below never touches the
                // cached market's legs.
                ours.Add(new BetLeg
                {
                    FixtureId = m.FixtureId, Kind = m.Kind, Team = m.Team, Over = m.Over, Line = m.Line,
                    Odds = m.Odds, Boosted = m.Boosted, Team1 = f.Team1, Team2 = f.Team2,
                });
            }

            // A lone leg keeps its market price, boost included. Combinations are priced from the
            // simulations, so a boost does not carry into them.
            if (ours.Count == 1) { odds *= ours[0].Odds; legs.AddRange(ours); continue; }

            // Combination pricing over the simulated matches. Without a money line every
            // match where all legs win is a hit. With a money line, the other legs are
            // counted first (decided), a draw among those counts separately (drawHits), and
            // the money-line price on a draw is folded into the combination price.
            var otherLegs = ours.Where(l => l.Kind != BetKind.Moneyline).ToList();
            bool mixed = otherLegs.Count < ours.Count;
            int hits = 0, decided = 0, drawHits = 0;
            for (int i = 0; i < market.Margins.Length; i++)
            {
                int margin = market.Margins[i], total = market.Totals[i];
                if (otherLegs.All(l => Odds.Grade(l, f.Team1, margin, total) == LegResult.Won))
                {
                    decided++;
                    // Without a money line, a drawn match in which every leg wins still counts as
                    // a hit.
                    if (!mixed) hits++;
                    else if (margin == 0) drawHits++;
                    else if (ours.All(l => Odds.Grade(l, f.Team1, margin, total) == LegResult.Won)) hits++;
                }
            }
            // With 4,000 samples, 60 hits is 1.5%, which puts a fair price near 66.7 before edge
            // and snapping.
            if (hits < MinComboHits) return "NO PRICE ON THAT COMBINATION";

            int samples = market.Margins.Length;
            double comboDraw = 0, combo;
            if (!mixed)
                combo = Math.Pow(1 + edge, ours.Count) * samples / hits;
            else
            {
                // The price of the non-money-line legs alone, taken over every match in which they
                // all win.
                comboDraw = Snap(Math.Pow(1 + edge, otherLegs.Count) * samples / decided);
                // This sets the price so that hits/samples × price + drawHits/samples × comboDraw
                // equals (1 + edge)^legs.
                combo = (Math.Pow(1 + edge, ours.Count) - (double)drawHits / samples * comboDraw) / (hits / (double)samples);
            }
            combo = Snap(combo);
            // Every leg of the group carries the group price. ComboDraw stays 0 when no money line
            // is on the slip.
            foreach (var l in ours) { l.Combo = combo; l.ComboDraw = comboDraw; }
            odds *= combo;
            legs.AddRange(ours);
        }
        return null;
    }

    /// <summary>Grade the legs of the fixture just committed, settle the bets whose
    /// last leg just resolved, and keep the settled tail trimmed.</summary>
    void SettleBets(Fixture f)
    {
        var book = State.Book;
        foreach (var bet in book.Bets)
        {
            if (bet.State != BetState.Open) continue;
            bool progressed = false;
            foreach (var leg in bet.Legs)
            {
                // Only pending legs on this fixture are graded, so a leg is never graded twice.
                if (leg.FixtureId != f.Id || leg.Result != LegResult.Pending) continue;
                leg.Result = Odds.Settle(leg, f.Team1, f.Score1, f.Score2);
                progressed = true;
            }
            // Bets with no leg on this fixture are skipped, so their totals are counted once, when
            // they settle.
            if (!progressed) continue;

            // One lost leg settles the whole slip at once, even with other legs still pending.
            // Nothing is owed, so it is marked paid.
            if (bet.Legs.Any(l => l.Result == LegResult.Lost))
            { bet.State = BetState.Lost; bet.Payout = 0; bet.Paid = true; book.Lost++; }
            else if (!bet.Legs.All(l => l.Result != LegResult.Pending))
                continue;
            else if (bet.Legs.All(l => l.Result == LegResult.Push))
            { bet.State = BetState.Void; bet.Payout = bet.Stake; book.Void++; }
            else
            { bet.State = BetState.Won; bet.Payout = (int)Math.Round(bet.Stake * bet.Odds, MidpointRounding.AwayFromZero); book.Won++; }

            // Staked and Returned grow at settlement, not at placement.
            book.Staked += bet.Stake; book.Returned += bet.Payout;
        }

        // Settled, paid bets are trimmed oldest first in list order. Unpaid ones are never
        // removed. The i-- keeps the index on the element that slid into place.
        int settled = book.Bets.Count(b => b.State != BetState.Open && b.Paid);
        for (int i = 0; i < book.Bets.Count && settled > KeepSettledBets; i++)
            if (book.Bets[i].State != BetState.Open && book.Bets[i].Paid) { book.Bets.RemoveAt(i--); settled--; }
    }

    /// <summary>The home screen's "your bet paid" tally.</summary>
    public IEnumerable<Bet> UnpaidBets() => State.Book.Bets.Where(b => b.State != BetState.Open && !b.Paid);
}
