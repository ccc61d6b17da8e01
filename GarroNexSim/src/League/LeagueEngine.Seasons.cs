/*
 * Drives the league through its calendar. Next hands out the lowest-id unplayed fixture, and when
 * none is left it opens a playoff stage from the standings or the semifinal winners, or closes the
 * season and builds the next one. Each game goes through Prepare and then Commit. Prepare picks
 * matchday lineups, with reserves filling in for absent starters, and simulates the game with the
 * fixture's own seed. Commit writes the result and then settles bets, moves stock, records stats
 * and statuses, resolves playoff ties, files the report and runs the round-end work. Commit can
 * open the next stage or close the season itself, so Next and Commit share the SeasonClosed flag
 * to keep EndSeason from running twice in one season.
 */
namespace GarroNex.Sim.League;

/// <summary>
/// Seasons, fixtures and the write paths: the season builder, playoff seeding from the
/// standings, the <see cref="Prepare"/>/<see cref="Commit"/> pair every game goes through,
/// stage advancement, and the end-of-season handover.
/// </summary>
public sealed partial class LeagueEngine
{
    static readonly string[] ColourLines =
    {
        "Attendance was down after an evening smog warning.",
        "The floodlights flickered twice in the fourth half-inning. The Boulodrome blames the grid; the grid blames the Boulodrome.",
        "Enforcers cleared a crowd of ticketless fans from the turnstiles before the first lob.",
        "A Starch Kola blimp circled the Boulodrome throughout, as it does every night, whether anyone is playing or not.",
        "Fog rolled in from the harbour during the third half-inning, and the far plate was briefly a matter of faith.",
    };

    /// <summary>
    /// Builds a fresh regular season using the shared _rng, so the schedule's draws advance the RNG
    /// state that Save writes out. Playoff fixtures are added later by AdvanceStage, so the opening
    /// article's count covers regular matches only.
    /// </summary>
    void StartSeason()
    {
        // The stats dictionary is replaced rather than cleared because EndSeason's SeasonRecord
        // holds a reference to the old one. Clearing it would empty that history entry.
        State.Fixtures = new List<Fixture>();
        State.Stats = new Dictionary<string, PlayerSeasonStats>();

        // Regular-season round numbers come from the schedule. The playoffs use round 1 for the
        // semis or a lone final, and round 2 for a final that follows semis.
        foreach (var (round, t1, t2) in Schedule.RoundRobin(5, State.Config.MeetingsPerPair, _rng))
            AddFixture(Stage.Regular, round, t1, t2);

        int opening = State.Fixtures.Count;
        AddArticle(new Article
        {
            Kind = "season", Template = "season-start",
            Headline = $"SEASON {State.Season} OPENS AT THE GEMSTEADER BOULODROME",
            Body = $"The U.A.S. League's season {State.Season} gets under way tonight: " +
                   $"{opening} regular-season matches, then the playoffs. " +
                   $"The {Roster.FullNames[State.DefendingChampion]} defend the title.",
        });
    }

    /// <summary>Add a fixture; its match seed is mixed from the base seed and the fixture id.</summary>
    Fixture AddFixture(Stage stage, int round, int t1, int t2, int seed1 = -1, int seed2 = -1,
        bool replay = false)
    {
        // Ids come from a counter that StartSeason never resets, so they keep rising across
        // seasons, and Next uses them to order play.
        var f = new Fixture
        {
            Id = State.NextFixtureId++, Season = State.Season, Round = round, Stage = stage,
            IsReplay = replay, Team1 = t1, Team2 = t2, Seed1 = seed1, Seed2 = seed2,
        };
        // The seed depends only on the base seed and the id, so a fixture's simulated result does
        // not depend on when it is prepared or on draws from _rng.
        f.MatchSeed = Rng.Mix(State.BaseSeed, (ulong)f.Id);
        State.Fixtures.Add(f);
        return f;
    }

    /// <summary>Next fixture to play, advancing stage and season boundaries as needed.</summary>
    public Fixture Next()
    {
        while (true)
        {
            // Taking the lowest unplayed id means replays and newly opened stages are played after
            // every fixture added before them.
            var fixture = State.Fixtures.Where(x => !x.Played).OrderBy(x => x.Id).FirstOrDefault();
            if (fixture is not null) return fixture;

            // Nothing playable: open the next playoff stage, or close this season and start the next.
            if (!AdvanceStage())
            {
                // Commit may already have closed the season after its last game, and the flag
                // stops a second EndSeason. The flag is then reset for the new season, and the
                // loop goes round to find that season's first fixture.
                if (!State.SeasonClosed) EndSeason();
                State.SeasonClosed = false;
                State.Season++;
                StartSeason();
            }
        }
    }

    /// <summary>Open the next playoff stage from the standings or the semifinal winners.
    /// Returns false when there is no stage left to open.</summary>
    bool AdvanceStage()
    {
        // The stage to open is worked out from which playoff fixtures exist. No playoff fixtures
        // means the regular season has just finished, semis without a final means the semis are
        // done, and an existing final means nothing is left to open. Both callers reach this only
        // when no fixture is unplayed.
        var fixtures = State.Fixtures;
        bool hasSemi = fixtures.Any(f => f.Stage == Stage.Semi);
        bool hasFinal = fixtures.Any(f => f.Stage == Stage.Final);

        var table = Standings();
        if (!hasSemi && !hasFinal)
        {
            if (State.Config.Playoffs == PlayoffFormat.SemisAndFinal)
            {
                // Pairs seeds 1 v 4 and 2 v 3, with the higher seed always as Team1, which matches
                // the article's "top seeds bat first". The seeds are stored for the tie-break in
                // Commit.
                AddFixture(Stage.Semi, 1, table[0].Team, table[3].Team, 1, 4);
                AddFixture(Stage.Semi, 1, table[1].Team, table[2].Team, 2, 3);
                AddArticle(new Article
                {
                    Kind = "playoff", Template = "semis-set", Headline = "DISTRICT SERIES SET",
                    Body = $"{Name(table[0].Team)} meet {Name(table[3].Team)}, and {Name(table[1].Team)} take on {Name(table[2].Team)}, " +
                           "in the District Series, with places in the Starch Series at stake. Top seeds bat first.",
                });
            }
            else
            {
                // Without semis, the top two go straight to a final in round 1.
                AddFixture(Stage.Final, 1, table[0].Team, table[1].Team, 1, 2);
                AddArticle(new Article
                {
                    Kind = "playoff", Template = "final-set",
                    Headline = $"IT'S {Short(table[0].Team).ToUpperInvariant()} AGAINST {Short(table[1].Team).ToUpperInvariant()}",
                    Body = $"The top two meet in the Starch Series: {Name(table[0].Team)} against {Name(table[1].Team)}.",
                });
            }
            return true;
        }

        if (hasSemi && !hasFinal)
        {
            // Only semis with a winner count. A drawn game under the replay rule keeps Winner -1
            // and is skipped in favour of its replay, while under the seed rule Commit has already
            // set a winner. Winners are ordered by seed, so if seeds 4 and 2 win, seed 2 is Team1
            // against seed 4.
            var seeds = fixtures.Where(x => x.Stage == Stage.Semi && x.Played && x.Winner >= 0)
                .Select(x => (winner: x.Winner, seed: x.Winner == x.Team1 ? x.Seed1 : x.Seed2))
                .OrderBy(x => x.seed).ToList();
            // Needs two decided semis, which holds because no fixture is unplayed here. Using
            // round 2 gives the final its own round-end pass, separate from the semis.
            AddFixture(Stage.Final, 2, seeds[0].winner, seeds[1].winner,
                seeds[0].seed, seeds[1].seed);
            AddArticle(new Article
            {
                Kind = "playoff", Template = "final-set",
                Headline = $"IT'S {Short(seeds[0].winner).ToUpperInvariant()} AGAINST {Short(seeds[1].winner).ToUpperInvariant()}",
                Body = $"{Name(seeds[0].winner)} and {Name(seeds[1].winner)} will contest the Starch Series at the Gemsteader Boulodrome.",
            });
            return true;
        }
        // A final already exists, so there is no stage left to open.
        return false;
    }

    /// <summary>Close the season: record the champion, runner-up, table and fan favourite,
    /// let ratings drift back, report the title and settle the season's stock.</summary>
    void EndSeason()
    {
        // Takes the last decided final by id, so after a replayed final the replay is used. A
        // drawn final settled by seed also counts, because Commit has already set its Winner.
        var final = State.Fixtures
            .Where(x => x.Stage == Stage.Final && x.Played && x.Winner >= 0).OrderBy(x => x.Id).Last();
        int champion = final.Winner;
        int runnerUp = final.Winner == final.Team1 ? final.Team2 : final.Team1;

        var record = new SeasonRecord
        {
            Season = State.Season, Champion = champion, RunnerUp = runnerUp,
            FinalTable = Standings().Select(r => r.Team).ToList(), Table = Standings(),
            Stats = State.Stats,
        };

        // Fan favourite for the departing season.
        var fav = State.Stats
            .Where(kv => !PlayerById(kv.Key)!.Reserve)
            .OrderByDescending(kv => kv.Value.Batting.HomeRuns * 2 + kv.Value.Batting.Triples + kv.Value.Batting.RunsBattedIn * 0.1)
            .Select(kv => kv.Key).FirstOrDefault();
        // The fan favourite ranks non-reserve players with stats by home runs × 2 + triples + RBI
        // × 0.1; for example, 3 HR, 1 triple and 20 RBI score 9. If no player qualifies, fav is
        // null and the previous State.FanFavourite stays.
        record.FanFavourite = fav;
        State.History.Add(record);
        // Sets the title holder that the next season's opening article and Facts read.
        State.DefendingChampion = champion;
        if (fav != null) State.FanFavourite = fav;

        // Every player with a stats entry this season gains a season, including reserves who
        // filled in.
        foreach (var p in State.Players.Where(x => State.Stats.ContainsKey(x.Id))) p.SeasonsPlayed++;
        RegressRatings();

        AddArticle(new Article
        {
            Kind = "season", Template = "champions", TeamIndex = champion,
            Headline = $"{Short(champion).ToUpperInvariant()} ARE CHAMPIONS",
            Body = $"The {Roster.FullNames[champion]} are the U.A.S. League champions for season {State.Season}, " +
                   $"beating the {Roster.FullNames[runnerUp]} {Math.Max(final.Score1, final.Score2)}-{Math.Min(final.Score1, final.Score2)} " +
                   $"in the Starch Series. {Roster.Sponsors[champion]} has declared a company holiday; attendance will be taken.",
            Noir = true,
        });

        // Last place is the final entry of the regular-season table. StockFromSeason skips the
        // penalty when that team also reached the final.
        StockFromSeason(champion, runnerUp, record.FinalTable[record.FinalTable.Count - 1]);
        State.SeasonClosed = true;
        // Stock at the handover is filed under the next season's number, as that season's starting
        // point.
        SnapshotStock(State.Season + 1);
    }

    /// <summary>Pull every starter's ratings 40% of the way back towards the roster's originals.</summary>
    void RegressRatings()
    {
        // The baseline ratings come from a fresh Roster.Build(), keyed by player id.
        var baseline = Roster.Build().SelectMany(t => t.Players).ToDictionary(p => p.Id);
        // Reserves, and any player missing from the baseline, keep their ratings.
        foreach (var p in State.Players.Where(p => !p.Reserve && baseline.ContainsKey(p.Id)))
        {
            var orig = baseline[p.Id];
            p.Lob = Pull(p.Lob, orig.Lob);
            p.Bat = Pull(p.Bat, orig.Bat);
            p.Field = Pull(p.Field, orig.Field);
        }

        // Moves a rating 40% of the way towards its original, rounded. A rating of 70 with an
        // original of 60 becomes 70 + round(-4) = 66. A gap of 1 gives round(0.4) = 0, so a rating
        // one point off never closes the gap, while a gap of 2 moves by 1.
        int Pull(int now, int orig) => now + (int)Math.Round((orig - now) * 0.4, MidpointRounding.AwayFromZero);
    }

    /// <summary>Prepare one game: pick the matchday lineups, substituting reserves for absent
    /// starters, and simulate it. Deterministic in (state, fixture).</summary>
    public MatchSetup Prepare(Fixture f)
    {
        // Building Team1 and Team2 fills the absence lists as it goes. The match uses the
        // fixture's stored seed, and Facts is captured here, so the setup carries what was true
        // before Commit changes any state.
        var s = new MatchSetup { Fixture = f };
        s.Team1 = MatchdayTeam(f.Team1, s.Absent1);
        s.Team2 = MatchdayTeam(f.Team2, s.Absent2);
        s.Result = Simulator.PlayMatch(s.Team1, s.Team2, MatchRules, MatchModel, f.MatchSeed);
        s.Facts = Facts();
        return s;
    }

    /// <summary>Convenience: prepare and commit the next fixture directly.</summary>
    public MatchSetup PlayNext()
    {
        // Next may open a stage or start a new season before returning the fixture.
        var setup = Prepare(Next());
        Commit(setup);
        return setup;
    }

    /// <summary>
    /// Builds a three-slot lineup in the fixed order Rouleur, Tireur, Fielder. Each slot takes that
    /// position's starter when available; otherwise the starter goes into absent and the next
    /// reserve by id fills in. Callers that only need the lineup pass a throwaway list.
    /// </summary>
    Team MatchdayTeam(int index, List<Player> absent)
    {
        var reserves = TeamPlayers(index).Where(p => p.Reserve).OrderBy(p => p.Id).ToList();
        var lineup = new Player[3];
        var order = new[] { Position.Rouleur, Position.Tireur, Position.Fielder };
        int used = 0;
        for (int i = 0; i < 3; i++)
        {
            var starter = Starters(index).First(p => p.Position == order[i]);
            if (Available(starter)) { lineup[i] = starter; continue; }
            absent.Add(starter);
            // Each absence takes the next reserve, and once they run out the last reserve fills
            // every further slot. For example, with two reserves and three absences, the slots get
            // reserves 1, 2 and 2.
            var r = reserves[Math.Min(used++, reserves.Count - 1)];
            // The copy has its own tag set and carries the slot's position, so the stored reserve
            // keeps its own. The id is kept, so stats and statuses land on the stored player.
            lineup[i] = new Player                 // reserve takes the absent starter's position
            {
                Id = r.Id, Name = r.Name, Surname = r.Surname, Reserve = true, TeamIndex = r.TeamIndex,
                Position = order[i], Lob = r.Lob, Bat = r.Bat, Field = r.Field, LeftHanded = r.LeftHanded,
                Tags = new HashSet<string>(r.Tags), SeasonsPlayed = r.SeasonsPlayed,
            };
        }
        return new Team { Index = index, Name = Roster.Build()[index].Name, Players = lineup };
    }

    /// <summary>Apply a prepared game. A fixture can only commit once.
    /// Everything downstream — bets, stock, stats, statuses, articles, the round pass — runs off
    /// this one call.</summary>
    public void Commit(MatchSetup s)
    {
        var f = s.Fixture;
        if (f.Played) throw new InvalidOperationException($"fixture {f.Id} already played");
        var r = s.Result;
        // The result is written onto the fixture before the helpers run, because SettleBets,
        // StockFromResult and the match report read the scores and Winner from it.
        f.Played = true;
        f.Score1 = r.Score1; f.Score2 = r.Score2;
        f.HalfScores = r.Halves.Select(h => h.Score).ToArray();
        f.Lineup1 = s.Team1.Players.Select(p => p.Id).ToList();
        f.Lineup2 = s.Team2.Players.Select(p => p.Id).ToList();
        // Winner -1 marks a draw.
        f.Winner = r.Score1 > r.Score2 ? f.Team1 : r.Score2 > r.Score1 ? f.Team2 : -1;

        // These steps run before the playoff tie-break below. Bets, streaks and stock therefore
        // treat a drawn playoff game as a draw, even when the higher seed is then given the win.
        SettleBets(f);
        StockFromResult(f);
        RecordStats(s);
        UpdateStatuses(s);

        // A tied playoff match is either replayed or goes to the higher seed.
        if (f.Stage != Stage.Regular && f.Winner < 0)
        {
            // The replay rule adds a new fixture in the same stage and round, so the round-end
            // check below still finds an unplayed match and waits for the replay. Otherwise the
            // lower seed number wins; for example, a tie between seeds 1 and 4 goes to the seed-1
            // team.
            if (State.Config.TieBreak == PlayoffTieBreak.Replay)
                AddFixture(f.Stage, f.Round, f.Team1, f.Team2, f.Seed1, f.Seed2, replay: true);
            else f.Winner = f.Seed1 <= f.Seed2 ? f.Team1 : f.Team2;
        }

        // The report is filed after the tie-break, so it sees the final Winner.
        AddArticle(MatchReport(f, s));

        // End of a round: stock fades, news flags count down, events fire.
        if (!State.Fixtures.Any(x => !x.Played && x.Stage == f.Stage && x.Round == f.Round))
        {
            // Reached only when this was the last unplayed fixture of its stage and round. Each
            // news flag loses one round and is dropped at zero, so a flag with RoundsLeft 1 goes
            // now.
            State.GlobalRound++;
            StockAfterRound();
            foreach (var flag in State.News) flag.RoundsLeft--;
            State.News.RemoveAll(n => n.RoundsLeft <= 0);
            RunEvents(f.Stage);
        }

        // When the last fixture is in, the next playoff stage opens right here. If there is none,
        // the season closes now rather than in Next, which then sees SeasonClosed and only starts
        // the next season.
        if (!State.Fixtures.Any(x => !x.Played) && !AdvanceStage() && !State.SeasonClosed)
            EndSeason();
    }

    void RecordStats(MatchSetup s)
    {
        // Creates a player's entry on first use, keyed by id, so reserve copies count towards the
        // stored reserve.
        PlayerSeasonStats S(Player p)
        {
            if (!State.Stats.TryGetValue(p.Id, out var t)) State.Stats[p.Id] = t = new PlayerSeasonStats();
            return t;
        }

        // Every lineup player is credited with a match, even one who made no play.
        foreach (var p in s.Team1.Players.Concat(s.Team2.Players)) S(p).Matches++;
        foreach (var half in s.Result.Halves)
        {
            // Tracked per half: a spell is a distinct turn in which a lobber threw. Repeated lobs
            // in one turn count as one spell, and the set starts empty every half.
            var spells = new HashSet<(Player, int)>();
            foreach (var play in half.Plays)
            {
                var bat = S(play.Striker).Batting;
                var lob = S(play.Lobber).Lobbing;
                // Each play is one lob faced by the striker and one thrown by the lobber, whatever
                // its kind. Kinds outside the switch add only these two counts.
                bat.Lobs++;
                lob.Lobs++;
                if (spells.Add((play.Lobber, play.Turn))) lob.Spells++;
                switch (play.Kind)
                {
                    case PlayKind.CheerSmall: bat.Singles++; lob.HitsAllowed++; break;
                    case PlayKind.CheerMedium: bat.Doubles++; lob.HitsAllowed++; break;
                    case PlayKind.CheerLarge: bat.Triples++; lob.HitsAllowed++; break;
                    case PlayKind.Strike: bat.HomeRuns++; lob.HitsAllowed++; lob.HomeRunsAllowed++; break;
                    case PlayKind.Boo: bat.DeadLobs++; lob.DeadLobs++; break;
                    case PlayKind.NearMiss: bat.Outs++; lob.OutsInduced++; break;
                }
                // Each runner who scores on the play adds one RBI for the striker, one run allowed
                // for the lobber and one run for that runner.
                bat.RunsBattedIn += play.Scored.Count;
                lob.RunsAllowed += play.Scored.Count;
                foreach (var runner in play.Scored) S(runner).Batting.Runs++;
            }
        }
    }

    void UpdateStatuses(MatchSetup s)
    {
        // Playing a match clears the returning flag, so the flag shows in Facts only until the
        // player's first game back.
        foreach (var p in s.Team1.Players.Concat(s.Team2.Players))
            State.Statuses[p.Id].ReturningFrom = AbsenceKind.None;
        foreach (var p in s.Absent1.Concat(s.Absent2))
        {
            var status = State.Statuses[p.Id];
            // An absentee's count drops by one per missed match. At zero or below, the absence
            // kind moves to ReturningFrom; for example, a player with MatchesOut 2 is back after
            // the second missed match.
            if (--status.MatchesOut <= 0)
            {
                status.ReturningFrom = status.Absence;
                status.Absence = AbsenceKind.None;
                status.MatchesOut = 0;
            }
        }
    }
}
