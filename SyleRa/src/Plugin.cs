/*
 * Plugin entry point: binds every configuration entry, opens the plugin's own log file and wires
 * the mod into the game. Load runs once when BepInEx loads the plugin. It binds the settings,
 * opens the log, sets up LeagueHost and Fans, and patches the television broadcast methods, the
 * main menu and desktop apps. It then registers LeagueNetApp with IL2CPP and finally attaches a
 * Ticker whose Update drives the per-frame work. Out is the shared logging path, and Clock formats
 * game hours for it.
 */
using GarroNex.Sim.League;
using SyleRa.App;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SyleRa;

/// <summary>
/// The Guid also names the Harmony instance in Load. The hard dependency makes BepInEx skip this
/// plugin when SOD.Common is absent; AppInstaller relies on it for Lib.DdsStrings.
/// </summary>
[BepInPlugin(Guid, "BetterGarroNex", Version)]
[BepInDependency("Venomaus.SOD.Common", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "garronex.league";
    public const string Version = "0.5.0";

    /// <summary>
    /// Static so Out and other classes can reach BepInEx's log for this plugin.
    /// </summary>
    internal static ManualLogSource LogSource;
    /// <summary>
    /// All entries are assigned in Load; reading .Value before Load runs throws.
    /// </summary>
    internal static ConfigEntry<int> MeetingsPerPair, ReservesPerTeam;
    internal static ConfigEntry<PlayoffFormat> Playoffs;
    internal static ConfigEntry<PlayoffTieBreak> TieBreak;
    internal static ConfigEntry<float> EventsPerRound;
    internal static ConfigEntry<string> KickoffTimes;
    /// <summary>
    /// Read every frame by Ticker.Update.
    /// </summary>
    internal static ConfigEntry<KeyCode> DebugKey;
    internal static ConfigEntry<bool> VerboseLog;
    internal static ConfigEntry<int> FavouriteTeam;
    internal static ConfigEntry<bool> AnimatedAds;
    /// <summary>
    /// AdSeconds is read on every Ads.Rotation query and floored at 2 there, so smaller values
    /// behave as 2.
    /// </summary>
    internal static ConfigEntry<float> AdSeconds, TextWeight, PlayerEdge;
    internal static ConfigEntry<bool> BettingEnabled, LiveAudio, FanTalk, BetSounds;
    internal static ConfigEntry<float> BoostSize, NonFanShare;
    internal static ConfigEntry<float> FanTalkHours, FanTalkSeconds, FanTalkDistance, FanSwing, DieHardShare;
    internal static ConfigEntry<Ui.TextSmoothing> TextSmoothing;
    internal static ConfigEntry<int> MinStake, MaxStake, MaxOpenBets;

    /// <summary>
    /// Append-mode writer opened in Load and kept open. AutoFlush pushes each line to disk as it is
    /// written, with no explicit flush.
    /// </summary>
    private static System.IO.StreamWriter _file;

    /// <summary>
    /// Order matters here. Config entries and the log writer exist before LeagueHost.Hook,
    /// Fans.Register and the patches run. LeagueNetApp is registered with IL2CPP before the
    /// main-menu patch that leads AppInstaller to add it as a component.
    /// </summary>
    public override void Load()
    {
        LogSource = Log;
        // Config.Bind returns the saved value from the plugin's .cfg, or creates the entry with
        // this default and description; section and key names are what users see in that file.
        MeetingsPerPair = Config.Bind("League", "MeetingsPerPair", 2, "How many times each pair of teams meets in the regular season. Takes effect from the next season.");
        Playoffs = Config.Bind("League", "Playoffs", PlayoffFormat.SemisAndFinal, "SemisAndFinal (top four play the District Series, then the winners meet in the Starch Series) or FinalOnly (the top two go straight to the Starch Series).");
        TieBreak = Config.Bind("League", "PlayoffTieBreak", PlayoffTieBreak.Replay, "A drawn playoff match is replayed at the next first lob (Replay), or the higher seed goes through (HigherSeed).");
        ReservesPerTeam = Config.Bind("League", "ReservesPerTeam", 2, "Unvoiced reserves per team. Takes effect in new leagues.");
        EventsPerRound = Config.Bind("League", "EventsPerRound", 1f, "Average number of league news events (injuries, suspensions, stories) after each round.");
        KickoffTimes = Config.Bind("Schedule", "KickoffTimes", "02:00,06:00,10:00,14:00,18:00,22:00", "First-lob times (when matches start), 24-hour clock, comma-separated.");
        DebugKey = Config.Bind("Debug", "DumpKey", KeyCode.F9, "Writes the standings, the next fixtures and the latest news to BepInEx/GarroNex.log.");
        VerboseLog = Config.Bind("Debug", "VerboseLog", false, "Log every steered broadcast step.");
        AnimatedAds = Config.Bind("LeagueNet", "AnimatedAds", true,
            "Flashing borders and blinking text in LeagueNet's ads. Turn this off if flashing images bother you (photosensitivity).");
        AdSeconds = Config.Bind("LeagueNet", "AdSeconds", 8f,
            "How long each LeagueNet ad stays up before the next one, in real seconds. The ad copy is in BepInEx/config/garronex.ads.txt.");
        TextWeight = Config.Bind("LeagueNet", "TextWeight", 0.12f,
            "Has no effect with the game's current pixel font. Extra stroke thickness for LeagueNet's small text, 0 to 0.4 (0 = the font as it is). Raise it if small text breaks up on the cruncher screen; lower it if letters look blobby. Takes effect the next time the app is opened.");
        TextSmoothing = Config.Bind("LeagueNet", "TextSmoothing", Ui.TextSmoothing.Smooth,
            "The cruncher's pixel font breaks up at some viewing distances (letters lose strokes). Smooth draws LeagueNet's text with a smoothed copy of the font: a little soft, but even. SmoothMip also helps when the screen is small in view, but may show specks between letters. Off is the game's own look. Only LeagueNet is affected. Takes effect the next time the app is opened.");
        LiveAudio = Config.Bind("LeagueNet", "LiveAudio", true,
            "Play the match commentary from the cruncher while LeagueNet is open (any page) and a match is on. The SOUND button at the top of LeagueNet changes this too.");
        FavouriteTeam = Config.Bind("LeagueNet", "FavouriteTeam", -1,
            "Your team (0 Bloodhounds, 1 Proteans, 2 Woodpeckers, 3 Blues, 4 Sugarbirds; -1 none). LeagueNet takes its colours. Set from the TEAMS page.");

        BettingEnabled = Config.Bind("Betting", "Enabled", true,
            "The Starch Sportsbook on LeagueNet's BETS tab: moneylines, spreads, totals and parlays on league matches.");
        PlayerEdge = Config.Bind("Betting", "PlayerEdge", 0.05f,
            "How generous the book is. Prices are the fair odds (from simulating the match) improved by this much, so 0.05 means a bet returns 5% more than it costs on average, per leg. 0 is a fair book; a negative value gives the house an edge, as in real life. Range -0.2 to 0.25.");
        MinStake = Config.Bind("Betting", "MinStake", 10, "Smallest stake, in crows.");
        MaxStake = Config.Bind("Betting", "MaxStake", 250, "Largest stake on one bet, in crows. The book favours the player, so this is what keeps betting from being a money printer.");
        BoostSize = Config.Bind("Betting", "BoostSize", 0.25f, "The book's specials: about one match in three has one price boosted to pay this much more (0.25 = a quarter more). 0 turns specials off.");
        BetSounds = Config.Bind("Betting", "Sounds", true, "Coins when you place a bet, and a payout sound when the sportsbook shows a win.");
        MaxOpenBets = Config.Bind("Betting", "MaxOpenBets", 6, "How many unsettled bets the player can have at once.");
        FanTalk = Config.Bind("Fans", "Enabled", true, "Every citizen supports a team (or none). You can ask them who they follow, and fans standing together talk about recent results.");
        NonFanShare = Config.Bind("Fans", "NonFanShare", 0.20f, "Share of citizens who do not follow the sport (0 to 0.9). Changing it changes who supports whom.");
        FanSwing = Config.Bind("Fans", "Swing", 1.0f, "How strongly results, streaks, titles and news move people between teams (0 = fandoms never change; 2 = a fickle city).");
        DieHardShare = Config.Bind("Fans", "DieHardShare", 0.30f, "Share of fans who never change team, whatever happens (0 to 1).");
        FanTalkHours = Config.Bind("Fans", "TalkForHours", 24f, "For how many game hours after a match fans still talk about it.");
        FanTalkSeconds = Config.Bind("Fans", "SecondsBetweenTalks", 90f, "Shortest gap between two fan conversations near you, in real seconds.");
        FanTalkDistance = Config.Bind("Fans", "HearingDistance", 12f, "Fans only talk when they are within this many metres of you.");

        string logPath = System.IO.Path.Combine(Paths.BepInExRootPath, "GarroNex.log");
        try                                          // keep the log from growing forever
        {
            var old = new System.IO.FileInfo(logPath);
            // Above 2 MiB (2,097,152 bytes) the current log becomes GarroNex.prev.log, so at most
            // one older copy is kept beside the live file.
            if (old.Exists && old.Length > 2_097_152)
            {
                string keep = System.IO.Path.Combine(Paths.BepInExRootPath, "GarroNex.prev.log");
                // File.Move throws when the destination exists, so the older copy is deleted
                // first.
                if (System.IO.File.Exists(keep)) System.IO.File.Delete(keep);
                System.IO.File.Move(logPath, keep);
            }
        }
        catch { }
        // Opened whether or not the rotation succeeded; append mode keeps earlier sessions' lines.
        // If this constructor throws, Load stops here and none of the hooks below are installed.
        _file = new System.IO.StreamWriter(logPath, true, System.Text.Encoding.UTF8) { AutoFlush = true };
        // A blank line and a rule separate this session from the previous one in the appended
        // file.
        _file.WriteLine();
        _file.WriteLine("================================================================");
        Out($"GarroNex {Version} loaded at {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        LeagueHost.Hook();
        Fans.Register();

        // One Harmony instance, named by the plugin Guid, applies every patch.
        var h = new Harmony(Guid);
        // ProcessTelevisionBroadcast is wrapped by both a prefix and a postfix in Director, while
        // ProcessDynamicShow gets only a prefix and GetEvent only a postfix.
        h.Patch(AccessTools.Method(typeof(SessionData.TelevisionChannel), nameof(SessionData.TelevisionChannel.ProcessTelevisionBroadcast)),
                prefix: new HarmonyMethod(typeof(Director), nameof(Director.BroadcastPrefix)),
                postfix: new HarmonyMethod(typeof(Director), nameof(Director.BroadcastPostfix)));
        h.Patch(AccessTools.Method(typeof(SessionData.TelevisionChannel), nameof(SessionData.TelevisionChannel.ProcessDynamicShow)),
                prefix: new HarmonyMethod(typeof(Director), nameof(Director.DynamicShowPrefix)));
        h.Patch(AccessTools.Method(typeof(SessionData.TelevisionChannel), nameof(SessionData.TelevisionChannel.GetEvent)),
                postfix: new HarmonyMethod(typeof(Director), nameof(Director.GetEventPostfix)));

        // Must come before any AddComponent<LeagueNetApp>, which AppInstaller.Install makes once
        // the main menu starts. Il2CppInterop cannot attach a managed MonoBehaviour type that was
        // never registered.
        ClassInjector.RegisterTypeInIl2Cpp<SyleRa.App.LeagueNetApp>();
        h.Patch(AccessTools.Method(typeof(MainMenuController), nameof(MainMenuController.Start)),
                prefix: new HarmonyMethod(typeof(AppInstaller), nameof(AppInstaller.MainMenuStartPrefix)));
        // Runs before every desktop app's OnSetup, so the app label is re-applied each time a
        // desktop is set up.
        h.Patch(AccessTools.Method(typeof(DesktopApp), nameof(DesktopApp.OnSetup)),
                prefix: new HarmonyMethod(typeof(AppInstaller), nameof(AppInstaller.DesktopOnSetupPrefix)));

        // Attached through BasePlugin.AddComponent, so its Update runs every frame from here on.
        AddComponent<Ticker>();
    }

    /// <summary>
    /// Builds a new LeagueConfig on each call with lower bounds: meetings and reserves at least 1,
    /// events per round at least 0. For example, MeetingsPerPair = 0 in the file gives 1. The
    /// playoff format and tie-break pass through unchanged.
    /// </summary>
    internal static LeagueConfig LeagueConfigFromSettings() => new LeagueConfig
    {
        MeetingsPerPair = System.Math.Max(1, MeetingsPerPair.Value),
        Playoffs = Playoffs.Value,
        TieBreak = TieBreak.Value,
        ReservesPerTeam = System.Math.Max(1, ReservesPerTeam.Value),
        EventsPerRound = System.Math.Max(0, EventsPerRound.Value),
    };

    #region Logging
    /// <summary>
    /// Writes to GarroNex.log with a time prefix and to the BepInEx log. Failures while building
    /// the prefix or writing the file are swallowed, so logging itself never throws.
    /// </summary>
    internal static void Out(string msg)
    {
        // Any failure reading SessionData or the clocks sets where to "--", and the message is
        // still written.
        string where;
        try
        {
            // Example prefix: realtime 123.4 s, gameTime 50.5 and decimalClock 2.5 give "  123.4s
            // day 2 02:30", with the seconds padded to seven characters.
            var sd = SessionData.Instance;
            where = sd != null ? $"{UnityEngine.Time.realtimeSinceStartup,7:0.0}s day {System.Math.Floor(sd.gameTime / 24f)} {Clock(sd.decimalClock)}"
                               : $"{UnityEngine.Time.realtimeSinceStartup,7:0.0}s";
        }
        catch { where = "--"; }
        try { _file?.WriteLine("[" + where + "] " + msg); } catch { }
        // LogSource is null until Load assigns it.
        LogSource?.LogInfo(msg);
    }

    /// <summary>
    /// Formats fractional hours as HH:MM on a 24-hour clock. Negative input wraps: -1.5 becomes
    /// 22.5 and prints 22:30.
    /// </summary>
    internal static string Clock(float hours)
    {
        // Wrap into 0..24.
        hours = ((hours % 24f) + 24f) % 24f;
        int h = (int)hours, m = (int)System.Math.Round((hours - h) * 60f);
        // Minute rounding can reach 60: 13.999 gives 13 and 60, which carries to 14:00, and 23.999
        // wraps to 00:00.
        if (m == 60) { h = (h + 1) % 24; m = 0; }
        return $"{h:00}:{m:00}";
    }
    #endregion
}

public class Ticker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this IntPtr constructor to wrap the native object of an injected
    /// MonoBehaviour.
    /// </summary>
    public Ticker(System.IntPtr ptr) : base(ptr) { }
    void Update()
    {
        // Any exception from the ticks is written to GarroNex.log. A throw in LeagueHost.Tick
        // skips Director and Fans for that frame only.
        try
        {
            // The dump key has its own try, so a failing dump neither stops the ticks that follow
            // nor reaches the outer log.
            try { if (Input.GetKeyDown(Plugin.DebugKey.Value)) LeagueHost.Dump(); } catch { }
            LeagueHost.Tick();
            Director.TickCruncherSound();
            Fans.Tick();
        }
        catch (System.Exception e) { Plugin.Out("!! tick: " + e); }
    }
}
