namespace GarroNex.Sim.League;

public static class Schedule
{
    /// <summary>
    /// Every pair meets meetingsPerPair times, each team at most once a round (an odd count gives
    /// one team a bye each round), home and away alternating between meetings. Rounds count from
    /// 1; which team takes which slot of the rotation is drawn from rng.
    /// </summary>
    public static IEnumerable<(int Round, int Team1, int Team2)> RoundRobin(int teams, int meetingsPerPair, Rng rng)
    {
        int n = teams + teams % 2;  // the extra slot of an odd count is the bye
        var order = Enumerable.Range(0, n).ToArray();
        for (int i = n - 1; i > 0; i--)
        {
            int j = (int)(rng.NextU64() % (ulong)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }
        var fixtures = new List<(int, int, int)>();
        int round = 0;
        for (int m = 0; m < meetingsPerPair; m++)
            for (int r = 0; r < n - 1; r++)
            {
                round++;
                // The circle method: slot 0 stays, the others rotate one place a round.
                int Slot(int k) => k == 0 ? 0 : (k - 1 + r) % (n - 1) + 1;
                for (int k = 0; k < n / 2; k++)
                {
                    int a = order[Slot(k)], b = order[Slot(n - 1 - k)];
                    if (a >= teams || b >= teams) continue;
                    bool swap = (k == 0 && r % 2 == 1) ^ (m % 2 == 1);
                    fixtures.Add(swap ? (round, b, a) : (round, a, b));
                }
            }
        return fixtures;
    }
}

/// <summary>The league's unvoiced reserves.</summary>
public static class ReserveNames
{
    static readonly string[] First = { "Otto", "Marnie", "Dex", "Ida", "Lucan", "Petra", "Sol", "Wen", "Gus", "Nadia", "Bram", "Tova", "Kit" };
    static readonly string[] Last = { "Falk", "Okoro", "Brisket", "Lindqvist", "Marlowe", "Quist", "Hale", "Dunmore", "Vance", "Petrosyan", "Rook" };

    /// <summary>Team team's i-th reserve: rated below every starter, with an id that says it is a reserve.</summary>
    public static Player Make(int team, int i)
    {
        string surname = Last[(team * 5 + i * 3) % Last.Length];
        return new Player
        {
            Id = $"{Roster.Keys[team]}-reserve-{i + 1}",
            Name = First[(team * 7 + i * 4) % First.Length] + " " + surname, Surname = surname,
            Reserve = true, TeamIndex = team, Position = (Position)(i % 3),
            Lob = 40 - i % 3, Bat = 41 - i % 4, Field = 42 - i % 5,
        };
    }
}
