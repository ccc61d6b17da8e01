using System.Text.Json;

namespace GarroNex.Sim.League;

/// <summary>
/// The league: 5 teams, regular season, playoffs, narrative events, news articles.
/// The whole state is one serializable object.
///
/// <see cref="Prepare"/> builds a matchup (matchday lineups, reserve substitution, simulated result),
/// <see cref="Commit"/> applies the result. Every game goes through the same path.
/// </summary>
public sealed partial class LeagueEngine
{
    /// <summary>Fraction added to the boosted leg's price; zero turns boosts off.</summary>
    public double BoostSize;

    /// <summary>One fixture in this many has a boosted leg.</summary>
    public const int BoostOneIn = 3;

    /// Most picks on one slip.
    public const int MaxLegs = 4;

    /// Simulations behind the bookmaker's own forecast for a fixture.
    public const int MarketSims = 4_000;

    /// The bet book keeps at most this many settled, paid bets.
    public const int KeepSettledBets = 40;

    /// A combination is only priced when at least this many simulated matches win it.
    public const int MinComboHits = 60;

    static readonly string[] Products =
        { "Starch Kola", "Gemsteader", "SynthMilk", "Krueger Mustard", "Starch Ketchup", "Starch Candy" };

    /// <summary>
    /// The only live random stream. Save copies its state into State.RngState, so a loaded league
    /// resumes the same sequence of draws.
    /// </summary>
    Rng _rng;
    /// <summary>
    /// Built once in the constructor from State.Players, so PlayerById only finds players that were
    /// in the list at that point.
    /// </summary>
    Dictionary<string, Player> _byId;

    /// <summary>The rules and outcome model every simulated match uses, the bookmaker's
    /// pre-game simulations included.</summary>
    public static readonly Rules MatchRules = Rules.OneLifeDiamond();
    public static readonly OutcomeModel MatchModel = OutcomeModel.OneLifeTuned();


    public LeagueState State { get; private set; }

    public static LeagueEngine New(LeagueConfig config, ulong seed)
    {
        var state = new LeagueState
        {
            Config = config ?? new LeagueConfig(),
            BaseSeed = seed,
            RngState = seed,
        };
        foreach (var team in Roster.Build())
        {
            foreach (var p in team.Players) state.Players.Add(p);
            // Each team's reserves follow its starters. There are ReservesPerTeam of them, and
            // zero gives a team none.
            for (int i = 0; i < state.Config.ReservesPerTeam; i++) state.Players.Add(ReserveNames.Make(team.Index, i));
        }
        // Every player needs a Status entry, because Available, UpdateStatuses and Facts index
        // Statuses without checking for one.
        foreach (var p in state.Players) state.Statuses[p.Id] = new Status();

        var engine = new LeagueEngine(state);
        engine.StartSeason();
        return engine;
    }

    /// <summary>
    /// The stream state is copied out first and the city tier flushes its own state, so the JSON
    /// holds everything needed to carry on mid-season.
    /// </summary>
    public string Save() { State.RngState = _rng.State; City?.BeforeSave(); return JsonSerializer.Serialize(State, Json); }
    public static LeagueEngine Load(string json) => new(JsonSerializer.Deserialize<LeagueState>(json, Json)!);
    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = false };

    private LeagueEngine(LeagueState state)
    {
        State = state;
        _rng = new Rng(state.RngState);
        _byId = state.Players.ToDictionary(p => p.Id);
        if (state.City != null) City = new CityLeague(state.City);
    }

    /// <summary>The optional city tier. Null until it has been founded.</summary>
    public CityLeague? City { get; private set; }

    /// <summary>Found the city tier. Returns false without touching state when no tier
    /// could be built.</summary>
    public bool FoundCity(IList<CityTeamSpec> specs, int teams)
    {
        // The city tier gets its own seed mixed from the base seed. Founding it draws nothing from
        // _rng and leaves the league's sequence unchanged.
        var cl = CityLeague.Create(Rng.Mix(State.BaseSeed, 0xC17Eul), specs, teams);
        if (cl == null) return false;
        City = cl;
        State.City = cl.State;
        return true;
    }

    public Player? PlayerById(string id) => _byId.TryGetValue(id, out var p) ? p : null;
    public IEnumerable<Player> Starters(int team) => State.Players.Where(p => p.TeamIndex == team && !p.Reserve);
    public IEnumerable<Player> TeamPlayers(int team) => State.Players.Where(p => p.TeamIndex == team);

    /// <summary>
    /// A player plays only while Absence is None.
    /// </summary>
    bool Available(Player p) => State.Statuses[p.Id].Absence == AbsenceKind.None;
}
