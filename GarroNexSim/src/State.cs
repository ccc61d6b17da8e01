using System.Collections.Generic;
using System.Linq;

namespace GarroNex.Sim;

/// <summary>What the closer reads conditions off.</summary>
public sealed class Ctx
{
    public int Step;
    public MatchResult Match = null!;
    public int Half;
    public PlayRecord? Play;
    public int BoosThisSpell;
    public bool EarlierBigPlay;
    public Player? NextLobber, NextStriker, Named;
    public Weather? Weather;
    public Daypart Daypart = Daypart.Evening;
    public LeagueFacts? League;
    public int Margin;
    public bool DefendingChampionLost;

    /// <summary>
    /// Any Daypart other than the enum's zero value counts as after dark.
    /// </summary>
    public bool AfterDark => Daypart != default(Daypart);
    public bool Veteran(Player? p) => p != null && p.Tags.Contains("veteran");
    /// <summary>
    /// This is true only when someone other than the striker scored on the play.
    /// </summary>
    public bool RunnerScores => Play != null && Play.Scored.Any(p => p != Play.Striker);
}

public sealed class LeagueFacts
{
    public HashSet<Player> TopRouleurs = new(), TopTireurs = new(), TopFielders = new(),
                           Returning = new(), ReturningSync = new(), BackFromSuspension = new();
    public Player? BestLobber, FanFavourite;
    /// <summary>
    /// The value is -1 until a defending champion is set.
    /// </summary>
    public int DefendingChampion = -1;
    public bool ChampionWonThreeToOneLastWeek;
    public HashSet<string> News = new(), Cooldown = new();
}

/// <summary>One planned commentary call.</summary>
public sealed class Call
{
    public int Step;
    public string LineId;         // the corpus line
    public string Group;
    public string Note;
    public Player? Player;        // who the line names
    public int Side;
    public PlayKind Kind;         // which reaction a cheer/boo/near-miss/strike was
    /// <summary>
    /// -1 means unset. Resolve looks this up only for steps 1, 2, 27 and 39.
    /// </summary>
    public int Team = -1;         // step 1/2
    public int Score = -1;        // the score a #24/#25 call is for
}

/// <summary>
/// The commentator team's memory: which lines have been said and where.
/// </summary>
public sealed class CommentaryState
{
    /// <summary>
    /// Tuple equality compares arrays by reference, so a different array holding the same lines is
    /// a separate key.
    /// </summary>
    public readonly Dictionary<(Line[] Pool, int Reps), string> LastGroup = new();
    public readonly HashSet<string> UsedGroups = new(), UsedFamilies = new();
    /// <summary>
    /// Pairs a name with a player, so a line or group can be said once for each player rather than
    /// once per match.
    /// </summary>
    public readonly HashSet<(string, Player)> UsedPerPlayer = new();
    public readonly Dictionary<string, int> Uses = new();
    public readonly Dictionary<int, string> LastAtStep = new();
}
