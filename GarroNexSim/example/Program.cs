// The library's example: a season from a seed, a bet on the next fixture, and a small city tier.
// Run: dotnet run --project GarroNexSim/example -- 42
using GarroNex.Sim;
using GarroNex.Sim.League;

// ulong.Parse throws on a first argument that is not a whole number in range; with no arguments
// the seed is 42.
ulong seed = args.Length > 0 ? ulong.Parse(args[0]) : 42;
var engine = LeagueEngine.New(new LeagueConfig(), seed);
Console.WriteLine($"GarroNex, seed {seed}: season {engine.State.Season}");

// The season, through its final.
while (engine.State.History.Count == 0)
{
    // Each pass plays one fixture, and the loop stops the moment History gains a record, which the
    // code below reads as this season's.
    var s = engine.PlayNext();
    var f = s.Fixture;
    // Regular-season fixtures play without output; only semis, finals and their replays are
    // printed.
    if (f.Stage != Stage.Regular)
        Console.WriteLine($"  {f.Stage}{(f.IsReplay ? " (replay)" : "")}: {Roster.ShortNames[f.Team1]} {f.Score1}-{f.Score2} {Roster.ShortNames[f.Team2]}");
}
var record = engine.State.History[0];

Console.WriteLine();
Console.WriteLine("Team                       P  W  D  L  RF  RA  Pts");
foreach (var r in record.Table)
    Console.WriteLine($"{Roster.FullNames[r.Team],-25} {r.Played,2} {r.Won,2} {r.Drawn,2} {r.Lost,2} {r.RunsFor,3} {r.RunsAgainst,3} {r.Points,4}");
Console.WriteLine();
Console.WriteLine($"Champions: the {Roster.FullNames[record.Champion]} (runners-up: the {Roster.FullNames[record.RunnerUp]})");

Console.WriteLine();
Console.WriteLine("Headlines:");
// Match reports are left out, and of the rest only the last five in the list's own order are
// shown.
foreach (var a in engine.State.Articles.Where(a => a.Kind != "match").TakeLast(5))
    Console.WriteLine($"  {a.Headline}");

// The next fixture (the first of the next season): its prices, a bet, and the bet settled.
const double edge = 0.05;
var next = engine.Next();
var m = engine.MarketFor(next, edge);
Console.WriteLine();
Console.WriteLine($"Season {engine.State.Season}, next up: {Roster.ShortNames[next.Team1]} v {Roster.ShortNames[next.Team2]}");
Console.WriteLine($"  money line  {Roster.Codes[next.Team1]} {Odds.Format(m.Money1.Odds)}  {Roster.Codes[next.Team2]} {Odds.Format(m.Money2.Odds)}");
Console.WriteLine($"  spread      {Roster.Codes[next.Team1]} {m.Spread1.Line:+0.0;-0.0} {Odds.Format(m.Spread1.Odds)}  {Roster.Codes[next.Team2]} {m.Spread2.Line:+0.0;-0.0} {Odds.Format(m.Spread2.Odds)}");
Console.WriteLine($"  total {m.Over.Line}   over {Odds.Format(m.Over.Odds)}  under {Odds.Format(m.Under.Odds)}");

// Back the side with the larger win chance; when the chances are equal, team 1 is taken.
var pick = m.Win1 >= m.Win2 ? m.Money1 : m.Money2;
// The only leg is the chosen money line, staked at 100 with the same edge used for pricing. A
// non-null return is the refusal reason, and bet is read only when the return is null.
var err = engine.PlaceBet(new[] { pick }, 100, edge, 10, 1000, 5, -1, 0, out var bet);
if (err != null) { Console.WriteLine($"  bet refused: {err}"); return; }
Console.WriteLine($"  bet #{bet!.Id}: 100 on the {Roster.ShortNames[pick.Team]} at {Odds.Format(bet.Odds)}");
// Bet's State and Payout are read only after this PlayNext, so a bet on the fixture just played
// shows as settled.
var played = engine.PlayNext().Fixture;
Console.WriteLine($"  result: {Roster.ShortNames[played.Team1]} {played.Score1}-{played.Score2} {Roster.ShortNames[played.Team2]}; bet {bet.State}, pays {bet.Payout}");

// A city tier from made-up citizens, and its first round.
string[] first = { "Ada", "Bo", "Cass", "Dmitri", "Edie", "Fen", "Gil", "Hana", "Ivo", "Jun", "Kez", "Lor" };
string[] last = { "Marsh", "Nolan", "Okafor", "Pike", "Quill", "Reyes", "Stroud", "Tull", "Ueda", "Vey", "Wren", "Yates" };
(CityTeamKind Kind, string Name)[] sources =
{
    (CityTeamKind.Company, "Krueger Canning Co."), (CityTeamKind.Company, "The Harbour Laundry"),
    (CityTeamKind.Block, "Fathom Heights"), (CityTeamKind.Block, "Rook Street Flats"),
};
// Source i gets SourceId 100+i and three citizens with ids 1000+i*3+k, so the ids run 1000–1011
// with no repeats. For example, i=1 and k=2 give first[5] and last[(5+2)%12], which is "Fen Tull".
var specs = sources.Select((s, i) => new CityTeamSpec
{
    Kind = s.Kind, SourceId = 100 + i, SourceName = s.Name,
    Pool = Enumerable.Range(0, 3).Select(k => new CitizenSpec
        { Id = 1000 + i * 3 + k, Name = first[i * 3 + k] + " " + last[(i * 5 + k) % last.Length] }).ToList(),
}).ToList();
// A false return ends the run; after a true one, engine.City is taken to be non-null.
if (!engine.FoundCity(specs, 4)) { Console.WriteLine("No city tier could be raised."); return; }

var city = engine.City!;
Console.WriteLine();
Console.WriteLine($"The {CityLeague.LeagueName}: {string.Join(", ", city.State.Teams.Select(t => $"{t.Name} ({t.Code})"))}");
// Next is asked again on every pass, so fixtures are played until the next one is no longer in
// round 1.
while (city.Next().Round == 1)
{
    var cf = city.PlayNext();
    Console.WriteLine($"  round 1: {city.State.Teams[cf.Team1].Name} {cf.Score1}-{cf.Score2} {city.State.Teams[cf.Team2].Name}");
}
