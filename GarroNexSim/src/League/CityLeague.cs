/*
 * Runs a small league of three-player city sides. Create turns citizen pools into an even number
 * of teams (at least four), rates each player from the seed and citizen id, and schedules the
 * round robin. PlayNext takes the lowest-id unplayed fixture from Next, fields each squad (a
 * ringer fills any slot whose player is Out), simulates the match, records stats and a headline,
 * and adds a top-two final once league play is done. Next closes the season and starts the next
 * one after the final. Lose, Return and Sign change squads and each files an article. BeforeSave
 * must copy the random state back into State before it is persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarroNex.Sim.League;

/// <summary>
/// The Gutter League: pocket leagues spontaneously organised from the people of the city, six or eight sides of three, playing round robins for small change.
/// </summary>
public sealed class CityLeague
{
    public const string LeagueName = "Gutter League";
    public const string FinalName = "Gutter Final";
    public const int MeetingsPerPair = 2;
    public const int PointsForWin = 3;
    public const int PointsForDraw = 1;

    /// <summary>
    /// Threshold for TeamsFor: 399 citizens gives 6 sides, 400 or more gives 8.
    /// </summary>
    public const int BigCity = 400;

    /// <summary>
    /// Seeded from State.RngState and used only for the schedule shuffle in StartSeason; player
    /// ratings, ringers and match seeds are derived from State.Seed with Rng.Mix instead and do not
    /// advance it.
    /// </summary>
    readonly Rng _rng;

    public static int TeamsFor(int citizens) => citizens < BigCity ? 6 : 8;

    public CityLeagueState State { get; }

    public CityLeague(CityLeagueState state)
    {
        State = state;
        // Resumes from the saved RngState, so a league rebuilt from saved state continues the same
        // sequence as long as BeforeSave ran before the save.
        _rng = new Rng(state.RngState);
    }

    /// <summary>
    /// Without this call the persisted RngState stays at its earlier value, and a reloaded league
    /// would replay the same season shuffles.
    /// </summary>
    public void BeforeSave() => State.RngState = _rng.State;

    /// <summary>
    /// Builds a league from the given team specifications, or returns null when fewer than four sides can be raised.
    /// </summary>
    public static CityLeague Create(ulong seed, IList<CityTeamSpec> specs, int teams)
    {
        // Only specs with at least three non-null citizens count. The target is then capped by the
        // eligible count and rounded down to even: asking for 8 with 7 pools gives 6.
        var pools = specs.Where(s => s != null && s.Pool != null && s.Pool.Count(c => c != null) >= 3).ToList();
        var n = Math.Min(teams, pools.Count);
        n -= n % 2;
        if (n < 4) return null;
        // The running RNG starts from the seed XORed with a fixed constant, so its stream is
        // separate from the Mix-derived values that also start from Seed.
        var state = new CityLeagueState { Seed = seed, RngState = seed ^ 0xC17E1EA6UL };
        var league = new CityLeague(state);
        var codes = new HashSet<string>();
        var names = new HashSet<string>();
        // The first spec in list order to reach a citizen claims them. Later specs lose that
        // citizen and are skipped if fewer than three remain. Add also rejects a citizen repeated
        // within one pool.
        var usedCitizens = new HashSet<int>();
        foreach (var spec in pools)
        {
            if (state.Teams.Count >= n) break;
            var pool = spec.Pool.Where(c => c != null && usedCitizens.Add(c.Id)).ToList();
            if (pool.Count < 3) continue;
            var index = state.Teams.Count;
            // Kind is shifted into the high bits so that a company and a block sharing a SourceId
            // hash different inputs.
            var h  = Rng.Mix(seed, (uint)spec.SourceId + ((ulong)(int)spec.Kind << 40));
            var nicknames = spec.Kind == CityTeamKind.Company ? CompanyNicknames : BlockNicknames;
            string teamName = null;
            // Starts at nickname h mod 10 and steps forward with wrap-around: if h mod 10 is 7, it
            // tries 7, 8, 9, 0 and so on. The first unused full name wins; if all ten are taken,
            // the name becomes the short name plus index+1.
            for (var k = 0; k < nicknames.Length && teamName == null; k++)
            {
                var candidate = Short(spec.SourceName) + " " + nicknames[(int)((h + (ulong)k) % (ulong)nicknames.Length)];
                if (names.Add(candidate)) teamName = candidate;
            }
            var team = new CityTeam
            {
                Index = index,
                Kind = spec.Kind,
                SourceId = spec.SourceId,
                SourceName = spec.SourceName,
                Name = teamName ?? $"{Short(spec.SourceName)} {index + 1}",
                Code = MakeCode(Short(spec.SourceName), codes),
                Colour = Colours[index % Colours.Length],
            };
            // Rates every unclaimed pool citizen and keeps the three with the highest
            // Lob+Bat+Field total, breaking ties toward the lower CitizenId.
            var three = pool.Select(league.NewPlayer).OrderByDescending(p => p.Lob + p.Bat + p.Field).ThenBy(p => p.CitizenId).Take(3).ToList();
            AssignPositions(three);
            // Squads are kept sorted by Position; Lose re-sorts after each change.
            team.Players = three.OrderBy(p => p.Position).ToList();
            state.Teams.Add(team);
        }
        // Skipped pools can leave fewer teams than n, and possibly an odd count. Below four gives
        // null; an odd count drops the last team, so 5 becomes 4. Team indices still equal list
        // positions, which Standings relies on.
        if (state.Teams.Count < 4) return null;
        if (state.Teams.Count % 2 == 1) state.Teams.RemoveAt(state.Teams.Count - 1);
        league.StartSeason();
        // The doubled braces leave a literal {city} placeholder in the body.
        league.Add(new Article { Kind = "city-season", Template = "city-founded", Headline = $"THE {LeagueName.ToUpperInvariant()} LOBS OFF",
            Body = $"{state.Teams.Count} sides from the shop floors and stairwells of {{city}} open the {LeagueName} this week. " +
            $"No sponsors, no cameras, no prize worth the name. The U.A.S. League was asked for comment and asked who we were." });
        return league;
    }

    /// <summary>
    /// Drops "the" and common company suffixes, ignoring case, then appends words while the total
    /// stays within 16 characters. "The Acme Widget Co." becomes "Acme Widget". Only a first word
    /// longer than 18 characters is truncated. A null source, or one with every word filtered out,
    /// gives "City".
    /// </summary>
    static string Short(string source)
    {
        var words = (source ?? "City").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !new[] { "ltd", "ltd.", "inc", "inc.", "co", "co.", "the", "corp", "corp.", "llc" }.Contains(w.ToLowerInvariant())).ToList();
        if (words.Count == 0) return "City";
        var s = words[0];
        for (var i = 1; i < words.Count && s.Length + 1 + words[i].Length <= 16; i++) s += " " + words[i];
        return s.Length > 18 ? s.Substring(0, 18).TrimEnd() : s;
    }

    /// <summary>
    /// Keeps only A to Z letters after upper-casing and pads short input with X ("Jo" gives "JOX").
    /// It tries the first two letters plus each later letter ("ACMEWIDGET" gives ACM, then ACE,
    /// ACW...), then the first two plus a digit from 2 to 9. If all of those are taken, it returns
    /// the first three letters without recording them.
    /// </summary>
    static string MakeCode(string source, HashSet<string> used)
    {
        var letters = new string((source ?? "").ToUpperInvariant().Where(c => c >= 'A' && c <= 'Z').ToArray());
        if (letters.Length < 3) letters = (letters + "XXX").Substring(0, 3);
        for (var i = 2; i < letters.Length; i++)
        {
            var code = letters.Substring(0, 2) + letters[i];
            if (used.Add(code)) return code;
        }
        for (var d = 2; d < 10; d++)
        {
            var code = letters.Substring(0, 2) + d;
            if (used.Add(code)) return code;
        }
        return letters.Substring(0, 3);
    }

    static readonly string[] CompanyNicknames = { "Overtime", "Night Shift", "Payroll", "Lunch Break", "Clock-Ins", "Stockroom", "Back Office", "Union Dues", "Double Shift", "Petty Cash" };
    static readonly string[] BlockNicknames = { "Alley Cats", "Stoop Kids", "Rooftops", "Irregulars", "Tenants", "Stairwell", "Fire Escapes", "Back Lots", "Night Owls", "Gutter Rats" };
    /// <summary>
    /// Six-digit hex colour strings, given out by team index modulo 10.
    /// </summary>
    static readonly string[] Colours = { "D87A00", "00897B", "8D6E63", "5C6BC0", "C2185B", "7CB342", "546E7A", "F9A825", "00ACC1", "8E24AA" };

    CityPlayer NewPlayer(CitizenSpec c)
    {
        // Seeded only from Seed and the citizen id, so the same citizen always gets the same
        // ratings in this league, whether rated at founding, as a replacement in Lose, or in Sign.
        var r = new Rng(Rng.Mix(State.Seed ^ 0xA3A7E0UL, (uint)c.Id));
        int Rate() => 26 + (int)(r.NextDouble() * 15) + (int)(r.NextDouble() * 15); // 26..54, the middle of the city
        return new CityPlayer
        {
            CitizenId = c.Id,
            Name = Clean(c.Name),
            Surname = Clean(string.IsNullOrWhiteSpace(c.Surname) ? LastWord(c.Name) : c.Surname),
            Lob = Rate(), Bat = Rate(), Field = Rate(),
            JoinedSeason = State.Season,
        };
    }

    static string LastWord(string name)
    {
        var w = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return w.Length == 0 ? "Nobody" : w[w.Length - 1];
    }

    /// <summary>
    /// Strips the pipe and angle-bracket characters and trims; null or blank input gives "Nobody".
    /// </summary>
    static string Clean(string s) => string.IsNullOrWhiteSpace(s) ? "Nobody" : s.Replace("|", "").Replace("<", "").Replace(">", "").Trim();

    /// <summary>
    /// The highest Lob becomes Rouleur. Of the other two, the higher Bat becomes Tireur and the
    /// last becomes Fielder, with ties going to the lower CitizenId. Expects exactly three players.
    /// </summary>
    static void AssignPositions(List<CityPlayer> three)
    {
        var rouleur = three.OrderByDescending(p => p.Lob).ThenBy(p => p.CitizenId).First();
        var others = three.Where(p => p != rouleur).OrderByDescending(p => p.Bat).ThenBy(p => p.CitizenId).ToList();
        rouleur.Position = Position.Rouleur;
        others[0].Position = Position.Tireur;
        others[1].Position = Position.Fielder;
    }

    /// <summary>
    /// Each call takes the next NextRinger number, stores it negated as CitizenId, and derives the
    /// name and three ratings (each 30 to 39) from Seed and that number. So every call yields a
    /// new, distinct ringer.
    /// </summary>
    CityPlayer NewRinger(Position pos)
    {
        var n = State.NextRinger++;
        var r = new Rng(Rng.Mix(State.Seed ^ 0x51463EUL, (ulong)n));
        var name = RingerNames[(int)(r.NextU64() % (ulong)RingerNames.Length)];
        return new CityPlayer
        {
            CitizenId = -n, Name = name, Surname = "(ringer)", Position = pos,
            Lob = 30 + (int)(r.NextDouble() * 10), Bat = 30 + (int)(r.NextDouble() * 10), Field = 30 + (int)(r.NextDouble() * 10),
            JoinedSeason = State.Season,
        };
    }

    static readonly string[] RingerNames = { "a lad from the docks", "somebody's cousin", "the night porter", "a man called Vic", "the landlady's nephew", "a courier nobody knows", "the janitor", "a stranger in a borrowed shirt" };

    // ---- seasons ----

    void StartSeason()
    {
        // Fixtures are replaced each season, but ids keep counting from NextFixtureId, so they
        // stay unique across seasons and keep distinct match seeds.
        State.Fixtures = new List<CityFixture>();
        foreach (var (round, t1, t2) in Schedule.RoundRobin(State.Teams.Count, MeetingsPerPair, _rng))
            AddFixture(round, t1, t2, false);
    }

    CityFixture AddFixture(int round, int t1, int t2, bool final)
    {
        var f = new CityFixture { Id = State.NextFixtureId++, Season = State.Season, Round = round, Team1 = t1, Team2 = t2, Final = final };
        // The match seed comes from Seed and the fixture id, so a fixture's simulation input can
        // be rebuilt from saved state.
        f.MatchSeed = Rng.Mix(State.Seed ^ 0xF1C7UL, (ulong)f.Id);
        State.Fixtures.Add(f);
        return f;
    }

    /// <summary>
    /// Returns the lowest-id unplayed fixture. If none remain and there is no final yet, it adds
    /// one between the top two in the standings, in the round after the last, and loops to return
    /// it. If the final has been played, it closes the season and schedules a new one; the fresh
    /// fixture list has no final, so the loop then returns its first fixture.
    /// </summary>
    public CityFixture Next()
    {
        while (true)
        {
            var next = State.Fixtures.Where(x => !x.Played).OrderBy(x => x.Id).FirstOrDefault();
            if (next != null) return next;
            if (!State.Fixtures.Any(x => x.Final))
            {
                var table = Standings();
                AddFixture(State.Fixtures.Max(x => x.Round) + 1, table[0].Team, table[1].Team, true);
            }
            else { EndSeason(); StartSeason(); }
        }
    }

    /// <summary>
    /// Fills slots in Rouleur, Tireur, Fielder order and expects exactly one squad player per
    /// position, which Create, Lose and Sign maintain. A player marked Out is replaced for this
    /// match only by a new ringer that never joins the squad. Each fielded surname is appended to
    /// the fixture's lineup list.
    /// </summary>
    Team MatchdayTeam(CityTeam t, List<string> lineup)
    {
        var players = new Player[3];
        var order = new[] { Position.Rouleur, Position.Tireur, Position.Fielder };
        for (var i = 0; i < 3; i++)
        {
            var cp = t.Players.First(x => x.Position == order[i]);
            if (cp.Out != GoneReason.None)
            {
                var ringer = NewRinger(order[i]);
                ringer.Surname = "ringer";
                cp = ringer;
            }
            players[i] = new Player
            {
                Id = cp.Ringer ? $"city-ringer-{-cp.CitizenId}" : $"city-{cp.CitizenId}",
                Name = cp.Name, Surname = cp.Surname, Position = order[i],
                Lob = cp.Lob, Bat = cp.Bat, Field = cp.Field, TeamIndex = t.Index, Reserve = cp.Ringer,
            };
            lineup.Add(cp.Surname);
        }
        return new Team { Index = t.Index, Name = t.Name, Players = players };
    }

    public CityFixture PlayNext()
    {
        var f = Next();
        var team1 = State.Teams[f.Team1];
        var team2 = State.Teams[f.Team2];
        var home = MatchdayTeam(team1, f.Lineup1);
        var away = MatchdayTeam(team2, f.Lineup2);
        var r = Simulator.PlayMatch(home, away, LeagueEngine.MatchRules, LeagueEngine.MatchModel, f.MatchSeed);
        f.Played = true;
        f.Score1 = r.Score1;
        f.Score2 = r.Score2;
        f.HalfScores = r.Halves.Select(h => h.Score).ToArray();
        // Maps a match Player back to its squad entry by the "city-" id. Reserves map to null, so
        // fill-in ringers collect no stats.
        CityPlayer Find(Player a) => a.Reserve ? null : State.Teams[a.TeamIndex].Players.FirstOrDefault(x => $"city-{x.CitizenId}" == a.Id);
        // -1 marks a draw; Standings gives each side one point for it.
        f.Winner = r.Score1 > r.Score2 ? f.Team1 : r.Score2 > r.Score1 ? f.Team2 : -1;
        if (f.Final && f.Winner < 0) f.Winner = f.Team1;  // a drawn final goes to the first-named side, there is always a trophy
        // Counts one appearance for each squad member fielded on either side.
        foreach (var a in home.Players.Concat(away.Players)) { var cp = Find(a); if (cp != null) cp.Matches++; }
        foreach (var h in r.Halves)
            foreach (var p in h.Plays)
            {
                var striker = Find(p.Striker);
                var lobber = Find(p.Lobber);
                if (striker != null)
                {
                    // A play counts as a hit when Legs is positive and as a home run when its kind
                    // is Strike. Every entry in Scored adds to the striker's RunsIn, and the
                    // lobber is credited when the striker is out.
                    if (p.Legs > 0) striker.Hits++;
                    if (p.Kind == PlayKind.Strike) striker.HomeRuns++;
                    striker.RunsIn += p.Scored.Count;
                }
                if (lobber != null && p.StrikerOut) lobber.OutsByLob++;
            }
        {
            var hi = Math.Max(f.Score1, f.Score2);
            var lo = Math.Min(f.Score1, f.Score2);
            // The final headline names the winner. A drawn league match shows both codes and
            // scores, and a won match shows the winner with high-low, for example "... OVERTIME
            // 5-3".
            var line = f.Final ? $"{State.Teams[f.Winner].Name.ToUpperInvariant()} WIN THE {FinalName.ToUpperInvariant()}"
                : f.Winner < 0 ? $"{team1.Code} {f.Score1} {team2.Code} {f.Score2}: HONOURS EVEN"
                : $"{State.Teams[f.Winner].Name.ToUpperInvariant()} {hi}-{lo}";
            Add(new Article
            {
                Kind = "city-match", Template = "city-match", TeamIndex = f.Winner, Headline = line,
                Body = $"{team1.Name} {f.Score1}, {team2.Name} {f.Score2}.",
            });
        }
        // The final is added as soon as the last league fixture is played, so it already exists
        // when Next is next called; Next repeats this step as a fallback.
        if (!f.Final && !State.Fixtures.Any(x => !x.Played))
        {
            var table = Standings();
            AddFixture(State.Fixtures.Max(x => x.Round) + 1, table[0].Team, table[1].Team, true);
        }
        return f;
    }

    void EndSeason()
    {
        // Needs a played final. A final always has a winner, because a drawn final is given to
        // Team1.
        var final = State.Fixtures.Last(x => x.Final);
        var win = final.Winner;
        var runnerUp = final.Team1 == win ? final.Team2 : final.Team1;
        // Standings skips the final, so FinalTable records the league order, not the final's
        // result.
        State.History.Add(new CitySeasonRecord { Season = State.Season, Champion = win, RunnerUp = runnerUp, ChampionName = State.Teams[win].Name, FinalTable = Standings().Select(r => r.Team).ToList() });
        var wt = State.Teams[win];
        var champion = new Article { Kind = "city-season", Template = "city-champions", TeamIndex = win, Headline = $"{wt.Name.ToUpperInvariant()}: CHAMPIONS OF THE GUTTER" };
        champion.Body = $"The {wt.Name} are {LeagueName} champions for season {State.Season}. " +
            (wt.Kind == CityTeamKind.Company ? $"Management at {wt.SourceName} has promised the squad a half day. Unpaid." : $"The party at {wt.SourceName} was shut down twice. It is still going.");
        Add(champion);
        // Incremented only after the champions article, so that article is stamped with the season
        // just finished.
        State.Season++;
    }

    /// <summary>
    /// Counts only played league fixtures: 3 points for a win, 1 each for a draw, 0 for a loss.
    /// Rows are ordered by points, then run difference, then runs scored, then lowest team index.
    /// rows[f.Team1] relies on each team's Index matching its list position.
    /// </summary>
    public List<CityStandingRow> Standings()
    {
        var rows = State.Teams.Select(t => new CityStandingRow { Team = t.Index }).ToList();
        foreach (var f in State.Fixtures.Where(x => x.Played && !x.Final))
        {
            var a = rows[f.Team1];
            var b = rows[f.Team2];
            a.Played++;
            b.Played++;
            a.RunsFor += f.Score1;
            a.RunsAgainst += f.Score2;
            b.RunsFor += f.Score2;
            b.RunsAgainst += f.Score1;
            if (f.Winner < 0) { a.Drawn++; b.Drawn++; a.Points += PointsForDraw; b.Points += PointsForDraw; }
            else
            {
                var w = f.Winner == f.Team1 ? a : b;
                var l = f.Winner == f.Team1 ? b : a;
                w.Won++;
                l.Lost++;
                w.Points += PointsForWin;
            }
        }
        return rows.OrderByDescending(r => r.Points).ThenByDescending(r => r.RunDiff).ThenByDescending(r => r.RunsFor).ThenBy(r => r.Team).ToList();
    }

    /// <summary>
    /// These lookups search current squads only; players moved to Former are not found.
    /// </summary>
    public CityTeam TeamOf(int citizenId) => State.Teams.FirstOrDefault(t => t.Players.Any(p => p.CitizenId == citizenId));
    public CityPlayer PlayerOf(int citizenId) => State.Teams.SelectMany(t => t.Players).FirstOrDefault(p => p.CitizenId == citizenId);
    /// <summary>
    /// Ringers are excluded, so the set holds real citizens only.
    /// </summary>
    public IEnumerable<int> Citizens() => State.Teams.SelectMany(t => t.Players).Where(p => !p.Ringer).Select(p => p.CitizenId);

    // ---- the living city happens here ----

    // (headline, body, noir)  -  murder-grade news wears the shadow register. Upper-case placeholders are filled upper-cased for
    // headlines; `{record}` is the player's match record and `{next}` names whoever takes the place, if anyone.
    static readonly Dictionary<GoneReason, (string headline, string body, bool noir)[]> Stories = new Dictionary<GoneReason, (string, string, bool)[]>
    {
        // Story picks one variant per player and reason by hash, so repeated news about the same
        // player and reason reuses the same wording.
        [GoneReason.Murdered] = new[]
        {
            ("{TEAM} {POS} {SURNAME} FOUND DEAD",
                "{name}, {pos} for the {team}, has been found dead. Enforcers are treating it as murder. {record} The {team} will play on. {next}", true),
            ("MURDER ROBS THE {TEAM} OF {SURNAME}",
                "The {team} have lost their {pos}. {name} was killed this week; the Enforcers have said nothing useful. {record} {next}", true),
            ("{SURNAME}, {POS} OF THE {TEAM}, MURDERED",
                "Somebody has killed {name}. Team-mates at {source} left a boule and a bottle at the piste. {record} {next}", true),
        },
        [GoneReason.Died] = new[]
        {
            ("{TEAM} MOURN {SURNAME}", "{name}, {pos} for the {team}, has died. {record} There will be a minute's silence before the next match, if anyone can be made to stop talking. {next}", true),
            ("{SURNAME} OF THE {TEAM} DIES", "The {team} have lost {name}, their {pos}. {record} {next}", true),
        },
        [GoneReason.LeftJob] = new[]
        {
            ("{SURNAME} OUT AT {SOURCE}, AND OUT OF THE {TEAM}", "{name} no longer works at {source}, and the {team} only field people on the payroll. {record} {next}", false),
            ("{TEAM} LOSE {SURNAME} WITH THE JOB", "No job at {source}, no place in the side: {name} has played a last match for the {team}. {record} {next}", false),
        },
        [GoneReason.MovedAway] = new[]
        {
            ("{SURNAME} MOVES OUT; {TEAM} NEED A {POS}", "{name} has left {source}, and the {team} are a residents' side. {record} {next}", false),
            ("{TEAM} WAVE OFF {SURNAME}", "The removal cart came for {name} this week. The {team} keep the boules. {record} {next}", false),
        },
        [GoneReason.Arrested] = new[]
        {
            ("{TEAM} {POS} {SURNAME} ARRESTED", "{name}, {pos} for the {team}, is in Enforcer custody. The club says it is a misunderstanding. A ringer will fill in until it is cleared up.", true),
            ("{SURNAME} IN THE CELLS; {TEAM} CALL A RINGER", "The {team} will be without {name} for as long as the Enforcers want to keep their {pos}. Team-mates at {source} have started a collection.", true),
        },
        [GoneReason.Hospital] = new[]
        {
            ("{SURNAME} IN HOSPITAL; {TEAM} SHORT", "{name}, {pos} for the {team}, is in hospital. A ringer plays until further notice. Visitors are asked not to bring boules.", false),
            ("{TEAM} WITHOUT {SURNAME}", "The {team} have lost {name} to a hospital bed. The club would not say how it happened. A ringer has been found.", true),
        },
        [GoneReason.Missing] = new[]
        {
            ("WHERE IS {SURNAME}? {TEAM} {POS} MISSING", "{name} did not turn up for the {team} and has not been seen at {source}. A ringer will play. Anyone with information is asked to keep it from the other teams.", true),
            ("{TEAM} {POS} {SURNAME} VANISHES", "Nobody at {source} has seen {name} in days. The {team} have reported it to the Enforcers and found a ringer, in that order.", true),
        },
    };

    /// <summary>
    /// Permanent reasons take the player out of the squad; any other reason only marks them Out
    /// until Return.
    /// </summary>
    public static bool Permanent(GoneReason r) => r == GoneReason.Murdered || r == GoneReason.Died || r == GoneReason.LeftJob || r == GoneReason.MovedAway;

    /// <summary>
    /// Returns null if the citizen is in no squad or the reason is None. A temporary reason that is
    /// already set also returns null, so repeat reports file no second article. For a permanent
    /// reason, the player moves to Former, which keeps the most recent 30. The best-rated
    /// replacement citizen not already in a squad takes the same position; with none available, a
    /// ringer does. The squad is then re-sorted.
    /// </summary>
    public Article Lose(int citizenId, GoneReason reason, IList<CitizenSpec> replacements = null)
    {
        var team = TeamOf(citizenId);
        if (team == null || reason == GoneReason.None) return null;
        var p = team.Players.First(x => x.CitizenId == citizenId);
        if (!Permanent(reason))
        {
            if (p.Out == reason) return null;
            p.Out = reason;
            return Add(Story(team, p, null, reason));
        }
        // Out is cleared so the Former record shows only the permanent reason.
        p.Out = GoneReason.None;
        p.Left = reason;
        p.LeftSeason = State.Season;
        team.Players.Remove(p);
        team.Former.Add(p);
        if (team.Former.Count > 30) team.Former.RemoveAt(0);
        // Built after the leaver is removed, which is why the leaver's own id is excluded
        // separately.
        var taken = new HashSet<int>(Citizens());
        var incoming = (replacements ?? new List<CitizenSpec>()).Where(c => c != null && c.Id != citizenId && !taken.Contains(c.Id))
            .Select(NewPlayer).OrderByDescending(x => x.Lob + x.Bat + x.Field).ThenBy(x => x.CitizenId).FirstOrDefault()
            ?? NewRinger(p.Position);
        incoming.Position = p.Position;
        team.Players.Add(incoming);
        team.Players = team.Players.OrderBy(x => x.Position).ToList();
        return Add(Story(team, p, incoming, reason));
    }

    /// <summary>
    /// Clears the temporary Out flag. Fill-in ringers existed only per match, so nothing else needs
    /// undoing. Returns null if the citizen is in no squad or is not Out.
    /// </summary>
    public Article Return(int citizenId)
    {
        var team = TeamOf(citizenId);
        var p = team == null ? null : team.Players.First(x => x.CitizenId == citizenId);
        if (p == null || p.Out == GoneReason.None) return null;
        var reason = p.Out;
        p.Out = GoneReason.None;
        // Missing, or any other temporary reason besides Hospital and Arrested, reads "has turned
        // up and".
        var word = reason == GoneReason.Hospital ? "is out of hospital and" : reason == GoneReason.Arrested ? "has been released and" : "has turned up and";
        return Add(new Article
        {
            Kind = "city-event", Template = "city-return", TeamIndex = team.Index, PlayerId = "city-" + citizenId,
            Headline = $"{p.Surname.ToUpperInvariant()} BACK FOR THE {team.Name.ToUpperInvariant()}",
            Body = $"{p.Name} {word} is expected to take the {PositionWord(p.Position)}'s place for the {team.Name} again. " +
                $"{(reason == GoneReason.Arrested ? "The ringer who filled in has asked not to be named." : "Nobody at the club would say where the ringer came from.")}",
        });
    }

    /// <summary>
    /// Replaces only a ringer that Lose put into the squad. Returns null for a bad index, a null
    /// citizen, a citizen already in a squad, or a squad with no ringer. The newcomer takes the
    /// ringer's slot and position, and the ringer is discarded rather than moved to Former.
    /// </summary>
    public Article Sign(int teamIndex, CitizenSpec c)
    {
        if (teamIndex < 0 || teamIndex >= State.Teams.Count || c == null || Citizens().Contains(c.Id)) return null;
        var t = State.Teams[teamIndex];
        var ringer = t.Players.FirstOrDefault(p => p.Ringer);
        if (ringer == null) return null;
        var incoming = NewPlayer(c);
        incoming.Position = ringer.Position;
        t.Players[t.Players.IndexOf(ringer)] = incoming;
        return Add(new Article
        {
            Kind = "city-event", Template = "city-sign", TeamIndex = t.Index, PlayerId = "city-" + c.Id,
            Headline = $"{t.Name.ToUpperInvariant()} SIGN {incoming.Surname.ToUpperInvariant()}",
            Body = $"{incoming.Name}, {(t.Kind == CityTeamKind.Company ? $"new on the books at {t.SourceName}" : $"newly moved in at {t.SourceName}")}, takes over as {PositionWord(incoming.Position)} for the " +
                $"{t.Name}. The signing-on fee is understood to be a hot meal.",
        });
    }

    static string PositionWord(Position p) => p == Position.Tireur ? "Tireur" : p == Position.Rouleur ? "Rouleur" : "Fielder";

    Article Story(CityTeam team, CityPlayer p, CityPlayer incoming, GoneReason reason)
    {
        var pool = Stories[reason];
        // The index comes from Seed, the reason and the citizen id. With three murder variants,
        // the result mod 3 selects one.
        var story = pool[(int)(Rng.Mix(State.Seed ^ (ulong)reason, (uint)p.CitizenId) % (ulong)pool.Length)];
        string record;
        // For example, Matches 1 and HomeRuns 2 gives "X played 1 match and struck 2 home runs."
        if (p.Matches == 0) record = "They had yet to play a match.";
        else if (p.HomeRuns > 0) record = $"{p.Surname} played {p.Matches} match{(p.Matches == 1 ? "" : "es")} and struck {p.HomeRuns} home run{(p.HomeRuns == 1 ? "" : "s")}.";
        else record = $"{p.Surname} played {p.Matches} match{(p.Matches == 1 ? "" : "es")} for the side.";
        string next;
        if (incoming != null) next = incoming.Ringer ? $"With nobody else at {team.SourceName} willing, {incoming.Name} will make up the numbers." : $"{incoming.Name} steps in as {PositionWord(p.Position)}.";
        else next = "";
        // Upper-case placeholders get upper-cased values. When next is empty, the double space it
        // leaves is collapsed and trailing space trimmed. The arrest, hospital and missing texts
        // contain neither record nor next.
        string Fill(string s) => s.Replace("{TEAM}", team.Name.ToUpperInvariant()).Replace("{team}", team.Name)
            .Replace("{SURNAME}", p.Surname.ToUpperInvariant()).Replace("{name}", p.Name)
            .Replace("{POS}", PositionWord(p.Position).ToUpperInvariant()).Replace("{pos}", PositionWord(p.Position))
            .Replace("{SOURCE}", (team.SourceName ?? "").ToUpperInvariant()).Replace("{source}", team.SourceName ?? "the club")
            .Replace("{record}", record).Replace("{next}", next)
            .Replace("  ", " ").Trim();
        return new Article
        {
            Kind = "city-event", Template = "city-" + reason.ToString().ToLowerInvariant(), TeamIndex = team.Index, PlayerId = "city-" + p.CitizenId,
            Headline = Fill(story.headline), Body = Fill(story.body), Noir = story.noir,
        };
    }

    /// <summary>
    /// Stamps the current season and keeps only the newest 200 articles: a 201st drops the oldest
    /// one.
    /// </summary>
    Article Add(Article a)
    {
        a.Season = State.Season;
        State.Articles.Add(a);
        if (State.Articles.Count > 200) State.Articles.RemoveRange(0, State.Articles.Count - 200);
        return a;
    }
}
