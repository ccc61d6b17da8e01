/*
 * Plain data classes for a city league, with no logic beyond two computed properties.
 * CityLeagueState is the root: it holds the seed and random state, id counters, teams with their
 * CityPlayer lists, CityFixture entries, articles and CitySeasonRecord history. CityTeamSpec
 * carries a pool of CitizenSpec entries, and CityStandingRow holds one team's table totals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GarroNex.Sim.League;

public sealed class CitizenSpec
{
    public int Id;
    public string Name;
    public string Surname;
}

public sealed class CityTeamSpec
{
    public CityTeamKind Kind; public int SourceId; public string SourceName;
    public List<CitizenSpec> Pool = new();
}

public sealed class CityPlayer
{
    public int CitizenId; // negative => ringer
    public string Name, Surname;
    public Position Position;
    public int Lob, Bat, Field;
    public int JoinedSeason;
    public GoneReason Out, Left;
    public int LeftSeason;
    public int Matches, Hits, HomeRuns, RunsIn, OutsByLob;

    /// <summary>
    /// Only strictly negative ids count, so a CitizenId of 0 is not a ringer.
    /// </summary>
    public bool Ringer => CitizenId < 0;
}

public sealed class CityTeam
{
    public int Index;
    public string Name, Code;
    public CityTeamKind Kind;
    public int SourceId;
    public string SourceName;
    public string Colour;
    /// <summary>
    /// Players and Former are separate lists of the same CityPlayer type.
    /// </summary>
    public List<CityPlayer> Players = new();
    public List<CityPlayer> Former = new();
}

public sealed class CityFixture
{
    public int Id;
    public int Season, Round;
    public bool Final;
    public int Team1, Team2;
    public ulong MatchSeed;
    public bool Played;
    public int Score1, Score2;
    public int[] HalfScores;
    /// <summary>
    /// Winner and PlayedAt both start at -1 until code sets them.
    /// </summary>
    public int Winner = -1;
    public double PlayedAt = -1;
    public List<string> Lineup1 = new(), Lineup2 = new();
}

public sealed class CitySeasonRecord
{
    public int Season;
    /// <summary>
    /// Champion and RunnerUp also start at -1.
    /// </summary>
    public int Champion = -1, RunnerUp = -1;
    public string ChampionName;
    public List<int> FinalTable = new();
}

public sealed class CityLeagueState
{
    public ulong Seed;
    public ulong RngState;
    public int Version = 1;
    public int Season = 1;
    public int NextFixtureId = 1;
    public int NextRinger = 1;
    public List<CityTeam> Teams = new();
    public List<CityFixture> Fixtures = new();
    public List<Article> Articles = new();
    public List<CitySeasonRecord> History = new();
}

public sealed class CityStandingRow
{
    public int Team;
    public int Played, Won, Drawn, Lost;
    public int RunsFor, RunsAgainst;
    public int Points;
    /// <summary>
    /// Computed on each read and never stored, so with RunsFor 12 and RunsAgainst 15 it gives -3.
    /// </summary>
    public int RunDiff => RunsFor - RunsAgainst;
}
