/*
 * Checks the match simulator, the commentary narrator and the broadcast plan through their public
 * entry points. Most tests play two average teams under a chosen rule set, with a model that
 * allows only some play kinds, or two roster teams under the league's own rules and model. They
 * then check the per-play records (banks, runners, scorers, locks) against the half and match
 * scores. The narration tests pass a finished match to Commentary.Narrate and check step order,
 * daypart gating and player facts. The plan tests script a run of game steps through OnEvent, and
 * Resolve is matched against a fake clip table.
 */
using GarroNex.Sim;
using GarroNex.Sim.League;
using Xunit;

namespace GarroNex.Tests;

public class MatchTests
{
    /// <summary>A model whose every lob comes to the one kind.</summary>
    static OutcomeModel Only(params PlayKind[] kinds)
    {
        // The array has one slot per PlayKind value, so any kind valued 6 or more would throw.
        // Each listed kind gets weight 1 and every other kind gets 0.
        var w = new double[6];
        foreach (var k in kinds) w[(int)k] = 1;
        return OutcomeModel.WithBase(w);
    }

    /// <summary>
    /// The seed defaults to 7 so the results repeat from run to run. With two identical average
    /// teams, only the rules, the model and the seed shape the result.
    /// </summary>
    static MatchResult Play(Rules rules, OutcomeModel model, ulong seed = 7) =>
        Simulator.PlayMatch(Team.Average("Home"), Team.Average("Away"), rules, model, seed);

    /// <summary>
    /// team1 and team2 are indices into the built roster. The league's own rules and model are
    /// used, so these matches are played the same way as league fixtures.
    /// </summary>
    static MatchResult League(int team1, int team2, ulong seed) =>
        Simulator.PlayMatch(Roster.Build()[team1], Roster.Build()[team2], LeagueEngine.MatchRules, LeagueEngine.MatchModel, seed);

    [Theory]
    [InlineData(BankMode.Sum, new[] { 1, 2, 3 }, 3)]
    [InlineData(BankMode.Best, new[] { 1, 1, 1 }, 2)]
    [InlineData(BankMode.SumToLastPlate, new[] { 1, 2, 2 }, 3)]
    public void StandardPlayBanksCheersByItsMode(BankMode mode, int[] banks, int perHalf)
    {
        var rules = Rules.Triangle();
        rules.Banking = mode;
        // Every lob is a small cheer, so a bank can only grow, and the mode alone decides what it
        // holds and what a half scores.
        var m = Play(rules, Only(PlayKind.CheerSmall));

        // Only turn 0 of the first half is read. Under Sum the three small cheers bank 1, 2 and 3.
        Assert.Equal(banks, m.Halves[0].Plays.Where(p => p.Turn == 0).Select(p => p.BankAfter));
        // Standard play banks the striker's legs until the turn ends.
        Assert.Equal(new[] { 0, 0, 0 }, m.Halves[0].Plays[0].RunnersAfter);
        // Every half, whichever side bats, scores the same amount. Each side's total is therefore
        // two halves: under Sum, 3 + 3 = 6 for each team.
        Assert.All(m.Halves, h => Assert.Equal(perHalf, h.Score));
        Assert.Equal((perHalf * 2, perHalf * 2), (m.Score1, m.Score2));
    }

    [Theory]
    [InlineData(PlayKind.CheerSmall, 1, 3, 10)]
    [InlineData(PlayKind.Strike, 0, 3, 10)]
    [InlineData(PlayKind.NearMiss, 0, 0, 4)]
    public void RunOnContactSendsEveryKickRunning(PlayKind kind, int firstRunner, int perHalf, int plays)
    {
        // A single forced kind makes every half play out the same way, so fixed counts can be
        // asserted.
        var m = Play(Rules.RunOnContactDiamond(), Only(kind));

        var half = m.Halves[0];
        // Only a small cheer leaves a runner on the first base after the opening play. A strike or
        // a near miss leaves it empty.
        Assert.Equal(firstRunner, half.Plays[0].RunnersAfter[0]);
        // Near misses end a half after 4 plays. Cheers and strikes take 10 plays to reach the same
        // 3 runs.
        Assert.Equal(plays, half.Plays.Count);
        Assert.All(m.Halves, h => Assert.Equal(perHalf, h.Score));
        // Each batting slot scores at most once a half.
        Assert.All(m.Halves, h => Assert.Equal(h.Score, h.Plays.SelectMany(p => p.Scored).Distinct().Count()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OneLifeRetiresAStruckOutStrikerForTheHalf(bool oneLife)
    {
        // The league model is used with both rule sets, so any difference in the count comes from
        // the rule alone.
        var rules = oneLife ? Rules.OneLifeDiamond() : Rules.RunOnContactDiamond();
        var teams = Roster.Build();
        // Counts runs scored by players who were already struck out earlier in the same half.
        int laterScores = 0;
        // 200 seeds give enough strikeouts followed by later runs for the not-one-life case to
        // show at least one.
        for (ulong seed = 1; seed <= 200; seed++)
            foreach (var half in Simulator.PlayMatch(teams[0], teams[1], rules, LeagueEngine.MatchModel, seed).Halves)
            {
                // The set is reset each half, so a player struck out in one half may score in the
                // next.
                var outs = new HashSet<Player>();
                foreach (var p in half.Plays)
                {
                    // Scorers are checked before this play's out is recorded. A striker who is out
                    // on the same play they score on is therefore not counted.
                    laterScores += p.Scored.Count(outs.Contains);
                    // Ghost-runner plays are excluded, so their outs never retire anyone.
                    if (p.StrikerOut && !p.GhostRunner) outs.Add(p.Striker);
                }
                // Under both rule sets a half never scores more than 3.
                Assert.InRange(half.Score, 0, 3);
            }
        // One life must yield no later runs at all. The other rules must yield at least one, which
        // shows the check really bites.
        if (oneLife) Assert.Equal(0, laterScores);
        else Assert.True(laterScores > 0);
    }

    [Theory]
    [InlineData(false, BankMode.Sum, true)]
    [InlineData(false, BankMode.Sum, false)]
    [InlineData(true, BankMode.SumToLastPlate, true)]
    [InlineData(true, BankMode.Best, true)]
    public void ABankFallsOnlyToAnOutThatNoStrikeGuards(bool diamond, BankMode mode, bool locks)
    {
        // The cases cover triangle play with and without strike locks, and diamond play with locks
        // under two bank modes.
        var rules = diamond ? Rules.Diamond() : Rules.Triangle();
        rules.Banking = mode;
        rules.StrikeLocksBank = locks;
        int guarded = 0;
        // Twenty seeds over a cheer, near-miss and strike mix give plenty of same-turn near misses
        // before and after strikes.
        for (ulong seed = 1; seed <= 20; seed++)
            foreach (var half in Play(rules, Only(PlayKind.CheerSmall, PlayKind.NearMiss, PlayKind.Strike), seed).Halves)
                for (int i = 1; i < half.Plays.Count - 1; i++)
                {
                    var (before, p) = (half.Plays[i - 1], half.Plays[i]);
                    // True once any play of this turn, up to and including this one, was a strike.
                    bool struck = half.Plays.Take(i + 1).Any(x => x.Turn == p.Turn && x.Kind == PlayKind.Strike);
                    // Locking follows exactly one rule: it happens only when locks are on, and
                    // then from the turn's first strike onward.
                    Assert.Equal(locks && struck, p.BankLocked);
                    // Bank comparisons only make sense within one turn, so a play that opens a new
                    // turn is skipped.
                    if (before.Turn != p.Turn) continue;
                    // An unguarded near miss drops the bank to 0. Every other same-turn play keeps
                    // the bank level or raises it.
                    if (p.Kind == PlayKind.NearMiss && !p.BankLocked) Assert.Equal(0, p.BankAfter);
                    else Assert.True(p.BankAfter >= before.BankAfter);
                    // Counts near misses that left a bank standing, which only a lock can allow.
                    if (p.Kind == PlayKind.NearMiss && p.BankAfter > 0) guarded++;
                }
        // With locks, at least one guarded near miss must occur across the seeds. Without locks,
        // none can.
        Assert.Equal(locks, guarded > 0);
    }

    [Fact]
    public void NarrationCallsEveryPlayTheScoresAndTheWinner()
    {
        // Roster teams 1 and 4 play on match seed 3. The same 3 is reused below as the narration
        // seed.
        var m = League(1, 4, 3);
        var calls = Commentary.Narrate(m, new LeagueFacts(), Weather.Clear, 3);

        var plays = m.Halves.SelectMany(h => h.Plays).ToList();
        // Step-19 calls match the plays one for one and in order, by kind.
        Assert.Equal(plays.Select(p => p.Kind), calls.Where(c => c.Step == 19).Select(c => c.Kind));
        // Step-24 calls carry the half scores in half order.
        Assert.Equal(m.Halves.Select(h => h.Score), calls.Where(c => c.Step == 24).Select(c => c.Score));
        // The first six calls are steps 0 to 5 in sequence.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, calls.Take(6).Select(c => c.Step));
        // The first step-35 call is followed directly by a step-38 call.
        Assert.Equal(new[] { 35, 38 }, calls.SkipWhile(c => c.Step != 35).Take(2).Select(c => c.Step));
        // SingleOrDefault throws if more than one step-39 call appears, so at most one winner is
        // named.
        var win = calls.SingleOrDefault(c => c.Step == 39);
        // A drawn match names no winner. Otherwise the call carries the winner's roster index, 1
        // or 4.
        if (m.Score1 == m.Score2) Assert.Null(win);
        else Assert.Equal(m.Score1 > m.Score2 ? 1 : 4, win!.Team);

        // Halves handed in without their closing lobs end on a spell's last play.
        foreach (var h in m.Halves) h.Plays.RemoveAt(h.Plays.Count - 1);
        // Dropping one play from each of the four halves removes exactly four step-19 calls.
        Assert.Equal(plays.Count - 4, Commentary.Narrate(m, new LeagueFacts(), Weather.Clear, 3).Count(c => c.Step == 19));
    }

    [Theory]
    [InlineData(Daypart.Day, false)]
    [InlineData(Daypart.Evening, true)]
    [InlineData(Daypart.Night, true)]
    public void DaypartGatesTheEveningIntroAndTheSignOff(Daypart daypart, bool afterDark)
    {
        // One fixed match is narrated under ten narration seeds, so any variation comes from the
        // narrator.
        var m = League(0, 2, 5);
        for (ulong seed = 1; seed <= 10; seed++)
        {
            var calls = Commentary.Narrate(m, new LeagueFacts(), Weather.Clear, seed, daypart);
            // Single requires exactly one step-0 call per narration.
            var intro = calls.Single(c => c.Step == 0).LineId;
            // Outside the evening the intro is always this one line. In the evening it may vary
            // with the seed.
            Assert.True(daypart == Daypart.Evening || intro == "intro - 02 hello everyone", intro);
            // Step 41 appears only for evening and night.
            Assert.Equal(afterDark, calls.Any(c => c.Step == 41));
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void AReturningPlayerIsIntroducedFirstAndNamedAsBack(int kind)
    {
        // The lines follow the order of the fact sets chosen at the next lines: returning,
        // returning sync, back from suspension.
        string[] lines = { "player name interjection - 06 back fresh", "player name interjection - 13 back after a nasty case",
            "player name interjection - 09 back from a" };
        for (ulong seed = 1; seed <= 5; seed++)
        {
            var m = League(0, 3, seed);
            // The third player on the away side is marked as back.
            var (back, facts) = (m.Team2.Players[2], new LeagueFacts());
            // The kind picks which fact set receives the player.
            new[] { facts.Returning, facts.ReturningSync, facts.BackFromSuspension }[kind].Add(back);
            var calls = Commentary.Narrate(m, facts, Weather.Rain, seed);
            // Exactly one step-12 call is made, and it carries the very player object that was
            // marked.
            Assert.Same(back, calls.Single(c => c.Step == 12).Player);
            // The matching line is said exactly once, at step 13, about that player.
            var said = calls.Single(c => c.LineId == lines[kind]);
            Assert.Equal((13, back), (said.Step, said.Player));
        }
    }

    [Fact]
    public void ABroadcastPlanIsFollowedStepByStep()
    {
        // Seven planned calls, labelled by their steps, are fed to the plan.
        var calls = new[] { 0, 1, 19, 24, 31, 35, 38 }.Select(s => new Call { Step = s, LineId = "line " + s }).ToList();
        var plan = new BroadcastPlan(calls);
        void On(int step, StepAction action, int? played = null)
        {
            // Each event is checked for the action it returns and for the step of the call it
            // hands back, or null when none.
            Assert.Equal(action, plan.OnEvent(step, out var call));
            Assert.Equal(played, call?.Step);
        }

        // ChanceOverride gives 0 for step 7 and null for step 3, and the plan's end is checked
        // against it again below.
        Assert.Equal(0f, plan.ChanceOverride(7));
        Assert.Null(plan.ChanceOverride(3));
        // A step asked before any planned call passes without playing anything.
        On(28, StepAction.Pass);
        On(0, StepAction.Play, 0);
        On(6, StepAction.Silence);          // skippable, not planned: no warning
        On(22, StepAction.Silence);         // the gate waits for #24
        Assert.Empty(plan.Warnings);

        // Jumping ahead to 19 while 1 was expected plays 19, drops call 1 and logs the first
        // warning.
        On(19, StepAction.Play, 19);        // #1 was expected: dropped
        Assert.Equal("desync: game asked for #19, plan expected #1; skipped 1 planned call(s)", plan.Warnings.Single());
        // With 19 played, step 22 now opens where it was silent before.
        On(22, StepAction.Open);
        On(24, StepAction.Play, 24);
        // An unplanned step 5, arriving while 31 is next, stays silent and adds the second
        // warning.
        On(5, StepAction.Silence);
        Assert.EndsWith("plan expected #31; left silent", plan.Warnings[1]);

        On(26, StepAction.Silence);
        // SkipToEnd moves the plan past 31, so 26 opens and 35 and 38 play in turn.
        plan.SkipToEnd();
        On(26, StepAction.Open);
        On(35, StepAction.Play, 35);
        On(38, StepAction.Play, 38);
        Assert.True(plan.Finished);
        Assert.Equal(0f, plan.ChanceOverride(31));
        // After the plan finishes, an extra step is silent and adds no warning.
        On(41, StepAction.Silence);
        Assert.Equal(2, plan.Warnings.Count);
    }

    /// <summary>
    /// A fake clip table with nine events. Each event has one audio line and one team1 parameter.
    /// Only the Team event sets team1 to 1.
    /// </summary>
    sealed class Clip : IClipView
    {
        public (string Name, string Audio, float Team1)[] Events = { ("Cheer Small", "", 0), ("Cheer Medium", "", 0),
            ("Cheer Large", "", 0), ("Boo", "play - 04 and heres the first", 0), ("Near Miss", "", 0), ("Strike", "", 0),
            ("No Score", "score amount no score - 01", 0), ("Team", "team 1 el gen proteans", 1), ("Intro", "intro - 02 hello everyone", 0) };
        public int EventCount => Events.Length;
        public string EventName(int i) => Events[i].Name;
        public IReadOnlyList<string> EventAudio(int i) => new[] { Events[i].Audio };
        public IReadOnlyList<(string ParamName, float Value)> EventParams(int i) => new[] { ("team1", Events[i].Team1) };
    }

    [Theory]
    [InlineData(0, "intro - 02 hello everyone", 0, 0, 8)]
    [InlineData(19, "play - 04 and heres the first", (int)PlayKind.Boo, 0, 3)]
    [InlineData(19, "play - 18 its a booming strike", (int)PlayKind.Strike, 0, -1)]
    [InlineData(24, "score amount no score - 01", 0, 0, 6)]
    [InlineData(24, "score amount no score - 02", 0, 0, -1)]
    [InlineData(25, "score amount thats one - 01", 0, 0, -1)]
    [InlineData(1, "team 1 el gen proteans", 0, 1, 7)]
    [InlineData(1, "team 1 el gen proteans", 0, 2, -1)]
    public void ResolveFindsTheEventThatVoicesACall(int step, string line, int kind, int value, int expected)
    {
        // value fills both Score and Team, so the team cases match on the team1 parameter.
        var call = new Call { Step = step, LineId = line, Kind = (PlayKind)kind, Score = value, Team = value };
        bool ok = BroadcastPlan.Resolve(call, new Clip(), out int index, out string audio, out string? error);
        // An expected index of -1 marks a case where no event voices the call.
        Assert.Equal(expected >= 0, ok);
        // The audio out is always the call's LineId, on success and on failure alike.
        Assert.Equal(line, audio);
        // On success the index must name the event, for example Boo at 3 or Intro at 8, with no
        // error. A failure must explain itself. Failure cases include a strike line missing from
        // the table, or team 2 when the only team event carries team1 = 1.
        if (ok) Assert.Equal((expected, null), (index, error));
        else Assert.NotNull(error);
    }
}
