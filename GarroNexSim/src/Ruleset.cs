/*
 * Holds the player, team and rule types the simulator reads. A team is three players looked up by
 * position, and a Rules object sets course length and how strikes, banks, runs on contact and outs
 * behave. The preset factories differ only in the fields they set; every other field keeps its
 * initialiser.
 */
namespace GarroNex.Sim;

public sealed class Player
{
    public string Id, Name, Surname;
    public bool Reserve = false;
    public string VoiceKey;
    public int SeasonsPlayed;
    public int TeamIndex = -1;
    public Position Position;
    public int Lob = 50, Bat = 50, Field = 50;
    public bool LeftHanded = false;
    public HashSet<string> Tags = new();

    public override string ToString() => Name;
}

public sealed class Team
{
    public string Name;
    public Player[] Players = new Player[3];
    /// <summary>
    /// Returns the first player holding that position and throws if none does, so every team needs
    /// all three positions.
    /// </summary>
    public Player Get(Position p)
    {
        foreach (var c in Players)
            if (c.Position == p) return c;
        throw new InvalidOperationException($"{Name} has no {p}");
    }

    /// <summary>
    /// Assumes all three slots are filled; dividing by 3.0 keeps the mean from being truncated.
    /// </summary>
    public double AverageField => (Players[0].Field + Players[1].Field + Players[2].Field) / 3.0;
    public int Index = -1;

    /// <summary>
    /// Builds three equal players, one per position, each rated 50 plus bonus; the team's Index and
    /// the players' ids are left unset.
    /// </summary>
    public static Team Average(string name, int bonus = 0)
    {
        var t = new Team { Name = name };
        Position[] order = { Position.Rouleur, Position.Tireur, Position.Fielder };
        for (int i = 0; i < 3; i++)
            t.Players[i] = new Player
            {
                Name = $"{name} {order[i]}", Position = order[i],
                Lob = 50 + bonus, Bat = 50 + bonus, Field = 50 + bonus,
            };
        return t;
    }
}

public sealed class Rules
{
    public string Name = "triangle";
    // How far a clubhouse is from home, in "legs". Triangle: 2 bases + home plate = 3.
    public int Bases = 2;
    /// <summary>
    /// Triangle gives 3 and the diamond presets give 4; a runner who reaches this many legs scores.
    /// </summary>
    public int HomeLegs => Bases + 1;

    /// <summary>Strike straight to home plate (skip bases)?</summary>
    public bool StrikeIsHomeRun = false;
    /// <summary>
    /// No preset changes this, so under Triangle a strike adds StrikeBankLegs (0) and only locks
    /// the bank.
    /// </summary>
    public bool StrikeLocksBank = true;

    /// <summary>Only used when StrikeIsHomeRun is false.</summary>
    public int StrikeBankLegs = 0;

    public bool RunOnContact = false;
    public bool OutRetires = false;
    public BankMode Banking;
    public Position Closer = Position.Rouleur;

    public Position[] BattingOrder = { Position.Fielder, Position.Rouleur, Position.Tireur };
    public Position[] LobbingOrder = { Position.Rouleur, Position.Tireur, Position.Fielder };
    public const int Turns = 3;
    public const int LobsPerTurn = 3;

    public static Rules Triangle() => new()
        { Name = "triangle", Bases = 2, StrikeIsHomeRun = false, StrikeBankLegs = 0 };

    public static Rules RunOnContactDiamond() => new()
        { Name = "diamond, run on contact", Bases = 3, StrikeIsHomeRun = true, RunOnContact = true };

    public static Rules OneLifeDiamond() => new()
    {
        Name = "diamond, run on contact, one life",
        Bases = 3, StrikeIsHomeRun = true, RunOnContact = true, OutRetires = true,
    };

    public static Rules RunOnContactTriangle() => new()
        { Name = "triangle, run on contact", Bases = 2, StrikeIsHomeRun = true, RunOnContact = true };
    public static Rules Diamond() => new()
        { Name = "diamond", Bases = 3, StrikeIsHomeRun = true };
}
