/*
 * Plays a match as four half innings drawn from one seeded Rng and records every lob. PlayMatch
 * lets team1 bat in halves 0 and 2 and passes the same Rng to each half in turn, so a seed fixes
 * the whole match. Under banking rules each turn builds a bank that becomes the striker's base
 * position when the turn ends; under run-on-contact rules the striker runs at once. Both track
 * runners by batting slot and score one point per slot that got home.
 */
namespace GarroNex.Sim;

/// <summary>
/// RunnersBefore counts running slots before the lob, and RunnersAfter copies each slot's legs
/// after it; BankAfter and BankLocked are set only by the banking game's main turns.
/// </summary>
public sealed class PlayRecord
{
    public int Half, Turn, LobInTurn;
    public Player Lobber, Striker;
    public PlayKind Kind;
    public int Legs, BankAfter;
    public bool BankLocked, StrikerOut, GhostRunner;
    public int RunnersBefore;
    public int[] RunnersAfter;
    public List<Player> Scored = new();
}

public sealed class HalfInningResult
{
    public Team Batting, Fielding;
    public List<PlayRecord> Plays = new();
    public int Score;
}

public sealed class MatchResult
{
    public Team Team1, Team2;
    public int Score1, Score2;
    public HalfInningResult[] Halves = new HalfInningResult[4];
}

public static class Simulator
{
    public static MatchResult PlayMatch(Team team1, Team team2, Rules rules,
                                        OutcomeModel model, ulong seed)
    {
        var rng = new Rng(seed);
        var result = new MatchResult { Team1 = team1, Team2 = team2 };

        for (int h = 0; h < 4; h++)
        {
            bool t1Bats = h % 2 == 0;
            var half = PlayHalf(t1Bats ? team1 : team2, t1Bats ? team2 : team1,
                                rules, model, rng, h);
            result.Halves[h] = half;
            if (t1Bats) result.Score1 += half.Score; else result.Score2 += half.Score;
        }
        return result;
    }

    // ---- variant: run on contact --------------------------------------------
    static HalfInningResult PlayHalfRunOnContact(Team batting, Team fielding,
        Rules rules, OutcomeModel model, Rng rng, int halfIndex)
    {
        var result = new HalfInningResult { Batting = batting, Fielding = fielding };
        var batters = new Player[3];
        for (int i = 0; i < 3; i++) batters[i] = batting.Get(rules.BattingOrder[i]);

        // Runners are tracked by batting slot.
        int[] onBase = new int[3];      // legs run so far, per slot; 0 = not running
        // home lets each slot score at most once per half, however often it bats again.
        var home = new bool[3];
        var retired = new bool[3];      // One Lifer, by slot
        int slot = 0;
        bool ghost = false;

        // Gives the plate to the next slot in cyclic order that is not running, trying the current
        // slot last, so a striker just out or already home can bat again. If all three are
        // running, the next slot bats as a ghost: its kicks push runners but never place it.
        void NextStriker()
        {
            ghost = false;
            for (int step = 1; step <= 3; step++)
            {
                int s = (slot + step) % 3;
                if (onBase[s] == 0) { slot = s; return; }
            }
            slot = (slot + 1) % 3;
            ghost = true;
        }

        // True when the current striker is out.
        bool Lob(int turn, int lobInTurn, Player lobber)
        {
            var striker = batters[slot];
            // The pick index is cast to PlayKind, so weight i belongs to PlayKind value i.
            var kind = (PlayKind)rng.Pick(model.Weights(lobber, striker, fielding));
            int legs = kind switch
            {
                PlayKind.Strike => rules.HomeLegs,
                PlayKind.CheerLarge => 3, PlayKind.CheerMedium => 2, PlayKind.CheerSmall => 1,
                _ => 0,
            };
            var p = new PlayRecord
            {
                Half = halfIndex, Turn = turn, LobInTurn = lobInTurn,
                Lobber = lobber, Striker = striker, Kind = kind,
                GhostRunner = ghost, RunnersBefore = Count(onBase),
                Legs = legs,
            };

            // Runners move before the striker is placed, so a kick never carries its own striker.
            // Triangle example: a runner at 1 plus a medium cheer reaches 3 and scores, and the
            // striker then starts at 2.
            if (legs > 0)
            {
                // push everyone already running on every kick
                for (int i = 0; i < 3; i++)
                    if (onBase[i] != 0)
                    {
                        onBase[i] += legs;
                        if (onBase[i] >= rules.HomeLegs)
                        {
                            onBase[i] = 0;
                            if (!home[i])
                            {
                                home[i] = true;
                                p.Scored.Add(batters[i]);
                            }
                        }
                    }
                // and the batter
                if (!home[slot] && !retired[slot] && onBase[slot] == 0)   // not already scored, benched, or running
                {
                    // On a triangle a large cheer's 3 legs equal HomeLegs, so the striker scores
                    // outright; on a diamond it stops at 3 of 4.
                    if (legs >= rules.HomeLegs) { home[slot] = true; p.Scored.Add(striker); }
                    else onBase[slot] = legs;
                }
                NextStriker();
            }
            else if (kind == PlayKind.NearMiss)
            {
                p.StrikerOut = true;
                // A retired slot can still be handed the plate, but its kicks only push other
                // runners.
                if (rules.OutRetires) retired[slot] = true;
                NextStriker();
            }

            // Any kind with no legs other than a near miss changes nothing and keeps the same
            // striker.
            p.RunnersAfter = (int[])onBase.Clone();
            result.Plays.Add(p);
            return p.StrikerOut;
        }

        // Each lobber serves up to three lobs, stopping at an out; then the closer lobs once.
        for (int c = 0; c < Rules.Turns; c++)
        {
            // A turn ends early only on an out; hits keep the same lobber lobbing.
            var lobber = fielding.Get(rules.LobbingOrder[c]);
            for (int i = 0; i < Rules.LobsPerTurn; i++)
                if (Lob(c, i, lobber)) break;
        }
        Lob(3, 0, fielding.Get(rules.Closer));

        for (int i = 0; i < 3; i++) if (home[i]) result.Score++;
        return result;
    }

    static int Count(int[] onBase) { int n = 0; foreach (int c in onBase) if (c > 0) n++; return n; }

    // ---- half inning --------------------------------------------------------

    public static HalfInningResult PlayHalf(Team batting, Team fielding,
                                            Rules rules, OutcomeModel model, Rng rng,
                                            int halfIndex = 0)
    {
        if (rules.RunOnContact) return PlayHalfRunOnContact(batting, fielding, rules, model, rng, halfIndex);

        var result = new HalfInningResult { Batting = batting, Fielding = fielding };

        var batters = new Player[3];
        for (int i = 0; i < 3; i++) batters[i] = batting.Get(rules.BattingOrder[i]);

        // onBase[i] = legs run so far by this batter. 0 = nobody there.
        var onBase = new int[3];
        var home = new bool[3];

        // Pushes each running slot. The turn's striker is not on base until the turn ends, so its
        // own cheers move only earlier batters.
        void Advance(int legs, PlayRecord rec)
        {
            for (int i = 0; i < 3; i++)
            {
                if (onBase[i] == 0) continue;
                onBase[i] += legs;
                if (onBase[i] >= rules.HomeLegs)
                {
                    onBase[i] = 0; home[i] = true;
                    rec.Scored.Add(batters[i]);
                }
            }
        }


        // ---- main play: 3 turns × up to 3 lobs ------------------------------
        for (int t = 0; t < Rules.Turns; t++)
        {
            // Each batter strikes in exactly one turn, so turn t is also batting slot t.
            var striker = batters[t];
            var lobber = fielding.Get(rules.LobbingOrder[t]);

            // bank is the number of legs the striker will own at the end of the turn; locked keeps
            // it through an out.
            int bank = 0;
            bool locked = false;
            for (int n = 0; n < Rules.LobsPerTurn; n++)
            {
                var kind = (PlayKind)rng.Pick(model.Weights(lobber, striker, fielding));
                var p = new PlayRecord
                {
                    Half = halfIndex, Turn = t, LobInTurn = n, Lobber = lobber, Striker = striker,
                    Kind = kind, RunnersBefore = Count(onBase),
                };

                switch (kind)
                {
                    case PlayKind.CheerSmall:
                    case PlayKind.CheerMedium:
                    case PlayKind.CheerLarge:
                        p.Legs = kind == PlayKind.CheerSmall ? 1 :
                                 kind == PlayKind.CheerMedium ? 2 : 3;
                        Advance(p.Legs, p);
                        // Best keeps the largest single cheer; SumToLastPlate adds cheers but caps
                        // at the last base and never lowers a larger bank; any other mode adds up
                        // to HomeLegs. Triangle example with cheers of 1 then 2: Best and
                        // SumToLastPlate give 2, while the other mode gives 3, which scores.
                        if (rules.Banking == BankMode.Best)
                            bank = Math.Max(bank, p.Legs);
                        else if (rules.Banking == BankMode.SumToLastPlate)
                            bank = Math.Max(bank, Math.Min(bank + p.Legs, rules.Bases));
                        else
                            bank = Math.Min(bank + p.Legs, rules.HomeLegs);
                        break;

                    case PlayKind.Strike:
                        p.Legs = rules.HomeLegs;
                        Advance(rules.HomeLegs, p);
                        // Triangle's StrikeBankLegs is 0, so there a strike adds nothing and, with
                        // StrikeLocksBank, only shields the bank from a later out.
                        if (rules.StrikeIsHomeRun)
                            bank = rules.HomeLegs;
                        else
                            bank = Math.Min(bank + rules.StrikeBankLegs, rules.HomeLegs);
                        if (rules.StrikeLocksBank) locked = true;
                        break;

                    case PlayKind.NearMiss:
                        p.StrikerOut = true;
                        if (!locked) bank = 0;   // only a locked bank survives the out
                        break;
                }

                // Only at the end of a turn does the bank become a score or a base position, so a
                // triangle bank of 2 leaves the striker at 2 legs for later plays to push.
                bool endTurn = p.StrikerOut || n == Rules.LobsPerTurn - 1;
                if (endTurn)
                {
                    if (bank >= rules.HomeLegs)
                        { home[t] = true; p.Scored.Add(striker); }
                    else if (bank > 0)
                        onBase[t] = bank;     // banked — runs on later plays
                }
                p.BankAfter = bank;
                p.BankLocked = locked;
                p.RunnersAfter = (int[])onBase.Clone();
                result.Plays.Add(p);

                if (endTurn) break;
            }
        }

        // ---- the closer's lob ---------------------------------------------
        int active = -1;
        // The closer faces the first slot that is not on base, which may be one that already
        // scored; if all three are running, slot 0 stands in as a ghost.
        for (int i = 0; i < 3; i++) if (onBase[i] == 0) { active = i; break; }
        bool ghost = active < 0;
        if (ghost) active = 0;

        var closer = fielding.Get(rules.Closer);
        var lastBatter = batters[active];
        var closeKind = (PlayKind)rng.Pick(model.Weights(closer, lastBatter, fielding));
        var rec = new PlayRecord
        {
            Half = halfIndex, Turn = 3, LobInTurn = 0,
            Lobber = closer, Striker = lastBatter, Kind = closeKind,
            GhostRunner = ghost, RunnersBefore = Count(onBase),
        };

        switch (closeKind)
        {
            case PlayKind.CheerSmall: rec.Legs = 1; break;
            case PlayKind.CheerMedium: rec.Legs = 2; break;
            case PlayKind.CheerLarge: rec.Legs = 3; break;
            case PlayKind.Strike: rec.Legs = rules.HomeLegs; break;
            case PlayKind.NearMiss: rec.StrikerOut = true; break;
        }
        // Only runners move on this lob; the last batter is never placed or scored.
        if (rec.Legs > 0) Advance(rec.Legs, rec);
        rec.RunnersAfter = (int[])onBase.Clone();
        result.Plays.Add(rec);

        // Score counts the slots that got home, so a half yields at most 3.
        for (int i = 0; i < 3; i++) if (home[i]) result.Score++;
        return result;
    }
}
