/*
 * Drives `LeagueEngine` through whole seasons: playoff formats and tie-breaks, absences covered by
 * reserves, stock and fan mood after each result, save and load replaying identically, table
 * ordering, single commits, round-robin scheduling, and the generated reserves. Each test
 * recomputes what the engine should hold from the fixtures and state it can see, then compares the
 * two. The seeds are fixed, so the chosen seeds produce the drawn playoff matches that the
 * tie-break checks need.
 */
using GarroNex.Sim;
using GarroNex.Sim.League;
using Xunit;

namespace GarroNex.Tests;

public class LeagueTests
{
    static LeagueEngine New(ulong seed) => LeagueEngine.New(new LeagueConfig(), seed);

    [Theory]
    [InlineData(PlayoffFormat.SemisAndFinal, PlayoffTieBreak.Replay, 6)]
    [InlineData(PlayoffFormat.FinalOnly, PlayoffTieBreak.HigherSeed, 29)]
    public void ASeasonPlaysThroughItsPlayoffs(PlayoffFormat format, PlayoffTieBreak tieBreak, ulong seed)
    {
        var e = LeagueEngine.New(new LeagueConfig { Playoffs = format, TieBreak = tieBreak }, seed);
        // Season 1 opens with a single article naming the Bloodhounds as defending champions, and
        // the facts carry a fan favourite.
        Assert.Contains("The Candor City Bloodhounds defend the title", e.State.Articles.Single().Body);
        Assert.Contains("fanFavourite", e.Facts().FanFavourite!.Tags);
        while (e.State.History.Count == 0) e.PlayNext();

        var record = e.State.History.Single();
        var table = record.Table.Select(r => r.Team).ToArray();
        Assert.Equal(table, e.Standings().Select(r => r.Team));
        // Five teams meeting each other twice make 20 regular fixtures, 8 per team.
        Assert.Equal(20, e.State.Fixtures.Count(f => f.Stage == Stage.Regular));
        Assert.All(record.Table, r => Assert.Equal((8, 3 * r.Won + r.Drawn), (r.Played, r.Points)));

        var playoffs = e.State.Fixtures.Where(f => f.Stage != Stage.Regular).ToList();
        // Replays are left out, so `firsts` lists each playoff tie once with its seeds.
        var firsts = playoffs.Where(f => !f.IsReplay).Select(f => (f.Stage, f.Team1, f.Team2, f.Seed1, f.Seed2)).ToList();
        var final = playoffs.Single(f => f.Stage == Stage.Final && f.Winner >= 0);
        if (format == PlayoffFormat.FinalOnly)
            Assert.Equal(new[] { (Stage.Final, table[0], table[1], 1, 2) }, firsts);
        else
        {
            // Semi winners are ordered by seed, so the better seed is team1 in the final.
            var semiWinners = playoffs.Where(f => f.Stage == Stage.Semi && f.Winner >= 0)
                .Select(f => f.Winner == f.Team1 ? (f.Winner, f.Seed1) : (f.Winner, f.Seed2)).OrderBy(w => w.Item2).ToList();
            // The semis pair seeds 1 against 4 and 2 against 3.
            Assert.Equal(new[] { (Stage.Semi, table[0], table[3], 1, 4), (Stage.Semi, table[1], table[2], 2, 3),
                (Stage.Final, semiWinners[0].Winner, semiWinners[1].Winner, semiWinners[0].Item2, semiWinners[1].Item2) }, firsts);
        }

        var drawn = playoffs.Where(f => f.Score1 == f.Score2).ToList();
        Assert.NotEmpty(drawn);
        // Under `HigherSeed`, a draw goes to the lower seed number. Under `Replay`, the draw has
        // winner -1 and is followed by a later replay with the same stage and teams.
        foreach (var d in drawn)
            if (tieBreak == PlayoffTieBreak.HigherSeed) Assert.Equal(d.Seed1 < d.Seed2 ? d.Team1 : d.Team2, d.Winner);
            else
            {
                Assert.Equal(-1, d.Winner);
                Assert.Contains(playoffs, r => r.IsReplay && r.Id > d.Id && (r.Stage, r.Team1, r.Team2) == (d.Stage, d.Team1, d.Team2));
            }
        Assert.Equal(tieBreak == PlayoffTieBreak.Replay, playoffs.Any(f => f.IsReplay));

        Assert.Equal((final.Winner, final.Winner == final.Team1 ? final.Team2 : final.Team1), (record.Champion, record.RunnerUp));

        // Moving on starts season 2, with the champion as defending champion and a new article
        // naming them.
        var next = e.Next();
        Assert.Equal((2, 2, record.Champion), (e.State.Season, next.Season, e.State.DefendingChampion));
        Assert.Contains($"The {Roster.FullNames[record.Champion]} defend the title", e.State.Articles.Last().Body);
        Assert.Single(e.State.History);
    }

    [Fact]
    public void AbsentStartersSitOutForReservesAndComeBackAsReturning()
    {
        // Three events per round make absences common enough to count.
        var e = LeagueEngine.New(new LeagueConfig { EventsPerRound = 3 }, 5);
        var back = new Dictionary<string, AbsenceKind>();
        int absences = 0, returns = 0;
        while (e.State.History.Count < 2)
        {
            // `Prepare` returns the match with its lineups and facts, and `Commit` later applies
            // it to the state.
            var s = e.Prepare(e.Next());
            var sides = new[] { (s.Fixture.Team1, s.Team1, s.Absent1), (s.Fixture.Team2, s.Team2, s.Absent2) };
            var outFor = new Dictionary<Player, int>();
            foreach (var (team, lineup, absent) in sides)
            {
                // The absent list is exactly the starters who have an absence, in starter order.
                Assert.Equal(e.Starters(team).Where(p => e.State.Statuses[p.Id].Absence != AbsenceKind.None), absent);
                // Each absentee is covered by one distinct reserve from the same team.
                Assert.Equal(absent.Count, lineup.Players.Where(p => p.Reserve).Select(p => p.Id).Distinct().Count());
                foreach (var p in absent)
                {
                    var sub = lineup.Get(p.Position);
                    Assert.True(sub.Reserve && sub.TeamIndex == team && sub.Id.Contains("-reserve-"), sub.Id);
                    // Records the remaining matches out before `Commit` reduces them.
                    outFor[p] = e.State.Statuses[p.Id].MatchesOut;
                    absences++;
                }
                // A player recorded as back appears in exactly the returning list for their
                // absence kind, and is then forgotten.
                foreach (var p in lineup.Players.Where(p => back.ContainsKey(p.Id)))
                {
                    var k = back[p.Id];
                    Assert.Equal((k == AbsenceKind.Injury, k == AbsenceKind.SyncInjury, k == AbsenceKind.CigaretteSuspension),
                        (s.Facts.Returning.Contains(p), s.Facts.ReturningSync.Contains(p), s.Facts.BackFromSuspension.Contains(p)));
                    back.Remove(p.Id);
                    returns++;
                }
            }
            // Absence kinds are captured before `Commit`, which clears them when the last match
            // out is served.
            var kinds = outFor.Keys.ToDictionary(p => p, p => e.State.Statuses[p.Id].Absence);
            int articles = e.State.Articles.Count;
            e.Commit(s);

            // After playing, no player keeps a `ReturningFrom` mark.
            foreach (var p in s.Team1.Players.Concat(s.Team2.Players))
                Assert.Equal(AbsenceKind.None, e.State.Statuses[p.Id].ReturningFrom);
            foreach (var (p, matches) in outFor)
            {
                // An event at the round's end may strike a player who has just come back.
                if (e.State.Articles.Skip(articles).Any(a => a.PlayerId == p.Id)) continue;
                var status = e.State.Statuses[p.Id];
                // Each commit takes one match off. At 1, the absence clears and `ReturningFrom`
                // takes its kind, ready for the next match.
                Assert.Equal(matches - 1, status.MatchesOut);
                Assert.Equal(matches == 1 ? AbsenceKind.None : kinds[p], status.Absence);
                Assert.Equal(matches == 1 ? kinds[p] : AbsenceKind.None, status.ReturningFrom);
                if (matches == 1) back[p.Id] = kinds[p];
            }
        }
        Assert.True(absences > 10 && returns > 5, $"{absences} absences, {returns} returns");
        // A template fires once a season unless it allows more, and only at the players it accepts.
        var capped = new Dictionary<string, int> { ["inj-hamstring"] = 3, ["inj-training"] = 2, ["form-breakthrough"] = 2, ["form-slump-plain"] = 2 };
        // Groups event articles by season and template, allowing the listed templates up to their
        // cap and all others once.
        foreach (var g in e.State.Articles.Where(a => a.Kind == "event" && !a.Template.StartsWith("fans-")).GroupBy(a => (a.Season, a.Template)))
            Assert.InRange(g.Count(), 1, capped.GetValueOrDefault(g.Key.Template, 1));
        Assert.All(e.State.Articles.Where(a => a.Template == "susp-cigarette"), a => Assert.Equal("sugarbirds-tireur", a.PlayerId));
        // Season 2's stats include reserves who played.
        Assert.Contains(e.State.History[1].Stats.Keys, id => id.Contains("-reserve-"));
    }

    [Fact]
    public void StockFollowsResultsFadesEachRoundAndTurnsFanMood()
    {
        // With no events, only results and season ends move stock.
        var e = LeagueEngine.New(new LeagueConfig { EventsPerRound = 0 }, 8);
        var st = e.State;
        double Clamp(double v) => Math.Clamp(v, -2.5, 2.5);
        while (st.History.Count < 3)
        {
            var (stock, streak, mood) = ((double[])st.Stock.Clone(), (int[])st.Streak.Clone(), (int[])st.FanMood.Clone());
            var (round, seasons, articles) = (st.GlobalRound, st.History.Count, st.Articles.Count);
            var f = e.PlayNext().Fixture;

            foreach (var t in new[] { f.Team1, f.Team2 })
            {
                // A win counts +1, a loss -1 and a draw 0. A streak extends while results keep the
                // same sign, restarts on a change, and resets on a draw.
                int r = f.Winner < 0 ? 0 : f.Winner == t ? 1 : -1;
                int s = r == 0 ? 0 : Math.Sign(streak[t]) == r ? streak[t] + r : r;
                Assert.Equal(s, st.Streak[t]);
                // A regular win moves stock by 0.12, or by 0.22 once the streak reaches 3;
                // playoffs multiply that by 1.5, so 0.33. The result is kept within ±2.5.
                stock[t] = Clamp(stock[t] + r * (0.12 + (Math.Abs(s) >= 3 ? 0.1 : 0)) * (f.Stage == Stage.Regular ? 1 : 1.5));
            }
            bool roundEnded = st.GlobalRound > round;
            // At a round's end, every stock fades by 7%, so 1.0 becomes 0.93.
            if (roundEnded) for (int t = 0; t < 5; t++) stock[t] *= 0.93;
            var faded = (double[])stock.Clone();
            // At a season's end, after the fade, the champion gains 1 and the runner-up 0.4. The
            // last-placed team loses 0.4 unless it is one of those two.
            if (st.History.Count > seasons)
            {
                var rec = st.History.Last();
                stock[rec.Champion] = Clamp(stock[rec.Champion] + 1);
                stock[rec.RunnerUp] = Clamp(stock[rec.RunnerUp] + 0.4);
                int last = rec.FinalTable[^1];
                if (last != rec.Champion && last != rec.RunnerUp) stock[last] = Clamp(stock[last] - 0.4);
            }
            for (int t = 0; t < 5; t++)
            {
                Assert.Equal(stock[t], st.Stock[t], 9);
                // A bandwagon article appears only for the step on which mood turns to 1.
                bool on = st.FanMood[t] == 1 && mood[t] != 1;
                Assert.Equal(on ? 1 : 0, st.Articles.Skip(articles).Count(a => a.Template == "fans-bandwagon" && a.TeamIndex == t));
                // Mood turns at 0.9 either way and clears only below 0.4.
                if (roundEnded) mood[t] = Math.Abs(faded[t]) < 0.4 ? 0 : faded[t] >= 0.9 ? 1 : faded[t] <= -0.9 ? -1 : mood[t];
                Assert.Equal(mood[t], st.FanMood[t]);
            }
        }
        Assert.Contains(st.Articles, a => a.Template == "fans-bandwagon");
    }

    [Fact]
    public void SavingMidSeasonAndLoadingPlaysOnTheSame()
    {
        // The save is taken mid-season with a city tier and an open bet, so all three must survive
        // loading.
        var a = New(21);
        for (int i = 0; i < 7; i++) a.PlayNext();
        Assert.True(a.FoundCity(CityTests.Specs(4), 4));
        a.City!.PlayNext();
        var m = a.MarketFor(a.Next(), 0.05);
        Assert.Null(a.PlaceBet(new[] { m.Over }, 50, 0.05, 1, 1000, 5, -1, 0, out _));

        var b = LeagueEngine.Load(a.Save());
        for (int i = 0; i < 30; i++)
        {
            // Both engines replay the same plays and city half scores for 30 fixtures, into season
            // 2.
            Assert.Equal(a.PlayNext().Result.Halves.SelectMany(h => h.Plays).Select(p => p.Kind),
                b.PlayNext().Result.Halves.SelectMany(h => h.Plays).Select(p => p.Kind));
            Assert.Equal(a.City!.PlayNext().HalfScores, b.City!.PlayNext().HalfScores);
        }
        Assert.Equal(2, b.State.Season);
        Assert.NotEqual(BetState.Open, b.State.Book.Bets.Single().State);
        // After the same play, both engines save identical data.
        Assert.Equal(a.Save(), b.Save());
    }

    [Fact]
    public void TheTableRanksByPointsThenRunsThenHeadToHeadThenIndex()
    {
        var e = New(1);
        Fixture F(int t1, int t2, int s1, int s2) => new()
            { Team1 = t1, Team2 = t2, Score1 = s1, Score2 = s2, Played = true, Winner = s1 > s2 ? t1 : s2 > s1 ? t2 : -1 };
        // 0, 3 and 4 take three points and level run differences; 3 beat 0, and 4 scored fewest.
        e.State.Fixtures = new List<Fixture> { F(4, 3, 1, 0), F(3, 0, 3, 2), F(4, 0, 0, 1) };
        Assert.Equal(new[] { 3, 0, 4, 1, 2 }, e.Standings().Select(r => r.Team));
    }

    [Fact]
    public void AFixtureCommitsOnce()
    {
        var e = New(1);
        var s = e.Prepare(e.Next());
        e.Commit(s);
        // Committing the same prepared match twice throws.
        Assert.Throws<InvalidOperationException>(() => e.Commit(s));
    }

    [Theory]
    [InlineData(4, 2)]
    [InlineData(5, 2)]
    public void RoundRobinMeetsEveryPairEvenlyAndEachTeamOnceARound(int teams, int meetings)
    {
        var games = Schedule.RoundRobin(teams, meetings, new Rng(9)).ToList();
        var rounds = games.GroupBy(g => g.Round).ToList();
        // There are meetings × (teams + teams % 2 - 1) rounds: 4 teams give 6 rounds, and 5 teams
        // give 10, with one bye per round.
        Assert.Equal(Enumerable.Range(1, meetings * (teams + teams % 2 - 1)), rounds.Select(r => r.Key).OrderBy(r => r));
        foreach (var r in rounds)
        {
            var playing = r.SelectMany(g => new[] { g.Team1, g.Team2 }).ToList();
            // Each round has teams / 2 games, and nobody plays twice in a round.
            Assert.Equal((teams / 2, playing.Count), (r.Count(), playing.Distinct().Count()));
        }
        for (int x = 0; x < teams; x++)
            for (int y = x + 1; y < teams; y++)
            {
                var met = games.Where(g => g.Team1 == x && g.Team2 == y || g.Team1 == y && g.Team2 == x).OrderBy(g => g.Round).ToList();
                Assert.Equal(meetings, met.Count);
                // Consecutive meetings of a pair swap which side is team1.
                for (int i = 1; i < met.Count; i++) Assert.NotEqual(met[i - 1].Team1, met[i].Team1);
            }
        // The schedule depends only on the `Rng` seed: seed 9 repeats, and seed 10 gives a
        // different schedule.
        Assert.Equal(games, Schedule.RoundRobin(teams, meetings, new Rng(9)));
        Assert.NotEqual(games, Schedule.RoundRobin(teams, meetings, new Rng(10)));
    }

    [Fact]
    public void ReservesAreUnvoicedDistinctAndRatedBelowTheStarters()
    {
        // `floor` is the lowest single rating held by any starter.
        int floor = Roster.Build().SelectMany(t => t.Players).Min(p => Math.Min(p.Lob, Math.Min(p.Bat, p.Field)));
        var reserves = Enumerable.Range(0, 5).SelectMany(t => Enumerable.Range(0, 15).Select(i => ReserveNames.Make(t, i))).ToList();
        // Every reserve is unvoiced, carries a team-keyed reserve id, and rates below `floor` even
        // at its best skill.
        Assert.All(reserves, p => Assert.True(p.Reserve && p.VoiceKey == null && p.Id.StartsWith(Roster.Keys[p.TeamIndex] + "-reserve-")
            && p.Name.EndsWith(" " + p.Surname) && Math.Max(p.Lob, Math.Max(p.Bat, p.Field)) < floor, p.Id));
        // Fifteen reserves for each of five teams give 75 distinct ids.
        Assert.Equal(75, reserves.Select(p => p.Id).Distinct().Count());
    }
}
