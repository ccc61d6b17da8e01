namespace GarroNex.Sim.League;

/// <summary>
/// Who each citizen of a city follows, and what fans say about their team's results. Everything
/// follows from the city key, the citizen's ID and the inputs passed in: no state, no shared Rng.
/// </summary>
public static class Fandom
{
    /// <summary>
    /// A stable key from the city's seed text (FNV-1a over the characters, then mixed), so the
    /// same text gives the same key in every run. "" works.
    /// </summary>
    public static ulong CityKey(string seed)
    {
        ulong h = 14695981039346656037UL;
        foreach (char c in seed)
            h = (h ^ c) * 1099511628211UL;
        return Rng.Mix(h, (ulong)seed.Length);
    }

    /// <summary>The citizen's fixed draw number k, in [0, 1).</summary>
    static double Draw(ulong cityKey, int humanId, ulong k)
        => (Rng.Mix(Rng.Mix(cityKey, (ulong)humanId), k) >> 11) * (1.0 / (1UL << 53));

    /// <summary>
    /// Draw 0 below neutralShare means no team. The rest of draw 0, stretched back to [0, 1),
    /// gives the base team (a fifth of the fans each) and, in what is left over, where the
    /// citizen stands among that team's fans.
    /// </summary>
    static int Base(ulong cityKey, int humanId, double neutralShare, out double place)
    {
        double u = Draw(cityKey, humanId, 0);
        place = 0;
        if (u < neutralShare) return -1;
        double r = (u - neutralShare) / (1 - neutralShare) * 5;
        int team = Math.Min(4, (int)r);
        place = r - team;
        return team;
    }

    public static bool IsDieHard(ulong cityKey, int humanId, double neutralShare, double dieHards)
        => Base(cityKey, humanId, neutralShare, out _) >= 0 && Draw(cityKey, humanId, 2) < dieHards;

    /// <summary>
    /// The team (0 to 4) a citizen follows, or -1 for none. Among fans who are not die-hards, team
    /// t's share is exp(swing × stock[t]) over the sum for all five teams. A team whose share falls
    /// below its base fifth keeps the fans placed lowest in it and loses the rest; each of those
    /// goes, by their own draw 1, to a team whose share rose, in proportion to the rise. Shares
    /// move smoothly with stock, so a small move of stock moves few citizens. Example: swing 1 and
    /// stock {1, 0, 0, 0, 0} give team 0 e / (e + 4) = 40% of those fans; the others keep 15% each,
    /// three quarters of their base fans.
    /// </summary>
    public static int TeamOf(ulong cityKey, int humanId, double neutralShare, double[] stock, double swing, double dieHards)
    {
        int team = Base(cityKey, humanId, neutralShare, out double place);
        if (team < 0 || stock == null || Draw(cityKey, humanId, 2) < dieHards)
            return team;

        var share = new double[5];
        double total = 0;
        for (int t = 0; t < 5; t++)
            total += share[t] = Math.Exp(swing * stock[t]);
        for (int t = 0; t < 5; t++)
            share[t] /= total;
        if (place < share[team] * 5)
            return team;

        // Gains add up to the losses, so every leaver has somewhere to go; the last gaining team
        // takes any rounding left over.
        double gains = 0;
        for (int t = 0; t < 5; t++)
            gains += Math.Max(0, share[t] - 0.2);
        double v = Draw(cityKey, humanId, 1) * gains;
        int to = team;
        for (int t = 0; t < 5; t++)
        {
            double gain = share[t] - 0.2;
            if (gain <= 0) continue;
            to = t;
            if ((v -= gain) < 0) break;
        }
        return to;
    }

    /// <summary>
    /// The team's latest played fixture with PlayedAt at or after since (game hours), or null.
    /// Of two played at the same hour, the later in the list wins.
    /// </summary>
    public static Fixture LastResult(LeagueState state, int team, double since)
    {
        Fixture last = null;
        foreach (var f in state.Fixtures)
            if (f.Played && (f.Team1 == team || f.Team2 == team) && f.PlayedAt >= since
                && (last == null || f.PlayedAt >= last.PlayedAt))
                last = f;
        return last;
    }

    /// <summary>
    /// The team this fan would follow under the first stock snapshot kept (no stock movement when
    /// there is none), when it differs from today's team; otherwise -1.
    /// </summary>
    public static int FormerTeam(ulong cityKey, int humanId, double neutralShare, LeagueState state, double swing, double dieHards)
    {
        double[] then = state.StockHistory.Count > 0 ? state.StockHistory[0].Stock : null;
        int before = TeamOf(cityKey, humanId, neutralShare, then, swing, dieHards);
        return before != TeamOf(cityKey, humanId, neutralShare, state.Stock, swing, dieHards) ? before : -1;
    }

    /// <summary>One of the wordings, chosen by the seed; k keeps the choices for different parts apart.</summary>
    static string Pick(ulong seed, ulong k, params string[] ways) => ways[Rng.Mix(seed, k) % (ulong)ways.Length];

    static string Short(int team) => Roster.ShortNames[team];

    /// <summary>
    /// The team's side of a fixture by its score: 1 won, -1 lost, 0 level (a playoff settled on a
    /// tie-break is a draw for both); us and them are the scores, ours first, and opp the other team.
    /// </summary>
    static int Side(Fixture f, int team, out int us, out int them, out int opp)
    {
        bool first = f.Team1 == team;
        us = first ? f.Score1 : f.Score2;
        them = first ? f.Score2 : f.Score1;
        opp = first ? f.Team2 : f.Team1;
        return Math.Sign(us - them);
    }

    /// <summary>
    /// What a citizen says when asked whom they follow: the team (fans of the player's own team
    /// say so), then die-hard pride or the team they left, then the latest result if any.
    /// </summary>
    public static string Answer(int team, Fixture last, int favouriteTeam, ulong seed, bool dieHard, int formerTeam)
    {
        if (team < 0)
            return Pick(seed, 0, "I don't follow it.", "Not my thing, sorry.", "GarroNex? Never watch it.", "None. I have a life.");

        string s = Short(team);
        string line = team == favouriteTeam
            ? Pick(seed, 0, $"The {s}. Same as you!", $"{s}, like you. Good taste.", $"The {s}! You too, I see.")
            : Pick(seed, 0, $"The {s}.", $"{Roster.FullNames[team]}.", $"I'm a {s} fan.", $"The {s}, who else?");

        if (dieHard)
            line += " " + Pick(seed, 1, "Always have been.", "Win or lose.", $"Born {s}, die {s}.", "Never changed, never will.");
        else if (formerTeam >= 0)
        {
            string f = Short(formerTeam);
            line += " " + Pick(seed, 1, $"Used to follow the {f}.", $"I left the {f} for them.", $"Was a {f} fan. Not now.");
        }

        if (last != null)
        {
            int result = Side(last, team, out int us, out int them, out int opp);
            string o = Short(opp);
            line += " " + (result > 0
                ? Pick(seed, 2, $"Beat the {o} {us}-{them}!", $"{us}-{them} over the {o}. Lovely.", $"Saw us beat the {o} {us}-{them}?")
                : result < 0
                    ? Pick(seed, 2, $"Lost {them}-{us} to the {o}, though.", $"That {them}-{us} to the {o} hurt.", $"The {o} beat us {them}-{us}. Ugh.")
                    : Pick(seed, 2, $"Drew {us}-{them} with the {o}.", $"{us}-{them} with the {o}. Meh.", $"Only a {us}-{them} draw with the {o}."));
        }
        return line;
    }

    /// <summary>
    /// The opening line of a fan whose team played last, the listener's reply, and in weight how
    /// lively the exchange is: 5 for fans of the two sides of a decisive result, 3 for fans of
    /// one team after a win or loss or of the two sides after a draw, 2 for a fan of another
    /// team or of one team after a draw, 1 for a listener with no team. Weight is 0 and the
    /// result null when the speaker's team did not play in it.
    /// </summary>
    public static (string, string)? Exchange(Fixture last, int speakerTeam, int listenerTeam, ulong seed, ref int weight)
    {
        weight = 0;
        if (last.Team1 != speakerTeam && last.Team2 != speakerTeam)
            return null;

        int result = Side(last, speakerTeam, out int us, out int them, out int opp);
        string s = Short(speakerTeam), o = Short(opp);
        string line = result > 0
            ? Pick(seed, 0, $"The {s} beat the {o} {us}-{them}!", $"Did you see? {us}-{them} over the {o}!", $"{us}-{them}! The {s} are flying.")
            : result < 0
                ? Pick(seed, 0, $"Lost {them}-{us} to the {o}. Again.", $"{them}-{us} to the {o}. I can't watch.", $"The {s} lost {them}-{us}. Ugh.")
                : Pick(seed, 0, $"{us}-{them} with the {o}. Could be worse.", $"A draw with the {o}, {us}-{them}.", $"{us}-{them}. The {s} should have won that.");

        string reply;
        if (listenerTeam == speakerTeam)
        {
            weight = result != 0 ? 3 : 2;
            reply = result > 0 ? Pick(seed, 1, "Best team in the city!", "What a game!", "That's our lot!")
                : result < 0 ? Pick(seed, 1, "Don't remind me.", "Next time. Next time.", "Painful.")
                : Pick(seed, 1, "A point is a point.", "We'll take it.", "Should have had that.");
        }
        else if (listenerTeam == opp)
        {
            weight = result != 0 ? 5 : 3;
            reply = result > 0 ? Pick(seed, 1, "Lucky. Pure luck.", "Enjoy it while it lasts.", "We'll see you in the rematch.")
                : result < 0 ? Pick(seed, 1, "Ha! Better side won.", $"The {o} own you.", "Get used to it.")
                : Pick(seed, 1, "We should have won that.", "You got off lightly.", $"The {o} were robbed.");
        }
        else if (listenerTeam >= 0)
        {
            weight = 2;
            string l = Short(listenerTeam);
            reply = result > 0 ? Pick(seed, 1, $"The {l} would beat them.", "Big deal.", $"Wait till they meet the {l}.")
                : result < 0 ? Pick(seed, 1, "Welcome to my world.", $"Should follow the {l}.", "Tough one.")
                : Pick(seed, 1, "Dull stuff.", "Nobody wins, then.", $"The {l} would have won it.");
        }
        else
        {
            weight = 1;
            reply = result > 0 ? Pick(seed, 1, "Good for you, I guess.", "If you say so.", "Is that good?")
                : result < 0 ? Pick(seed, 1, "Is that bad?", "Never watch it.", "Cheer up.")
                : Pick(seed, 1, "Sure.", "I don't follow it.", "Right.");
        }
        return (line, reply);
    }
}
