/*
 * Plain data for the league simulation, held in public fields with defaults, so a new LeagueState
 * is already a usable start: season 1, fixture ids counting from 1, a fresh bet book and no city
 * tier. LeagueState gathers the whole league at once, and the other classes are the records its
 * collections hold. Fixtures, standing rows and player stats carry only counts and scores. A few
 * values, such as run difference and hits, are derived on each read rather than stored, so they
 * cannot drift from their parts.
 */
namespace GarroNex.Sim.League;

public enum Stage { Regular, Semi, Final }
public enum PlayoffFormat { SemisAndFinal, FinalOnly }
public enum PlayoffTieBreak { Replay, HigherSeed }
public enum AbsenceKind { None, Injury, SyncInjury, Suspension, CigaretteSuspension }
public enum EventEffect { None, Injury, SyncInjury, Suspension, CigaretteSuspension, FormUp, BigFormUp, FormDown, News }
public enum BetKind { Moneyline, Spread, Total }
public enum CityTeamKind { Company, Block }
public enum GoneReason { None, Murdered, Died, LeftJob, MovedAway, Arrested, Hospital, Missing }

public sealed class LeagueConfig
{
    public int MeetingsPerPair = 2;
    public PlayoffFormat Playoffs = PlayoffFormat.SemisAndFinal;
    public PlayoffTieBreak TieBreak = PlayoffTieBreak.Replay;
    public int ReservesPerTeam = 2;
    public double EventsPerRound = 1;
    public int PointsForWin = 3, PointsForDraw = 1;
}

/// <summary>The whole league, saved and loaded as one JSON object.</summary>
public sealed class LeagueState
{
    public LeagueConfig Config = new();
    public ulong BaseSeed, RngState;
    public int Season = 1, NextFixtureId = 1, GlobalRound;
    public bool SeasonClosed;
    /// <summary>The champions the first season opens with are the league's first team.</summary>
    public int DefendingChampion = 0;
    /// <summary>Starts as the roster's tagged fan favourite; each season's end may name another.</summary>
    public string FanFavourite = Roster.Build().SelectMany(t => t.Players).First(p => p.Tags.Contains("fanFavourite")).Id;
    public List<Player> Players = new();
    public Dictionary<string, Status> Statuses = new();
    public List<Fixture> Fixtures = new();
    public Dictionary<string, PlayerSeasonStats> Stats = new();
    public List<Article> Articles = new();
    public List<NewsFlag> News = new();
    public Dictionary<string, int> TemplateLastUsed = new();
    public List<SeasonRecord> History = new();
    /// <summary>
    /// Stock, Streak and FanMood always have five slots; the size is fixed here and taken from
    /// neither the roster nor the config.
    /// </summary>
    public double[] Stock = new double[5];
    public int[] Streak = new int[5], FanMood = new int[5];
    public List<StandingSnapshot> StockHistory = new();
    public BetBook Book = new();
    /// <summary>
    /// Nullable and null in a fresh state, so code that reads it must check it first.
    /// </summary>
    public CityLeagueState? City;
}

public sealed class Fixture
{
    public int Id, Season, Round;
    public Stage Stage;
    public bool IsReplay, Played;
    public int Team1, Team2;
    /// <summary>Playoff seeds; -1 in the regular season.</summary>
    public int Seed1 = -1, Seed2 = -1;
    public ulong MatchSeed;
    public int Score1, Score2;
    /// <summary>
    /// HalfScores has no initializer, so it stays null until something assigns it.
    /// </summary>
    public int[] HalfScores;
    public List<string> Lineup1 = new(), Lineup2 = new();
    /// <summary>-1 for a draw or before it is played.</summary>
    public int Winner = -1;
    /// <summary>Game hours when it was played; -1 until then.</summary>
    public double PlayedAt = -1;
}

public sealed class Article
{
    public int Season, Round;
    /// <summary>
    /// None of these strings has a default, so each is null until set.
    /// </summary>
    public string Kind, Template, Headline, Body;
    public string? PlayerId;
    public int TeamIndex = -1;
    public bool Noir;
}

/// <summary>One prepared match: the matchday sides, who sat out, the simulated result and the facts before it.</summary>
public sealed class MatchSetup
{
    public Fixture Fixture;
    public Team Team1, Team2;
    public List<Player> Absent1 = new(), Absent2 = new();
    public MatchResult Result;
    public LeagueFacts Facts;
}

public sealed class StandingRow
{
    public int Team, Played, Won, Drawn, Lost, RunsFor, RunsAgainst, Points;
    /// <summary>
    /// Derived on every read: 31 runs for and 24 against give 7, and a side that concedes more than
    /// it scores goes negative.
    /// </summary>
    public int RunDiff => RunsFor - RunsAgainst;
}

public sealed class StandingSnapshot
{
    public int Season;
    public double[] Stock;
}

public sealed class SeasonRecord
{
    public int Season, Champion, RunnerUp;
    public List<int> FinalTable = new();
    public List<StandingRow> Table = new();
    public Dictionary<string, PlayerSeasonStats> Stats = new();
    public string? FanFavourite;
}

public sealed class PlayerSeasonStats
{
    public int Matches;
    public BattingStats Batting = new();
    public LobbingStats Lobbing = new();

    public sealed class BattingStats
    {
        public int Lobs, Singles, Doubles, Triples, HomeRuns, DeadLobs, Outs, RunsBattedIn, Runs;
        /// <summary>
        /// Dead lobs and outs do not count: 4 singles, 1 double and 1 home run give 6 hits.
        /// </summary>
        public int Hits => Singles + Doubles + Triples + HomeRuns;
    }

    public sealed class LobbingStats
    {
        public int Lobs, Spells, HitsAllowed, HomeRunsAllowed, DeadLobs, OutsInduced, RunsAllowed;
    }
}

public sealed class Status
{
    public AbsenceKind Absence, ReturningFrom;
    public int MatchesOut;
}

public sealed class NewsFlag
{
    public string Key;
    public int RoundsLeft;
}

public sealed class EventTemplate
{
    public string Id, Headline, Body;
    public double Weight = 1;
    public EventEffect Effect;
    public bool Noir, TeamEvent;
    /// <summary>
    /// Matches defaults to a one-element array holding 1; Weight and MaxPerSeason also default to
    /// 1.
    /// </summary>
    public int[] Matches = { 1 };
    /// <summary>Global rounds before it may fire again; 0 means none.</summary>
    public int Cooldown;
    public int MaxPerSeason = 1;
    public string? NewsKey;
    public int NewsRounds;
    /// <summary>
    /// Both checks accept everything by default, so a template that sets neither passes any player
    /// or team.
    /// </summary>
    public Func<LeagueEngine, Player, bool> PlayerOk = (_, _) => true;
    public Func<LeagueEngine, int, bool> TeamOk = (_, _) => true;
}
