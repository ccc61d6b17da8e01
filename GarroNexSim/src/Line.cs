using System;
using System.Text.RegularExpressions;

namespace GarroNex.Sim;

/// <summary>One closer line. <see cref="When"/> null = a default any match may say.</summary>
public sealed class Line
{
    public string Id, Group;
    public string? Family;
    public Func<Ctx, bool>? When;
    public double Weight = 1.0;
    public string? Why;
    public bool OncePerMatch, OncePerPlayer, CrossMatchCooldown, MustSay;

    public Line(string id, Func<Ctx, bool>? when = null, string? why = null,
                double weight = -1, string? group = null, string? family = null,
                bool oncePerMatch = false, bool oncePerPlayer = false, bool cooldown = false, bool mustSay = false)
    {
        Id = id; When = when; Why = why; MustSay = mustSay;
        // An unset weight becomes 1 for a default line and 2 for a conditional line. An explicit 0
        // is kept.
        Weight = weight >= 0 ? weight : (when == null ? 1 : 2);
        Group = group ?? DefaultGroup(id);
        Family = family;
        OncePerMatch = oncePerMatch; OncePerPlayer = oncePerPlayer; CrossMatchCooldown = cooldown;
    }

    /// <summary>The line's own name up to its " - N" number, with a trailing "b" stripped.</summary>
    public static string DefaultGroup(string id)
    {
        // The lazy match stops at the first " - N". For example, "Crowd - 3b intro" gives "Crowd -
        // 3". An id with no such number is its own group.
        var m = Regex.Match(id, @"^(.*? - \d+)b?(\s|$)");
        return m.Success ? m.Groups[1].Value : id;
    }
}
