/*
 * Supplies a seeded splitmix64 generator and the league's fixed roster. Rng's whole state is one
 * 64-bit word, so storing State and assigning it back replays the same draws. Roster.Build creates
 * new teams on every call: P fills in ratings, surname and tags, and T then stamps each player's
 * team index, id and voice key.
 */
namespace GarroNex.Sim;

// splitmix64 — small, fast, deterministic, and easy to port to any language
public sealed class Rng
{
    private ulong _s;
    public Rng(ulong seed) => _s = seed;

    /// <summary>The whole of this RNG's state, for saving and resuming mid-match.</summary>
    public ulong State { get => _s; set => _s = value; }

    /// <summary>
    /// A well-mixed seed from two others, so that independent streams can be derived from one seed.
    /// </summary>
    public static ulong Mix(ulong a, ulong b)
    {
        // Multiplication binds tighter than ^, so this is a ^ (b * constant); the first draw is
        // discarded and the second is returned.
        var r = new Rng(a ^ b * 0x9E3779B97F4A7C15UL);
        r.NextU64();
        return r.NextU64();
    }

    public ulong NextU64()
    {
        // The state only advances by a fixed step, and the shifts and multiplies scramble just the
        // returned copy, so State alone decides every later draw.
        ulong z = _s += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
    /// <summary>
    /// Keeps the top 53 bits and scales them by 2^-53, giving a value in [0, 1) that a double holds
    /// exactly.
    /// </summary>
    public double NextDouble() => (NextU64() >> 11) * (1.0 / (1UL << 53));

    /// <summary>
    /// Draws uniformly in [0, total) and subtracts the weights in order until the remainder drops
    /// below zero. Example: with weights {1, 3}, a draw of 2.5 leaves 1.5 and then -1.5, so index 1
    /// is picked. The final return covers rounding; all-zero weights give the last index and an
    /// empty array gives -1.
    /// </summary>
    public int Pick(double[] weights)
    {
        double total = 0;
        foreach (var w in weights) total += w;
        double r = NextDouble() * total;
        for (int i = 0; i < weights.Length; i++)
        {
            r -= weights[i];
            if (r < 0) return i;
        }
        return weights.Length - 1;
    }
}

/// <summary>
/// Every per-team array here is indexed by team index 0 to 4, the same index Build passes to T.
/// </summary>
public static class Roster
{
    // Short names, three-letter codes and save keys for each of the league's five teams.
    public static readonly string[] ShortNames =
        { "Bloodhounds", "Proteans", "Woodpeckers", "Blues", "Sugarbirds" };
    public static readonly string[] Codes = { "BLD", "PRO", "WPK", "BLU", "SGB" };
    public static readonly string[] Keys =
        { "bloodhounds", "proteans", "woodpeckers", "blues", "sugarbirds" };

    public static readonly string[] FullNames =
        { "Candor City Bloodhounds", "El-Gen Proteans", "Kaizen Woodpeckers", "Kensington Blues", "Starch Kola Sugarbirds" };
    public static readonly string[] Sponsors =
        { "Candor", "Elliot Genetics", "Kaizen-6", "Kensington Indigo", "Starch Kola" };

    // Voice key for each player, by team and position.
    private static readonly string[][] VoiceKeys =
    {
        new[]
        {
            "team players bloodhounds bill nosseross",
            "team players bloodhounds ohanna derrida",
            "team players bloodhounds tisha bannerjee",
        },
        new[]
        {
            "team players proteans jean-luc trottoir",
            "team players proteans lyn tae-yeon",
            "team players proteans ray vargas",
        },
        new[]
        {
            "team players woodpeckers sally al-hassem",
            "team players woodpeckers makuku watts",
            "team players woodpeckers quincy large",
        },
        new[]
        {
            "team players blues enola jones",
            "team players blues micky esposito",
            "team players blues kristo mistry",
        },
        new[]
        {
            "team players sugarbirds - 02 virginie de loof",
            "team players sugarbirds - 01 remmy caution",
            "team players sugarbirds - 03 sharky tannous",
        },
    };

    public static Team[] Build() => new[]
    {
        T(0, "Bloodhounds",
            P("\"Bad\" Bill Nosseross", Position.Rouleur, 64, 48, 44, tags: "fastBoule brawler"),
            P("Ohanna Derrida",        Position.Tireur,  44, 62, 48, tags: "strong"),
            P("Tisha Bannerjee",       Position.Fielder, 46, 50, 54)),
        T(1, "Proteans",
            P("Jean-Luc \"Trotty\" Trottoir", Position.Rouleur, 56, 46, 58, tags: "lean"),
            P("Lynn \"the Spin\" Tae-Yeon",    Position.Tireur,  50, 56, 48, true),
            P("Ray \"the Play\" Vargas",      Position.Fielder, 46, 52, 56, tags: "veteran")),
        T(2, "Woodpeckers",
            P("Sally al-Hassem",  Position.Rouleur, 62, 46, 46, tags: "curveBall"),
            P("Makuku Watts",    Position.Tireur,  46, 55, 50),
            P("Quincy Large",    Position.Fielder, 44, 54, 50, true, tags: "stocky")),
        T(3, "Blues",
            P("Eniola \"Roller\" Jones", Position.Rouleur, 58, 46, 50),
            P("Mickey Esposito",       Position.Tireur,  44, 57, 48),
            P("Kristo Mistry",         Position.Fielder, 46, 48, 57, true)),
        T(4, "Sugarbirds",
            P("Virginie \"Loop\" De Loof",  Position.Rouleur, 60, 48, 48),
            P("Remmy Caution",              Position.Tireur,  46, 60, 48,
                tags: "suspended fanFavourite veteran"),
            P("Sharky Tannous",             Position.Fielder, 46, 50, 58)),
    };

    /// <summary>
    /// Runs after P because the id and voice key need the team index. Each player's (int)Position
    /// selects a voice key within the team's row, so positions must have values 0 to 2.
    /// </summary>
    private static Team T(int index, string name, params Player[] players)
    {
        foreach (var p in players)
        {
            p.TeamIndex = index;
            // Stable ID from team key and position
            p.Id = Keys[index] + "-" + p.Position.ToString().ToLowerInvariant();
            p.VoiceKey = VoiceKeys[index][(int)p.Position];
        }
        return new Team { Index = index, Name = name, Players = players };
    }

    /// <summary>
    /// Two names whose last word is not the surname get it spelled out; every other surname is the
    /// last space-separated word. Tags are split on spaces with empty entries dropped, so the
    /// default empty string gives an empty set.
    /// </summary>
    private static Player P(string name, Position pos, int lob, int bat, int field,
                            bool left = false, string tags = "") =>
        new()
        {
            // Id is assigned once the team is known (T, above).
            Name = name, Position = pos,
            Surname = name.StartsWith("Sally") ? "al-Hassem"
                    : name.StartsWith("Virginie") ? "De Loof"
                    : name.Split(' ')[^1],
            Lob = lob, Bat = bat, Field = field,
            LeftHanded = left,
            Tags = new HashSet<string>(tags.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
        };
}
