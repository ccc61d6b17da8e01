using System;
using System.Collections.Generic;
using System.Linq;

namespace GarroNex.Sim;

/// <summary>
/// Turns a match into a sequence of clip calls using the station's commentary pool.
/// </summary>
public static class Commentary
{
    /// <summary>Group shared by the two right-hander strike lines, so that they count as
    /// one call.</summary>
    private const string StrikeRightHander = "play - strike right-hander";

    /// <summary>True at a change of sides, when there is no current play, or when the next
    /// striker is not this play's striker.</summary>
    private static bool NewStriker(Ctx c) => c.Step == 34 || c.Play == null || c.NextStriker != c.Play.Striker;

    /// <summary>A play that is neither a dead lob nor a near miss.</summary>
    private static bool Hit(Ctx c) => c.Play != null && c.Play.Kind != PlayKind.Boo && c.Play.Kind != PlayKind.NearMiss;

    private static bool Is(Ctx c, params PlayKind[] kinds) => c.Play != null && kinds.Contains(c.Play.Kind);

    /// <summary>The team the named player (c.Named) plays for.</summary>
    private static Team TeamOf(Ctx c) => c.Match.Team1.Players.Contains(c.Named) ? c.Match.Team1 : c.Match.Team2;

    /// <summary>True when a line's reuse limits rule it out for now.</summary>
    private static bool Blocked(Line l, Ctx c, CommentaryState st)
        => (l.OncePerMatch && st.UsedGroups.Contains(l.Group))
        || (l.Family != null && st.UsedFamilies.Contains(l.Family))
        || (l.OncePerPlayer && c.Play != null && st.UsedPerPlayer.Contains((l.Group, c.Play.Striker)))
        || (l.CrossMatchCooldown && c.League.Cooldown.Contains(l.Group));

    private static double Sq(double x) => x * x;

    /// <summary>Picks the line to play from a pool: of the lines whose condition holds,
    /// the must-say ones when there are any, then those not ruled out by their reuse
    /// limits; where possible a group other than the last one picked at this step, and in
    /// some pools one not yet heard this match; then weighted by the group's weight,
    /// damped by 1/(1+uses)².</summary>
    public static Line Pick(Line[] pool, Ctx c, Rng rng, CommentaryState st)
    {
        // A line with no condition (When == null) is always live.
        var live = pool.Where(l => l.When == null || l.When(c)).ToList();
        if (live.Count == 0) return null;
        // Must-say lines are the pick when any are available.
        var urgent = live.Where(l => l.MustSay).ToList();
        // Must-say lines replace the whole live set before reuse limits are checked. A must-say
        // line that its limits rule out can therefore still win over unblocked ordinary lines,
        // through the fallback below.
        if (urgent.Count > 0) live = urgent;
        // Reuse limits; if they rule out everything, they are ignored.
        var eligible = live.Where(l => !Blocked(l, c, st)).ToList();
        // The pick never comes back empty once some line's condition holds. When everything is
        // ruled out, limits are dropped rather than staying silent.
        if (eligible.Count == 0) eligible = live;
        // Not the group last picked from this pool at this step.
        var groups = eligible.GroupBy(l => l.Group).ToList();
        // The key pairs the pool array with the step. Arrays compare by reference, so each static
        // pool has its own history even when two pools share group names.
        if (groups.Count > 1 && st.LastGroup.TryGetValue((pool, c.Step), out var last))
        {
            var fresh = groups.Where(g => g.Key != last).ToList();
            // A filter is applied only when it leaves at least one group. Each preference can
            // narrow the choice but never empty it.
            if (fresh.Count > 0) groups = fresh;
        }
        // Not the group last picked at this step from any pool.
        if (groups.Count > 1 && st.LastAtStep.TryGetValue(c.Step, out var lastAny))
        {
            var fresh = groups.Where(g => g.Key != lastAny).ToList();
            if (fresh.Count > 0) groups = fresh;
        }
        // Pools that prefer variety take a group this match hasn't heard yet.
        if (groups.Count > 1 && PreferFresh.Contains(pool))
        {
            // UsedGroups is shared by every pool. A group heard from another pool counts as heard
            // here too.
            var unheard = groups.Where(g => !st.UsedGroups.Contains(g.Key)).ToList();
            if (unheard.Count > 0) groups = unheard;
        }
        // Each group weighs its heaviest line's weight divided by (1 + uses)². For example, a
        // weight-4 group already used once scores 4 / 2² = 1, the same as an unused weight-1
        // group, and after two uses it drops to 4 / 9 ≈ 0.44.
        var g = groups[rng.Pick(groups.Select(x => x.Max(l => l.Weight) / Sq(1 + (st.Uses.TryGetValue(x.Key, out var u) ? u : 0))).ToArray())];
        var cand = g.ToList();
        // Inside the chosen group every line is equally likely. A line's own weight only counts
        // through the group maximum above.
        var line = cand[(int)(rng.NextU64() % (ulong)cand.Count)];
        // All bookkeeping is recorded for the line actually returned, even when it was picked
        // through one of the fallbacks above.
        st.LastGroup[(pool, c.Step)] = line.Group;
        st.LastAtStep[c.Step] = line.Group;
        st.UsedGroups.Add(line.Group);
        st.Uses[line.Group] = st.Uses.TryGetValue(line.Group, out var n) ? n + 1 : 1;
        if (line.Family != null) st.UsedFamilies.Add(line.Family);
        if (line.OncePerPlayer && c.Play != null) st.UsedPerPlayer.Add((line.Group, c.Play.Striker));
        return line;
    }

    /// <summary>
    /// The pool must not be empty. A length of zero makes the modulo throw.
    /// </summary>
    private static string Any(string[] pool, Rng rng) => pool[rng.NextU64() % (ulong)pool.Length];

    /// <summary>'01' or '02', at even odds.</summary>
    private static string Take(Rng rng) => rng.NextDouble() < 0.5 ? "01" : "02";

    /// <summary>
    /// Narrates a finished match: <c>daypart</c> is the time of day the broadcast plays out
    /// in; it gates the evening intro lines.
    /// </summary>
    public static List<Call> Narrate(MatchResult m, LeagueFacts league, Weather weather, ulong seed,
        Daypart daypart = Daypart.Evening)
    {
        // Commentary is flavour: it draws from its own stream, never the match's.
        var rng = new Rng(seed ^ 0x5EEDC0FFEEUL);
        var st = new CommentaryState();
        var calls = new List<Call>();

        // The context the gates test. The per-play fields are reset for each part of the match.
        var c = new Ctx
        {
            Match = m, League = league, Weather = weather, Daypart = daypart, Half = -1,
            Step = 0,
        };
        Call Call(int step, string id, string note = null, string group = null)
        {
            // A null id adds nothing and returns null.
            if (id == null) return null;
            // When no group is given, the group is derived from the clip id.
            var call = new Call { Step = step, LineId = id, Group = group ?? Line.DefaultGroup(id), Note = note };
            calls.Add(call);
            return call;
        }
        Call PickCall(int step, Line[] pool, string note = null)
        {
            var l = Pick(pool, c, rng, st);
            return l != null ? Call(step, l.Id, note, l.Group) : null;
        }

        // --- Match start ---
        c.Step = 0;
        PickCall(0, Intro);
        // Team 2 is asked for with second: true so the sugarbirds get their second-team take.
        Call(1, "team 1 " + TeamFullKey(m.Team1), note: null).Team = m.Team1.Index;
        Call(2, "team 2 " + TeamFullKey(m.Team2, second: true), note: null).Team = m.Team2.Index;

        c.Step = 3;
        PickCall(3, OpeningEnd);
        Call(4, Any(LineUp, rng));

        // Each side introduces itself, then its players: those with a must-say name line
        // first, then those with a rare one, ties in a fresh random order each match. The
        // first two named may get a name interjection.
        var introSides = new[] { (team: m.Team1, namedAt: 5, after: 6), (team: m.Team2, namedAt: 11, after: 12) };
        // This holds the group of the last name interjection actually said, across both sides.
        string lastNameCall = null; // burst guard: never the same name interjection twice in a row
        foreach (var (team, namedAt, after) in introSides)
        {
            Call(namedAt, TeamIntroKey(team, rng), note: null).Team = team.Index;
            // The sort key is 2 for a must-say name line, 1 for a rare one (weight 3 or more), 0
            // otherwise. The random ThenBy key reshuffles players with equal rank on each match.
            var roster = team.Players.Where(p => !p.Reserve)
                .OrderByDescending(x => HasMustSayLine(x, c) ? 2 : HasRareNameLine(x, c) ? 1 : 0)
                .ThenBy(_ => rng.NextU64()).ToArray();
            for (var i = 0; i < roster.Length; i++)
            {
                var p = roster[i];
                // Player i speaks at after + 2i and a possible interjection at after + 2i + 1.
                // With three starters, team 1 takes steps 6, 8, 10 and team 2 takes 12, 14, 16,
                // just under the organ call at 17.
                Call(after + 2 * i, p.VoiceKey + " - " + Take(rng), note: p.Name).Player = p;
                // Only the first two players in the order can get an interjection. A player with a
                // must-say line always gets one, and anyone else gets one with probability 0.4.
                if (i < 2 && (HasMustSayLine(p, c) || rng.NextDouble() < 0.4))
                {
                    // Named and Step are set before the pick because the name gates read c.Named
                    // and the history is keyed by c.Step.
                    c.Named = p; c.Step = after + 2 * i + 1;
                    var interjection = Pick(NameInterjections, c, rng, st);
                    // If the burst guard drops a pick, that pick has already been counted in the
                    // commentary state.
                    if (interjection != null && interjection.Group != lastNameCall) { Call(c.Step, interjection.Id, p.Name, interjection.Group).Player = p; lastNameCall = interjection.Group; }
                }
            }
        }
        // Named is cleared so no later gate sees a player from the introductions.
        c.Named = null;
        Call(17, "organ match start");
        Call(18, Any(FirstPlay, rng));

        // --- The play-by-play ---
        var (sofar1, sofar2) = (0, 0);
        var declared = false;      // a triple or home run has happened
        // There are four half-innings. Even indices are team 1's, odd indices are team 2's.
        for (var h = 0; h < 4; h++)
        {
            c.Half = h;
            var half = m.Halves[h];
            var boosThisSpell = 0;      // dead lobs within one lobber's spell
            for (var i = 0; i < half.Plays.Count; i++)
            {
                var p = half.Plays[i];
                // A change of Turn starts a new lobber's spell, so the dead-lob count restarts.
                if (i > 0 && half.Plays[i - 1].Turn != p.Turn) boosThisSpell = 0;
                // EarlierBigPlay is copied before this play can set declared further down. That
                // way the "first triple or home run" interjection still sees false on the play
                // that is itself the first one.
                c.Play = p; c.BoosThisSpell = boosThisSpell; c.EarlierBigPlay = declared;
                // Pick keys its history by c.Step, not by the step passed to PickCall. So c.Step must
                // be set to the same number before every PickCall call, or the repeat guards look at
                // the wrong step.
                c.Step = 19;
                PickCall(19, Plays[p.Kind], Describe(p)).Kind = p.Kind;
                // The count goes up only after the pick, so the "first dead lob of a spell" line
                // sees 0 on that lob.
                if (p.Kind == PlayKind.Boo) boosThisSpell++;
                // A play interjection: half the time, a quarter after a small cheer.
                c.Step = 20;
                // This is 0.25 after a small cheer and 0.5 after anything else.
                if (rng.NextDouble() < (p.Kind == PlayKind.CheerSmall ? 0.25 : 0.5))
                    PickCall(20, Interjections);
                // This is set after the interjection pick on purpose. Moving it above the pick
                // would make the first-big-play line unreachable.
                if (p.Kind == PlayKind.CheerLarge || p.Kind == PlayKind.Strike) declared = true;
                // An advert now and then.
                if (rng.NextDouble() < 0.10) Call(21, Any(Ads, rng));
                // When a spell before the closing lob ends inside the half, the next lobber and
                // striker come in.
                if (p.Turn < 3 && i + 1 < half.Plays.Count && half.Plays[i + 1].Turn != p.Turn)
                {
                    var np = half.Plays[i + 1];
                    c.Step = 23;
                    c.NextLobber = np.Lobber;
                    c.NextStriker = np.Striker;
                    PickCall(23, NextPosition);
                }
            }

            // The score at the end of the half-inning (always said: a scoreless half is 'no
            // score').
            var b = half.Score;
            // A score call is always made. b == 0 chooses the "no score" clip.
            Call(24, b == 0 ? "score amount no score - " + Take(rng) : "score amount score - " + Take(rng), null, null).Score = b;
            if (b > 0)
            {
                // Any b of 3 or more uses the "three" clip.
                var amount = b == 1 ? "score amount thats one - " + Take(rng)
                    : b == 2 ? "score amount thats two - " + Take(rng) : "score amount thats three - " + Take(rng);
                Call(25, amount).Score = b;
            }
            // An even half (h % 2 == 0) belongs to team 1, matching the sofar1 / sofar2 split.
            var away = h % 2 == 0;
            // total and other are read before b is added, so they hold the score before this
            // half-inning.
            var total = away ? sofar1 : sofar2;
            var other = away ? sofar2 : sofar1;
            if (away) sofar1 += b; else sofar2 += b;
            // Stopping here also skips the h + 1 lookup below, which would index past the fourth
            // half.
            if (h == 3) break; // the final whistle comes next
            // Taking the lead is called while there's still a half to go.
            if (b > 0 && total <= other && total + b > other)
            {
                var id = away ? "lead " + LeadKey(m.Team1) : "lead " + LeadKey(m.Team2);
                var leader = away ? m.Team1.Index : m.Team2.Index;
                // The lead call picks "01" or "01b" at even odds rather than the usual "01"/"02"
                // takes.
                var call = Call(27, id + " - " + (rng.NextDouble() < 0.5 ? "01" : "01b"));
                call.Team = leader; call.Side = away ? 1 : 2;
            }
            // An aside after most half-innings.
            c.Play = null; c.Step = 31;
            // An aside follows 85% of half-innings.
            if (rng.NextDouble() < 0.85) PickCall(31, Narrative);
            // After the third half-inning the final innings is announced.
            if (h == 2) { Call(32, "organ final innings"); Call(33, Any(FinalInnings, rng)); }
            // The next position introduced before the fielding side takes over.
            var nh = m.Halves[h + 1];
            c.Step = 34;
            // The incoming lobber and striker are taken from the first play of the next half. Step
            // 34 is what the change-of-sides next-position lines and NewStriker test for.
            c.NextLobber = nh.Plays[0].Lobber; c.NextStriker = nh.Plays[0].Striker;
            PickCall(34, NextPosition);
        }
        Call(35, "organ match end");

        // --- Match end ---
        c.Step = 38;
        // The margin is absolute, so the FinalWin gates don't depend on which team won.
        c.Margin = Math.Abs(m.Score1 - m.Score2);
        // A null winner means a draw and selects the draw pool.
        var winner = m.Score1 > m.Score2 ? m.Team1 : (m.Score2 > m.Score1 ? m.Team2 : null);
        // A negative DefendingChampion means there is none. The upset flag also needs the champion
        // to be one of the two teams and not the winner.
        c.DefendingChampionLost = winner != null && league.DefendingChampion >= 0
            && league.DefendingChampion != winner.Index
            && (m.Team1.Index == league.DefendingChampion || m.Team2.Index == league.DefendingChampion);
        PickCall(38, winner == null ? FinalDraw : FinalWin);
        if (winner != null)
        {
            // TeamKeys is indexed by team index 0..4.
            var call = Call(39, "winning team signoff " + TeamKeys[winner.Index] + " - " + Take(rng));
            call.Team = winner.Index; call.Side = winner == m.Team1 ? 1 : 2;
        }
        Call(40, Any(Ending, rng));
        c.Step = 41;
        PickCall(41, SignOff);

        return calls;
    }

    /// <summary>True when p has at least one must-say name interjection whose condition holds.</summary>
    public static bool HasMustSayLine(Player p, Ctx c)
    { var saved = c.Named; c.Named = p; var r = NameInterjections.Any(l => l.MustSay && l.When(c)); c.Named = saved; return r; }

    /// <summary>True when p has at least one name interjection of weight 3 or more whose
    /// condition holds.</summary>
    private static bool HasRareNameLine(Player p, Ctx c)
    { var saved = c.Named; c.Named = p; var r = NameInterjections.Any(l => l.Weight >= 3 && l.When != null && l.When(c)); c.Named = saved; return r; }

    /// <summary>A readable note on a play: which lob, who lobbed to whom, the outcome, the
    /// runners on before it and who scored.</summary>
    public static string Describe(PlayRecord p)
    {
        var note = $"{p.Lobber.Position} lobs to {p.Striker.Name}";
        var what = p.Kind switch
        {
            PlayKind.CheerSmall => "single",
            PlayKind.CheerMedium => "double",
            PlayKind.CheerLarge => "triple",
            PlayKind.Strike => "home run along the ground",
            PlayKind.Boo => "dead lob",
            _ => "OUT",
        };
        var scored = p.Scored.Count > 0 ? "; scores: " + string.Join(", ", p.Scored.Select(x => x.Name)) : "";
        // Turn 3 is labelled the closing lob. Other turns and lobs are shown 1-based, so Turn 1,
        // LobInTurn 0 reads "spell 2, lob 1".
        var which = p.Turn == 3 ? "closing lob" : $"spell {p.Turn + 1}, lob {p.LobInTurn + 1}";
        return $"{which}: {note}: {what}; runners on {p.RunnersBefore} before{scored}";
    }

    /// <summary>The clip key naming a team in full; the sugarbirds have a separate take
    /// when they are the second team.</summary>
    private static string TeamFullKey(Team t, bool second = false)
        => t.Index switch
        {
            0 => "candor city bloodhounds",
            1 => "el gen proteans",
            2 => "kaizen woodpeckers",
            3 => "kensington blues",
            _ => second ? "stark kola sugarbirds" : "starch kola sugarbirds",
        };

    /// <summary>The team intro clip key; the sugarbirds' intro is keyed differently.</summary>
    private static string TeamIntroKey(Team t, Rng rng)
        => t.Index == 4 ? "team intro - sugarbirds - " + Take(rng) : "team intro " + TeamKeys[t.Index] + " - " + Take(rng);
    /// <summary>
    /// Team index 3 is called "the blues" in lead calls. Every other index uses its TeamKeys entry.
    /// </summary>
    private static string LeadKey(Team t) => t.Index == 3 ? "the blues" : TeamKeys[t.Index];

    // --- Authored pools. Each line's note says when it fits. ---

    /// <summary>Call-type group <c>play</c>: what to say about a play, by its kind.</summary>
    public static readonly Dictionary<PlayKind, Line[]> Plays = new()
    {
        [PlayKind.CheerSmall] = new[]
        {
            new Line("play - 03 a high handed", c => c.Play.Turn == 0 && c.Play.LobInTurn == 0,
                "first lob of a half-inning: a soft single that drops near the jack, 8.5 m from the plates", 3),
            new Line("play - 06 its a curve ball swooping", null),
            new Line("play - 08 and look at that", c => c.Veteran(c.Play.Striker) || c.Veteran(c.Play.Lobber),
                "backspin stops it short; a veteran is involved", 2),
            new Line("play - 12 here it rolls", c => c.RunnerScores,
                "a runner (pointer) races home to the circle", 3),
            new Line("play - 16 thats a fast ball", null, "snapping to the centre of the piste, short of the jack"),
        },
        [PlayKind.CheerMedium] = new[]
        {
            new Line("play - 08 and look at that", c => c.Veteran(c.Play.Striker) || c.Veteran(c.Play.Lobber),
                "a veteran is involved", 2),
            new Line("play - 09 pumps once", null, "the struck boule kisses the jack"),
            new Line("play - 12 here it rolls", c => c.RunnerScores,
                "a runner races home to the circle", 3),
            new Line("play - 14 its right up against", null, "the struck boule stops against the jack"),
            new Line("play - 16 thats a fast ball", null),
        },
        [PlayKind.CheerLarge] = new[]
        {
            new Line("play - 09 pumps once", null),
            new Line("play - 10 and its out and rolling", null, "rolls on past the jack; 'a perfect roule'"),
            new Line("play - 12 here it rolls", c => c.RunnerScores,
                "a runner races home to the circle", 3),
            new Line("play - 14 its right up against", null),
        },
        [PlayKind.Boo] = new[]
        {
            new Line("play - 02 curls all the way outside", c => c.BoosThisSpell == 0,
                "'Ball one': only the first dead lob of a lobber's spell", 2),
            new Line("play - 04 and heres the first", null),
            new Line("play - 05 seven point three", c => c.Play.Lobber.Position == Position.Fielder,
                "'this long-armed fielder' is the lobber, and his lob falls short", 3),
            new Line("play - 15 fast ball into the edge", null),
        },
        [PlayKind.NearMiss] = new[]
        {
            new Line("play - 01 its a curve ball", null),
            new Line("play - 11 and it flies", null),
            new Line("play - 13 there it goes", c => c.Play.RunnersBefore == 2,
                "'risking two boules': exactly two runners on base when the striker is put out", 3),
            new Line("play - 15 fast ball into the edge", null, "struck into the edge of the piste: out"),
            new Line("play - 17 the distinguished", c => c.Play.Striker.LeftHanded,
                "a left-hander sends it flying", 2, null, null, false, true),
        },
        [PlayKind.Strike] = new[]
        {
            new Line("play - 07 quick lob", c => !c.Play.Striker.LeftHanded,
                "'right-hander for a strike'", group: StrikeRightHander),
            new Line("play - 18 its a booming strike", null),
            new Line("play - 19 up to the line", c => !c.Play.Striker.LeftHanded,
                "'right-hander for a strike'", group: StrikeRightHander),
        },
    };

    /// <summary>Call-type group <c>next position</c>.</summary>
    public static readonly Line[] NextPosition =
    {
        new("next position - 01 and the next player", NewStriker,
            "a different striker steps up"),
        new("next position - 01b and the next player", NewStriker),
        new("next position - 02 another player", NewStriker),
        new("next position - 02b another player", NewStriker),
        new("next position - 03 rivals coming out", c => c.Step == 34, "the other side takes the field"),
        new("next position - 04 the big rouleur", c => c.NextLobber.Position == Position.Rouleur,
            "the Rouleur lobs next (closing lob, or the first spell of a half-inning)"),
        new("next position - 04b the big rouleur", c => c.NextLobber.Position == Position.Rouleur),
        new("next position - 05 next lobber warming", c => c.Step == 23, "a new lobber's spell"),
        new("next position - 05b next lobber warming", c => c.Step == 23),
        new("next position - 06 next rouleur", c => c.Step == 34,
            "the new defence's Rouleur takes the first spell ('first position')"),
        new("next position - 06b next rouleur", c => c.Step == 34),
        new("next position - 07 the opposing side", c => c.Step == 34),
        new("next position - 07b the opposing side", c => c.Step == 34),
        new("next position - 08 the tireur", c => c.NextLobber.Position == Position.Tireur,
            "the Tireur lobs the second spell"),
        new("next position - 08b the tireur", c => c.NextLobber.Position == Position.Tireur),
        new("next position - 09 the opposing rouleur", c => c.NextLobber.Position == Position.Rouleur,
            "the fielding side's Rouleur warms up"),
        new("next position - 10 here comes the response", c => c.Step == 34),
        new("next position - 10b here comes the response", c => c.Step == 34),
        new("next position - 11 the opposition looking", null, "the fielding side, before any new lobber"),
        new("next position - 12 here comes the big", c => c.NextLobber.Position == Position.Rouleur,
            "the Rouleur lobs next"),
        new("next position - 12b the next tireur", c => c.NextStriker != null && c.NextStriker.Position == Position.Tireur && NewStriker(c),
            "the Tireur steps into the circle to strike", 2, group: "next position - 12b"),
    };

    /// <summary>Call-type group <c>play interjection</c>.</summary>
    public static readonly Line[] Interjections =
    {
        new("play interjection - 01 it looks like", c => Is(c, PlayKind.Boo, PlayKind.NearMiss, PlayKind.CheerSmall)),
        new("play interjection - 02 no-one saw", c => Is(c, PlayKind.Boo, PlayKind.CheerSmall)),
        new("play interjection - 02b no-one saw", c => Is(c, PlayKind.CheerLarge, PlayKind.Strike, PlayKind.CheerSmall)),
        new("play interjection - 03 what a play", c => Is(c, PlayKind.CheerMedium, PlayKind.CheerLarge, PlayKind.Strike), group: "play interjection - what a play"),
        new("play interjection - 04 lets see", c => Is(c, PlayKind.Boo), "the lobber has slipped; the batting side may exploit it"),
        new("play interjection - 05 during last weeks", c => Hit(c) && c.League.ChampionWonThreeToOneLastWeek,
            "only true if the reigning champion won 3-1 last week", 4),
        new("play interjection - 06 to quote the boss", c => Is(c, PlayKind.CheerSmall, PlayKind.CheerMedium, PlayKind.CheerLarge, PlayKind.Strike)),
        new("play interjection - 07 what a play", c => Is(c, PlayKind.CheerMedium, PlayKind.CheerLarge, PlayKind.Strike), group: "play interjection - what a play"),
        new("play interjection - 08 what a play what a game", c => Is(c, PlayKind.CheerMedium, PlayKind.CheerLarge, PlayKind.Strike)),
        new("play interjection - 09 cooler than a", c => Hit(c)),
        new("play interjection - 10 the corps are", c => Is(c, PlayKind.Boo)),
        new("play interjection - 11 never a dull", null),
        new("play interjection - 12 how will the", c => Is(c, PlayKind.CheerMedium, PlayKind.CheerLarge)),
        new("play interjection - 12b how will the", c => Is(c, PlayKind.CheerMedium, PlayKind.CheerLarge)),
        new("play interjection - 13 we havent seen", c => Is(c, PlayKind.CheerLarge, PlayKind.Strike) && !c.EarlierBigPlay,
            "first triple or home run of the match", 2),
    };

    /// <summary>Call-type group <c>player name interjection</c>, said while the players
    /// are introduced.</summary>
    public static readonly Line[] NameInterjections =
    {
        new("player name interjection - 01 a big day", c => !c.Named.LeftHanded,
            "right-hander", 1, null, null, true),
        new("player name interjection - 02 always ready", null),
        new("player name interjection - 03 one of the best", c => c.League.TopRouleurs.Contains(c.Named),
            "one of the league's best rollers", 3),
        new("player name interjection - 04 the lean", c => c.Named.Position == Position.Rouleur && c.Named.Tags.Contains("lean"),
            weight: 4),
        new("player name interjection - 05 the stocky", c => c.Named.LeftHanded && c.Named.Tags.Contains("stocky"),
            weight: 4),
        new("player name interjection - 06 back fresh", c => c.League.Returning.Contains(c.Named),
            "back from injury", 4, mustSay: true),
        new("player name interjection - 07 fielding very well", c => c.League.TopFielders.Contains(c.Named),
            weight: 3),
        new("player name interjection - 08 last seasons", c => c.League.FanFavourite == c.Named,
            weight: 4),
        new("player name interjection - 09 back from a", c => c.League.BackFromSuspension.Contains(c.Named),
            "first match back after the cigarette suspension (in-game news)", 4, mustSay: true),
        new("player name interjection - 10 best lobber", c => c.League.BestLobber == c.Named,
            weight: 4),
        new("player name interjection - 11 having a strong", null),
        new("player name interjection - 12 star tirreur", c => c.League.TopTireurs.Contains(c.Named),
            weight: 3),
        new("player name interjection - 13 back after a nasty case", c => c.League.ReturningSync.Contains(c.Named),
            "back from SyncDisk trouble", 4, mustSay: true),
        new("player name interjection - 14 fresh from", c => TeamOf(c).Index == 1 && c.League.News.Contains("proteanRumours"),
            "Proteans, while the SyncDisk rumours are in the news", 4),
    };

    /// <summary>Call-type group <c>opening end</c>.</summary>
    public static readonly Line[] OpeningEnd =
    {
        new("opening end - 01 it promises", null),
        new("opening end - 02 old rivals", null),
        new("opening end - 03 two great teams", null),
        new("opening end - 04 what a match-up", null),
        new("opening end - 05 folks this will", null),
        new("opening end - 06 who will be victorius", null),
        new("opening end - 07 its a foggy", c => c.Weather == Weather.Fog && c.AfterDark,
            "in-game weather; 'a foggy night'", 4),
        new("opening end - 08 the teams are", c => c.Weather == Weather.Fog,
            "in-game weather", 4),
        new("opening end - 09 quite the crowd", c => c.AfterDark, "'here tonight'"),
        new("opening end - 10 weve got a little snow", c => c.Weather == Weather.Snow && c.Daypart == Daypart.Evening,
            "in-game weather; 'this evening'", 6),
        new("opening end - 11 yes were expecting", c => c.AfterDark, "'fireworks tonight'"),
    };

    /// <summary>Call-type group <c>narrative interjection</c>: an aside between
    /// half-innings.</summary>
    public static readonly Line[] Narrative =
    {
        new("narrative interjection - 01 and now a word", null),
        new("narrative interjection - 01b and now a word", null),
        new("narrative interjection - 02 excitement", null, oncePerMatch: true),
        new("narrative interjection - 03 you can bet", null),
        new("narrative interjection - 04 the weather", c => c.Weather == Weather.Fog && c.AfterDark,
            "'on the piste tonight. Foggy and getting foggier'", 3),
        new("narrative interjection - 04b the weather", c => c.Weather == Weather.Fog && c.AfterDark, weight: 3),
        new("narrative interjection - 05 theres a dog", null, oncePerMatch: true),
        new("narrative interjection - 06 were lucky", c => c.AfterDark, "'in the stands tonight'"),
    };

    /// <summary>Call-type group <c>final scores</c>, the decisive branch.</summary>
    public static readonly Line[] FinalWin =
    {
        new("final scores win - 01 and thats the game", null),
        new("final scores win - 02 and there it is", null),
        new("final scores win - 03 there we have it", c => c.Margin >= 3, "'a humiliating defeat'", 3),
        new("final scores win - 04 that brings the game", c => c.DefendingChampionLost,
            "'an upset for the defending champs'", 6),
        new("final scores win - 05 its a win", c => c.Margin >= 2, "'one that's decisive'", 2),
    };

    /// <summary>Call-type group <c>final scores</c>, the drawn branch.</summary>
    public static readonly Line[] FinalDraw =
    {
        new("final scores draw - 01 there we have it bringing", null),
        new("final scores draw - 02 a thrilling", null),
        new("final scores draw - 03 that brings the", null),
        new("final scores draw - 04 and there it is", null),
    };

    /// <summary>Pools whose pick prefers a group not yet heard this match.</summary>
    private static readonly HashSet<Line[]> PreferFresh =
        new() { NameInterjections, Narrative, OpeningEnd, FinalWin, FinalDraw };

    // --- Per-match content ---
    // The evening run-ins are only said in the evening.
    public static readonly Line[] Intro =
    {
        new("intro - 01 good evening", c => c.Daypart == Daypart.Evening, "'Good evening, one and all'"),
        // Unconditioned: fits any time of day.
        new("intro - 02 hello everyone", null, "'joining us today': fits any time"),
        new("intro - 03 good evening friends", c => c.Daypart == Daypart.Evening),
        new("intro - 04 good evening citizens", c => c.Daypart == Daypart.Evening),
    };
    /// <summary>
    /// This pool and the other plain string pools below are drawn uniformly by Any, with no repeat
    /// guard and no weights. Each must stay non-empty.
    /// </summary>
    public static readonly string[] LineUp = { "line-up intro - 01 playing in todays", "line-up intro - 01b playing in todays" };
    public static readonly string[] FirstPlay =
    {
        "first play - 01 excitement", "first play - 02 and here we go", "first play - 03 the first player",
        "first play - 04 and heres the first", "first play - 04b and heres the first",
        "first play - 05 were getting started", "first play - 06 no hanging around",
    };
    public static readonly string[] Ads =
    {
        "advert interjection - 01 gemsteader", "advert interjection - 01b gemsteader",
        "advert interjection - 02 no mam", "advert interjection - 02b no mam",
        "advert interjection - 03 thats right", "advert interjection - 03b thats right",
        "advert interjection - 04 whever youre listening", "advert interjection - 04b whever youre listening",
        "advert interjection - 05 thats right whether", "advert interjection - 05b thats right whether",
    };
    public static readonly string[] FinalInnings =
    {
        "final innings - 01 this is the final", "final innings - 01b this is the final",
        "final innings - 02 coming up", "final innings - 02b coming up",
    };
    /// <summary>Call-type group <c>sign off</c>, said after dark.</summary>
    public static readonly Line[] SignOff =
    {
        new("commentator sign off - 01 Im starch sam", c => c.AfterDark, null, -1, "sign off"),
        new("commentator sign off - 02 Im starch sam", c => c.AfterDark, null, -1, "sign off"),
        new("commentator sign off - 03 Im starch sam", c => c.AfterDark, null, -1, "sign off"),
    };
    public static readonly string[] Ending =
    {
        "ending - 01 join us again", "ending - 02 tune in", "ending - 03 well be back",
    };
    /// <summary>Team clip keys by team index (0 bloodhounds .. 4 sugarbirds).</summary>
    private static readonly string[] TeamKeys = { "bloodhounds", "proteans", "woodpeckers", "blues", "sugarbirds" };
}
