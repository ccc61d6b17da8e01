using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using GarroNex.Sim;
using GarroNex.Sim.League;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SyleRa.App;
using SOD.Common.Helpers;
using SOD.Common.Lib;
using UnityEngine;

namespace SyleRa;

/// <summary>
/// Everything that lives on the real SOD clock:
/// the league itself, persisted with the save; the kick-offs that hand a sim match to the broadcast;
/// the player's bets; and the save/load hooks.
///
/// The simulation and the broadcast are deliberately separate things. The sim decides what happened, the broadcast only shows it.
/// A match that cannot be broadcast is resolved without one, so the league stays whole.
/// </summary>
internal static class LeagueHost
{
    private const string FileName = "garronex-league.json";

    /// <summary>The running league. Whoever is watching the broadcast is just watching what this is doing. null before a game is loaded.</summary>
    internal static LeagueEngine Engine;

    private static float _lastSlot = float.NaN;
    private static float _lastTickTime = float.NaN;

    /// <summary>Carried through the save unchanged.</summary>
    private static float _keptCitySlot;

    internal static void Hook()
    {
        SaveGame.OnAfterNewGame += (_, _) => StartNewLeague("new game");

        SaveGame.OnBeforeLoad += (_, _) =>
        {
            // Anything a match does after this point would be written into a different league, so bring it to an end first.
            Director.Abort("loading a save");
            Engine = null;
        };

        SaveGame.OnAfterLoad += (_, e) => LoadOrCreate(e);

        SaveGame.OnBeforeSave += (_, e) => Save(e);

        SaveGame.OnBeforeDelete += (_, e) =>
        {
            // Failing to remove the league file must not stop the save from being deleted.
            try
            {
                var path = SaveGame.GetSaveGameDataPath(e, FileName);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        };
    }

    private static void StartNewLeague(string why)
    {
        Director.Abort(why);
        // The seed comes from the wall clock, so two new leagues almost never match.
        ulong seed = unchecked((ulong)DateTime.Now.Ticks ^ 0xB0B0B0B0);
        Engine = LeagueEngine.New(Plugin.LeagueConfigFromSettings(), seed);
        // Both are cleared so the first tick after this sets the resume point afresh.
        _lastSlot = float.NaN;
        _lastTickTime = float.NaN;
        Plugin.Out($"New league started ({why}), seed {seed}. Season {Engine.State.Season}: {Engine.State.Fixtures.Count} regular-season matches.");
    }

    private static void LoadOrCreate(SaveGameArgs e)
    {
        Director.Abort("save loaded");
        string path = null;
        try { path = SaveGame.GetSaveGameDataPath(e, FileName); } catch { }

        if (path != null && File.Exists(path))
        {
            try
            {
                var file = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path));
                // Any failure reading or loading the file falls through to a brand-new league
                // below.
                Engine = LeagueEngine.Load(file.League);

                // The league's shape (how many rounds, are there finals) came from the save. What is left of it should reflect what the
                // player can see now, so reapply the current settings on top of what was stored.
                ApplySettings();

                // Slots after the stored resume point and within the last three days are played on
                // the next tick.
                _lastSlot = file.LastSlot;
                _keptCitySlot = file.LastCitySlot;
                // Left unset so the first tick after loading is not taken for a time jump.
                _lastTickTime = float.NaN;
                Plugin.Out($"League loaded: season {Engine.State.Season}, {Engine.State.Fixtures.Count(f => f.Played)} of {Engine.State.Fixtures.Count} fixtures played.");
                return;
            }
            catch (Exception ex)
            {
                Plugin.Out("!! could not read the saved league, starting a new one: " + ex.Message);
            }
        }
        StartNewLeague("no league in this save yet");
    }

    private static void ApplySettings()
    {
        var cfg = Plugin.LeagueConfigFromSettings();
        // Only these four fields are replaced; the rest of the stored config is kept as saved.
        var cur = Engine.State.Config;
        cur.MeetingsPerPair = cfg.MeetingsPerPair;
        cur.Playoffs = cfg.Playoffs;
        cur.TieBreak = cfg.TieBreak;
        cur.EventsPerRound = cfg.EventsPerRound;
    }

    private static void Save(SaveGameArgs e)
    {
        if (Engine == null) return;
        try
        {
            // If a match is on the air its record is not committed yet, so the resume point is set just before its kick-off
            // and the match is played again when this save is loaded.
            float last = Director.Live != null && !Director.Live.Committed ? Director.Live.SlotTime - 0.03f : _lastSlot;
            var file = new SaveFile
            {
                LastSlot = float.IsNaN(last) ? (SessionData.Instance != null ? SessionData.Instance.gameTime : 0f) : last,
                LastCitySlot = _keptCitySlot,
                League = Engine.Save(),
            };
            File.WriteAllText(SaveGame.GetSaveGameDataPath(e, FileName), JsonSerializer.Serialize(file));
            Plugin.Out($"League saved (season {Engine.State.Season}).");
        }
        catch (Exception ex)
        {
            Plugin.Out("!! could not save the league: " + ex.Message);
        }
    }

    // ---- time ------------------------------------------------------------------

    /// <summary>Local kick-off hours the settings string gives, in ascending order.</summary>
    private static List<float> Slots()
    {
        var list = new List<float>();
        // Parts that are not h:mm or hh:mm are skipped. Example: "9:30, 18:00, noon" gives 9.5 and
        // 18.0.
        foreach (var part in (Plugin.KickoffTimes.Value ?? "").Split(','))
        {
            var t = part.Trim();
            if (TimeSpan.TryParseExact(t, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out var ts))
                list.Add((float)ts.TotalHours);
        }
        // With no usable part, kick-offs fall back to every four hours from 02:00.
        if (list.Count == 0) list.AddRange(new[] { 2f, 6f, 10f, 14f, 18f, 22f });
        list.Sort();
        return list;
    }

    /// <summary>Called from the Ticker every frame the clock is running.</summary>
    internal static void Tick()
    {
        SessionData s = SessionData.Instance;
        if (Engine == null || s == null || !s.startedGame) return;
        var now = s.gameTime;

        // A jump of more than half an hour (a load, a debug advance, or the player resting through the night) ends the live
        // broadcast straight away.
        if (!float.IsNaN(_lastTickTime) && now - _lastTickTime > 0.5f && Director.Live != null)
            Director.SkipToEnd($"time jumped {now - _lastTickTime:0.0} h");
        _lastTickTime = now;

        // Clamped into 0..1 whatever the setting holds.
        Engine.BoostSize = Math.Clamp(Plugin.BoostSize.Value, 0f, 1f);

        PayBets();

        // Fixtures that were played without a time get the current one.
        foreach (var f in Engine.State.Fixtures)
            if (f.Played && f.PlayedAt < 0) f.PlayedAt = now;

        // A broadcast still running 2.5 h after its kick-off is cut short.
        if (Director.Live != null && now - Director.Live.SlotTime > 2.5f)
            Director.SkipToEnd("the match overran");

        // decimalClock is the hour of the current day, so this is the game time at which today
        // began; slots for earlier days are reached by subtracting whole 24-hour steps from it.
        float dayStart = now - s.decimalClock;           // game time at the start of the current day
        // With no resume point yet (a new league), the first tick only records the time, so slots
        // that passed before it are never played.
        if (float.IsNaN(_lastSlot)) { _lastSlot = now; return; }

        var candidates = new List<float>();
        foreach (int daysAhead in new[] { -3, -2, -1, 0 })
        foreach (float t in Slots())
        {
            float slot = dayStart + daysAhead * 24 + t;
            // The 0.02 h margin keeps a slot at or just after the resume point from being taken a
            // second time. Example: resume point 10.0 and now 15.0 with the default hours gives
            // only the 14:00 slot.
            if (slot > _lastSlot + 0.02f && slot <= now) candidates.Add(slot);
        }
        if (candidates.Count == 0) return;
        candidates.Sort();
        // Only the latest 18 slots are played; older ones are dropped.
        if (candidates.Count > 18) { Plugin.Out($"{candidates.Count - 18} first lobs older than three days were dropped"); candidates = candidates.Skip(candidates.Count - 18).ToList(); }

        foreach (float slot in candidates)
        {
            // The resume point moves before the slot is handed on, so a failure in Start or
            // Resolve still never plays the same slot twice.
            _lastSlot = slot;

            // More than a quarter of an hour late is too late to show live, so the match is
            // resolved in the background.
            var overdue = now - slot > 0.25f;
            // Once one match is on the air, Live is set and every later slot in this batch is
            // resolved instead.
            if (!overdue && Director.Live == null && Director.CanBroadcast())
            {
                Director.Start(Engine, slot, s);
            }
            else
            {
                Resolve(overdue ? "the " + Plugin.Clock(slot) + " first lob was skipped" : "no broadcast available");
            }
        }
    }

    // ---- bets --------------------------------------------------------------

    internal static int Money { get { try { return GameplayController.Instance != null ? GameplayController.Instance.money : 0; } catch { return 0; } } }

    /// <summary>
    /// The player's edge is held between -0.2 and 0.25 whatever the setting says.
    /// </summary>
    internal static double BetEdge => Math.Clamp(Plugin.PlayerEdge.Value, -0.2f, 0.25f);

    /// <summary>
    /// -1 when no uncommitted match is on the air; otherwise the fixture being shown cannot be bet
    /// on.
    /// </summary>
    internal static int LockedFixture => Director.Live != null && !Director.Live.Committed ? Director.Live.Setup.Fixture.Id : -1;

    internal static string PlaceBet(IList<BetLeg> picks, int stake, out Bet bet)
    {
        bet = null;
        if (Engine == null || !Plugin.BettingEnabled.Value) return "THE BOOK IS CLOSED";
        if (Money < stake) return "NOT ENOUGH CROWS";

        var at = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
        // Minimum, maximum and open-bet limits are never below 1. A null result means the bet was
        // accepted.
        var err = Engine.PlaceBet(picks, stake, BetEdge, Math.Max(1, Plugin.MinStake.Value), Math.Max(1, Plugin.MaxStake.Value),
                                  Math.Max(1, Plugin.MaxOpenBets.Value), LockedFixture, at, out bet);
        if (err != null) return err;

        // The stake goes through the game's own AddMoney, under a gambling account so a ledger mod files it as gambling.
        MoveMoney(-stake, $"GarroNex bet #{bet.Id}");
        Plugin.Out($"Bet #{bet.Id} placed: {stake} cr at {Odds.Format(bet.Odds)} on {string.Join(" + ", bet.Legs.Select(l => BetsPage.LegText(l, true)))}");
        return null;
    }

    private static void PayBets()
    {
        if (Engine == null || GameplayController.Instance == null) return;

        // Collected first, because paying a bet changes what UnpaidBets yields.
        List<Bet> due = null;
        foreach (var b in Engine.UnpaidBets())
            (due ??= new List<Bet>()).Add(b);
        if (due == null) return;

        foreach (var b in due)
        {
            b.Paid = true;
            // A lost bet has no payout and is only marked as paid.
            if (b.Payout > 0) MoveMoney(b.Payout, b.State == BetState.Void ? $"GarroNex bet #{b.Id} returned" : $"GarroNex bet #{b.Id} won");
            Plugin.Out($"Bet #{b.Id} {b.State.ToString().ToLowerInvariant()}: {b.Payout} cr paid (stake {b.Stake}).");
        }
    }

    // Plays the game's payphone sound for a stake, the money pick-up sound for a win and the purchase sound otherwise,
    // as long as bet sounds are switched on.
    internal static void BetSound(string what)
    {
        try
        {
            if (!Plugin.BetSounds.Value) return;
            var ac = AudioControls.Instance; var au = AudioController.Instance;
            if (ac == null || au == null) return;
            AudioEvent ev = what == "stake" ? ac.payphoneMoneyIn : what == "win" ? ac.pickUpMoney : ac.purchaseItem;
            if (ev != null) au.Play2DSound(ev, null, 1f);
        }
        catch (Exception ex) { Plugin.Out("!! bet sound: " + ex.Message); }
    }

    private static MethodInfo _ledgerContext;
    private static bool _ledgerLooked;

    private static void MoveMoney(int amount, string memo)
    {
        IDisposable account = null;
        try
        {
            // The search runs once per session, even when no ledger mod is found.
            if (!_ledgerLooked)
            {
                _ledgerLooked = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var bank = asm.GetType("Ledger.Bank", false);
                    if (bank == null) continue;
                    // Context(string, string) opens an account scope that is closed by disposing it.
                    _ledgerContext = bank.GetMethod("Context", new[] { typeof(string), typeof(string) });
                    break;
                }
            }
            // Without a ledger mod, or when opening the scope fails, the money still moves, just
            // with no account.
            account = _ledgerContext?.Invoke(null, new object[] { "Gambling", memo }) as IDisposable;
        }
        catch { account = null; }
        try { GameplayController.Instance.AddMoney(amount, true, memo); }
        finally { try { account?.Dispose(); } catch { } }
    }

    // ---- fallback + text ------------------------------------------------

    private static void Resolve(string why)
    {
        Director.CommitNow();
        var setup = Engine.PlayNext();
        Plugin.Out("Resolved without broadcast (" + why + "): " + Describe(setup));
    }

    internal static string Describe(MatchSetup s)
    {
        var f = s.Fixture;
        string kind = f.Stage == Stage.Regular ? $"round {f.Round}" : (f.Stage == Stage.Final ? "Starch Series" : "District Series") + (f.IsReplay ? " replay" : "");
        var absent = s.Absent1.Count + s.Absent2.Count > 0
            ? $" (absent: {string.Join(", ", s.Absent1.Concat(s.Absent2).Select(p => p.Name))})" : "";
        return $"season {f.Season} {kind}: {s.Team1.Name} {s.Result.Score1}-{s.Result.Score2} {s.Team2.Name}{absent}";
    }

    internal static List<float> NextKickoffs(int count)
    {
        var list = new List<float>();
        var s = SessionData.Instance;
        if (s == null) return list;
        float now = s.gameTime;
        float origin = now - s.decimalClock;
        for (int daysAhead = 0; daysAhead < 8 && list.Count < count; daysAhead++)
            foreach (float t in Slots())
            {
                float slot = origin + daysAhead * 24 + t;
                // Only slots strictly after now count. The eight days scanned always yield at
                // least eight slots, so fewer than count comes back only when count is larger.
                if (slot > now + 0.001f && list.Count < count) list.Add(slot);
            }
        return list;
    }

    internal static void Dump()
    {
        if (Engine == null) { Plugin.Out("No league loaded."); return; }
        var b = new StringBuilder();
        var st = Engine.State;
        b.AppendLine($"===== GARRONEX: season {st.Season}, defending champions: {Roster.FullNames[st.DefendingChampion]} =====");
        b.AppendLine($"   {"Team",-26} P  W  D  L   RF  RA   RD  Pts");
        int pos = 1;
        foreach (var row in Engine.Standings())
            b.AppendLine($"  {pos++}. {Roster.FullNames[row.Team],-26}{row.Played,2} {row.Won,2} {row.Drawn,2} {row.Lost,2}  {row.RunsFor,3} {row.RunsAgainst,3}  {row.RunDiff,3:+0;-0;0}  {row.Points,3}");

        var s = SessionData.Instance;
        var next = st.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).Take(6).ToList();
        if (s != null && next.Count > 0)
        {
            b.AppendLine("Next fixtures:");
            float now = s.gameTime, dayStart = now - s.decimalClock;
            var times = new List<float>();
            // Upcoming slots are paired with unplayed fixtures in Id order; a fixture with no slot
            // in the next four days is shown as "later".
            for (int daysAhead = 0; daysAhead < 4 && times.Count < next.Count; daysAhead++)
                foreach (float t in Slots())
                {
                    float slot = dayStart + daysAhead * 24 + t;
                    if (slot > now && times.Count < next.Count) times.Add(slot);
                }
            for (int i = 0; i < next.Count; i++)
            {
                var f = next[i];
                // The day number is whole 24-hour steps of game time.
                string when = i < times.Count ? $"day {Math.Floor(times[i] / 24)} {Plugin.Clock(times[i])}" : "later";
                b.AppendLine($"  {when}: {Roster.FullNames[f.Team1]} v {Roster.FullNames[f.Team2]} ({(f.Stage == Stage.Regular ? "round " + f.Round : (f.Stage == Stage.Final ? "Starch Series" : "District Series"))})");
            }
        }

        var unavailable = st.Players.Where(p => st.Statuses[p.Id].Absence != AbsenceKind.None).ToList();
        if (unavailable.Count > 0) b.AppendLine("Unavailable: " + string.Join(", ", unavailable.Select(p => $"{p.Name} ({st.Statuses[p.Id].Absence}, {st.Statuses[p.Id].MatchesOut} more)")));

        b.AppendLine("Latest news:");
        foreach (var a in st.Articles.Where(x => x.Kind != "match").Reverse().Take(5))
            b.AppendLine($"  {a.Headline}");
        b.AppendLine("Latest results:");
        foreach (var a in st.Articles.Where(x => x.Kind == "match").Reverse().Take(5))
            b.AppendLine($"  {a.Headline}");

        if (Director.Live != null)
            b.AppendLine($"On air now: {Describe(Director.Live.Setup)} (plan {Director.Live.Plan.Cursor}/{Director.Live.Plan.Calls.Count})");
        Plugin.Out(b.ToString());
    }

    // ---- save file shape -------------------------------------------------

    private sealed class SaveFile
    {
        /// <summary>
        /// Always 1 when written.
        /// </summary>
        public int Version { get; set; } = 1;
        public float LastSlot { get; set; }
        public float LastCitySlot { get; set; }
        public string League { get; set; }
    }
}
