/*
 * Builds the regular-season table, plus the player scores and facts that each prepared match
 * carries. Standings tallies played regular-season fixtures into five rows and sorts them,
 * computing head-to-head only when points, run differential and runs scored all tie. The two score
 * methods blend a player's rating with this season's record once enough lobs exist. Facts gathers
 * position leaders, returning players, news keys and the champion's latest result from current
 * state.
 */
using System.Linq;

namespace GarroNex.Sim.League;

/// <summary>
/// Standings, player scores and the facts handed to each prepared match. The table orders by
/// points, run differential, runs scored, head-to-head points and team index.
/// </summary>
public sealed partial class LeagueEngine
{
    public List<StandingRow> Standings(int season = -1)
    {
        // Only the current season's fixtures are held. Any other season gives five empty rows,
        // which end up ordered by team index alone.
        var fixtures = season < 0 || season == State.Season ? State.Fixtures : new List<Fixture>();
        var rows = Enumerable.Range(0, 5).Select(t => new StandingRow { Team = t }).ToList();
        // Playoff games never count towards the table.
        foreach (var f in fixtures.Where(x => x.Stage == Stage.Regular && x.Played))
        {
            var r1 = rows[f.Team1];
            var r2 = rows[f.Team2];
            r1.Played++; r2.Played++;
            r1.RunsFor += f.Score1; r1.RunsAgainst += f.Score2;
            r2.RunsFor += f.Score2; r2.RunsAgainst += f.Score1;
            // A win gives PointsForWin to the winner only; a draw gives PointsForDraw to each
            // side.
            if (f.Score1 > f.Score2) { r1.Won++; r2.Lost++; r1.Points += State.Config.PointsForWin; }
            else if (f.Score2 > f.Score1) { r2.Won++; r1.Lost++; r2.Points += State.Config.PointsForWin; }
            else
            {
                r1.Drawn++; r2.Drawn++;
                r1.Points += State.Config.PointsForDraw;
                r2.Points += State.Config.PointsForDraw;
            }
        }

        // Sums the points team x took from played regular-season games against y, using the Winner
        // that Commit set. With 3 points for a win and 1 for a draw, a win and a draw between them
        // give x 4.
        int HeadToHead(int x, int y) => fixtures
            .Where(f => f.Stage == Stage.Regular && f.Played && (f.Team1 == x && f.Team2 == y || f.Team1 == y && f.Team2 == x))
            .Sum(f => f.Winner == x ? State.Config.PointsForWin : f.Winner < 0 ? State.Config.PointsForDraw : 0);

        rows.Sort((x, y) =>
        {
            int c = y.Points.CompareTo(x.Points);
            if (c != 0) return c;
            c = y.RunDiff.CompareTo(x.RunDiff);
            if (c != 0) return c;
            c = y.RunsFor.CompareTo(x.RunsFor);
            if (c != 0) return c;
            // The operands are reversed so that the team with more head-to-head points sorts
            // first.
            c = HeadToHead(y.Team, x.Team).CompareTo(HeadToHead(x.Team, y.Team));
            if (c != 0) return c;
            // Team index breaks any remaining tie, so no two rows compare equal.
            return x.Team.CompareTo(y.Team);
        });
        return rows;
    }

    /// <summary>
    /// A player with no entry yet reads as zero stats, and no entry is added.
    /// </summary>
    PlayerSeasonStats StatsOf(Player p) =>
        State.Stats.TryGetValue(p.Id, out var stats) ? stats : new PlayerSeasonStats();

    public double LobbingScore(Player p)
    {
        var lob = StatsOf(p).Lobbing;
        // Below 30 lobs the season record is ignored. From 30 lobs on, each net out per lob is
        // worth 60 points: a rating of 50 with 40 lobs, 10 outs and 6 hits gives 50 + 60 × 4 / 40
        // = 56.
        double trueAdj = lob.Lobs >= 30 ? 60.0 * (lob.OutsInduced - lob.HitsAllowed) / lob.Lobs : 0;
        return p.Lob + trueAdj;
    }

    public double BattingScore(Player p)
    {
        var bat = StatsOf(p).Batting;
        // The same blend for batting, from 20 lobs. Home runs are added to Hits and outs
        // subtracted: a rating of 50 with 20 lobs, 5 hits, 1 home run and 4 outs gives 50 + 60 × 2
        // / 20 = 56.
        double trueAdj = bat.Lobs >= 20 ? 60.0 * (bat.Hits + bat.HomeRuns - bat.Outs) / bat.Lobs : 0;
        return p.Bat + trueAdj;
    }

    public LeagueFacts Facts()
    {
        // Leaders are drawn from starters only, so reserves never appear among them.
        var starters = State.Players.Where(p => !p.Reserve).ToList();
        var facts = new LeagueFacts
        {
            BestLobber = starters.OrderByDescending(LobbingScore).First(),
            DefendingChampion = State.DefendingChampion,
            FanFavourite = PlayerById(State.FanFavourite),
        };
        // Takes the top two per position: Rouleurs by lobbing score, Tireurs by batting score and
        // Fielders by raw Field rating.
        foreach (var p in starters.Where(p => p.Position == Position.Rouleur).OrderByDescending(LobbingScore).Take(2))
            facts.TopRouleurs.Add(p);
        foreach (var p in starters.Where(p => p.Position == Position.Tireur).OrderByDescending(BattingScore).Take(2))
            facts.TopTireurs.Add(p);
        foreach (var p in starters.Where(p => p.Position == Position.Fielder).OrderByDescending(p => p.Field).Take(2))
            facts.TopFielders.Add(p);

        foreach (var p in State.Players)
        {
            // Only the three absence kinds below produce a fact.
            switch (State.Statuses[p.Id].ReturningFrom)
            {
                case AbsenceKind.Injury: facts.Returning.Add(p); break;
                case AbsenceKind.SyncInjury: facts.ReturningSync.Add(p); break;
                case AbsenceKind.CigaretteSuspension: facts.BackFromSuspension.Add(p); break;
            }
        }
        foreach (var flag in State.News) facts.News.Add(flag.Key);

        // The fixture list holds only this season, so before the champion's first game of the
        // season this is null and the flag is false. Otherwise the flag needs a 3-1 win in the
        // champion's latest game.
        var last = State.Fixtures
            .Where(x => x.Played && (x.Team1 == State.DefendingChampion || x.Team2 == State.DefendingChampion))
            .OrderBy(x => x.Id).LastOrDefault();
        facts.ChampionWonThreeToOneLastWeek = last != null && last.Winner == State.DefendingChampion
            && Math.Max(last.Score1, last.Score2) == 3 && Math.Min(last.Score1, last.Score2) == 1;
        return facts;
    }
}
