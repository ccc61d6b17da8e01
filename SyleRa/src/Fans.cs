/*
 * Assigns citizens to league teams through Fandom, using a key derived from the city seed and the
 * clamped fan settings, and turns that into city-wide shares and share changes through cached head
 * counts. It also registers a dialogue question whose answer is built for the citizen that
 * AskLogic last recorded. Tick, called repeatedly, drives ambient talk: Look picks a speaker and
 * listener near the player, the first line is spoken at once, and the reply is held in static
 * fields until Tick delivers it 3.5 seconds later. All state is static and shared between these
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarroNex.Sim;
using GarroNex.Sim.League;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using UnityEngine;

namespace SyleRa;

/// <summary>
/// Which team each citizen supports, what they answer when asked, and the
/// remarks fans nearby trade about their teams' latest results.
/// </summary>
internal static class Fans
{
    /// <summary>
    /// The seed and the key derived from it are cached together; a seed change also clears _counts
    /// so Share recounts.
    /// </summary>
    static string _citySeed;
    static ulong _cityKey;
    /// <summary>
    /// Six head-count slots: a team's own index, with slot 5 holding citizens whose team came back
    /// negative.
    /// </summary>
    static int[] _counts;
    static int _counted;
    /// <summary>
    /// Cache keys for the past and current head counts; any difference in the key string forces a
    /// full recount of the directory.
    /// </summary>
    static string _thenKey;
    static string _nowKey;
    static int[] _thenCounts;
    /// <summary>
    /// Set by AskLogic whenever the dialogue is checked or run, and read later by Answer.
    /// </summary>
    static Citizen _asked;
    static float _nextLook;
    static float _nextTalk;
    /// <summary>
    /// A reply waiting to be spoken; _replyAt of -1 means none is scheduled.
    /// </summary>
    static Citizen _replier;
    static string _reply;
    static LeagueEngine _engine;
    static float _replyAt = -1f;
    /// <summary>
    /// Holds "lowID-highID-fixtureId" strings, so a given pair talks about a given fixture only
    /// once per engine.
    /// </summary>
    static readonly HashSet<string> _said = new();
    /// <summary>
    /// Maps humanID to the Time.time of their last exchange, for a 120 second cooldown.
    /// </summary>
    static readonly Dictionary<int, float> _lastSpoke = new();

    static ulong CityKey()
    {
        // A seed that cannot be read falls back to the empty string rather than throwing.
        string seed = "";
        try { seed = CityData.Instance?.seed ?? ""; }
        catch { }

        if (seed != _citySeed)
        {
            _citySeed = seed;
            _cityKey = Fandom.CityKey(seed);
            _counts = null;
        }
        return _cityKey;
    }

    /// <summary>
    /// Settings are clamped before use, so a NonFanShare of 0.95 acts as 0.9.
    /// </summary>
    static double NeutralShare => Math.Clamp(Plugin.NonFanShare.Value, 0f, 0.9f);
    static double Swing => Math.Clamp(Plugin.FanSwing.Value, 0f, 5f);
    static double DieHards => Math.Clamp(Plugin.DieHardShare.Value, 0f, 1f);
    static double[] Stock => LeagueHost.Engine?.State.Stock;

    /// <summary>
    /// A null human gets -1, the same sentinel the counts treat as no team.
    /// </summary>
    internal static int TeamOf(Human h)
    {
        if (h == null) return -1;
        return Fandom.TeamOf(CityKey(), h.humanID, NeutralShare, Stock, Swing, DieHards);
    }

    internal static bool IsDieHard(Human h)
        => h != null && Fandom.IsDieHard(CityKey(), h.humanID, NeutralShare, DieHards);

    /// <summary>
    /// How many points of the city a team has gained or lost since the last
    /// recorded standing.
    /// </summary>
    internal static int ShareChange(int team)
    {
        try
        {
            LeagueEngine engine = LeagueHost.Engine;
            var directory = CityData.Instance?.citizenDirectory;
            if (engine == null || directory == null || directory.Count == 0 || engine.State.StockHistory.Count == 0)
                return 0;

            // The latest StockHistory entry is the standing the change is measured against.
            double[] then = engine.State.StockHistory[engine.State.StockHistory.Count - 1].Stock;
            // Stock values are rounded to two decimals in the key, so shifts smaller than that
            // reuse the cached counts.
            string key = _citySeed + "|" + directory.Count + "|"
                + string.Join(",", then.Select(x => x.ToString("0.00")))
                + "|" + Swing + "|" + DieHards + "|" + NeutralShare;

            if (key != _thenKey)
            {
                _thenKey = key;
                _thenCounts = new int[6];
                ulong cityKey = CityKey();
                for (int i = 0; i < directory.Count; i++)
                {
                    Citizen citizen = directory[i];
                    if (citizen == null) continue;
                    int t = Fandom.TeamOf(cityKey, citizen.humanID, NeutralShare, then, Swing, DieHards);
                    _thenCounts[t < 0 ? 5 : t]++;
                }
            }

            // Worked example: a share of 0.234 rounds to 23 points, 180 of 1000 fans earlier gives
            // 18, so the result is 5; an unknown share or any exception gives 0.
            float now = Share(team);
            return now < 0f
                ? 0
                : Mathf.RoundToInt(now * 100f) - Mathf.RoundToInt(100f * _thenCounts[team] / directory.Count);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>The fraction of the city behind a team, or -1 when unknown.</summary>
    internal static float Share(int team)
    {
        try
        {
            var directory = CityData.Instance?.citizenDirectory;
            if (directory == null || directory.Count == 0)
                return -1f;

            // CityKey runs before the cache check, since a new seed clears _counts there and only
            // that triggers the recount below; the key string itself omits the seed.
            ulong cityKey = CityKey();
            double[] stock = Stock;
            string key = (stock == null ? "" : string.Join(",", stock.Select(x => x.ToString("0.00"))))
                + "|" + Swing + "|" + DieHards + "|" + NeutralShare;

            // Recounts when there are no counts yet, the directory size changed, or stock or
            // settings changed.
            if (_counts == null || _counted != directory.Count || key != _nowKey)
            {
                _nowKey = key;
                _counts = new int[6];
                _counted = directory.Count;
                for (int i = 0; i < directory.Count; i++)
                {
                    Citizen citizen = directory[i];
                    if (citizen == null) continue;
                    int t = Fandom.TeamOf(cityKey, citizen.humanID, NeutralShare, stock, Swing, DieHards);
                    _counts[t < 0 ? 5 : t]++;
                }
            }
            // For example 250 backers out of 1000 counted citizens returns 0.25.
            return _counted == 0 ? -1f : (float)_counts[team] / _counted;
        }
        catch
        {
            return -1f;
        }
    }

    /// <summary>
    /// Start of the window, in game time, for results counted as recent; the window is at least one
    /// hour even if the setting is lower.
    /// </summary>
    static double Since
        => (SessionData.Instance?.gameTime ?? 0f) - Math.Max(1f, Plugin.FanTalkHours.Value);

    /// <summary>What the asked citizen says when asked whom they follow.</summary>
    static string Answer()
    {
        try
        {
            LeagueEngine engine = LeagueHost.Engine;
            Citizen asked = _asked;
            if (engine == null || asked == null)
                return "I don't follow it.";

            int team = TeamOf(asked);
            Fixture last = team >= 0 ? Fandom.LastResult(engine.State, team, Since) : null;
            bool dieHard = IsDieHard(asked);
            // Die-hards never report a former team; others may, as computed from the engine state.
            int formerTeam = dieHard
                ? -1
                : Fandom.FormerTeam(CityKey(), asked.humanID, NeutralShare, engine.State, Swing, DieHards);
            string reply = Fandom.Answer(team, last, Plugin.FavouriteTeam.Value,
                CityKey() ^ (uint)asked.humanID, dieHard, formerTeam);

            if (Plugin.VerboseLog.Value)
                Plugin.Out($"[fans] asked {asked.GetCitizenName()} ({(team < 0 ? "no team" : Roster.ShortNames[team])}): {reply}");
            return reply;
        }
        catch (Exception fault)
        {
            Plugin.Out("!! fan answer: " + fault.Message);
            return "I don't follow it.";
        }
    }

    internal static void Register()
    {
        try
        {
            // AskLogic decides when the question appears and records the citizen, and Answer reads
            // that citizen when the response is produced.
            Lib.Dialogs.Builder("garronex_who_do_you_follow")
                .SetText("Who do you follow in GarroNex?")
                .SetDialogLogic(new AskLogic())
                .AddResponse(Answer, true, false)
                .CreateAndRegister();
        }
        catch (Exception fault)
        {
            Plugin.Out("!! could not add the fan dialogue: " + fault.Message);
        }
    }

    /// <summary>Whether a citizen is free to chat.</summary>
    static bool Free(Citizen c)
    {
        // Anyone busy, asleep, stunned, dead or already talking is excluded, as is the player.
        if (c == null || c.isPlayer || c.isDead || c.isAsleep || c.isStunned || c.isSpeaking || c.inConversation)
            return false;

        NewAIController ai = c.ai;
        if (ai != null && (ai.inCombat || ai.persuit))
            return false;
        return true;
    }

    internal static void Tick()
    {
        LeagueEngine engine = LeagueHost.Engine;
        SessionData session = SessionData.Instance;
        if (engine == null || session == null || !session.startedGame || !Plugin.FanTalk.Value || Time.timeScale <= 0f)
            return;

        // A new engine starts with fresh pair memory and cooldowns and drops any pending reply.
        if (engine != _engine)
        {
            _engine = engine;
            _said.Clear();
            _lastSpoke.Clear();
            _replier = null;
            _replyAt = -1f;
        }

        float now = Time.time;
        // The replier is cleared before speaking, so a failed or skipped reply is never retried; a
        // replier no longer free stays silent.
        if (_replier != null && now >= _replyAt)
        {
            Citizen replier = _replier;
            _replier = null;
            try
            {
                if (Free(replier))
                    Lib.Dialogs.Speak(replier, _reply, false);
            }
            catch (Exception fault)
            {
                Plugin.Out("!! fan reply: " + fault.Message);
            }
        }

        // No new search while a reply is pending or during the cooldown between exchanges.
        if (now < _nextLook || now < _nextTalk || _replier != null)
            return;

        // Searches run at most every 5 seconds, backing off to 60 seconds after an error.
        _nextLook = now + 5f;
        try
        {
            Look(engine, now);
        }
        catch (Exception fault)
        {
            Plugin.Out("!! fan talk: " + fault.Message);
            _nextLook = now + 60f;
        }
    }

    /// <summary>
    /// Finds two free fans close to the player and to each other, and lets the
    /// one with the liveliest remark on a recent result start the exchange.
    /// </summary>
    static void Look(LeagueEngine engine, float now)
    {
        Player player = Player.Instance;
        var directory = CityData.Instance?.citizenDirectory;
        if (player == null || directory == null)
            return;

        double since = Since;
        // Nothing happens unless some fixture was played within the window.
        if (!engine.State.Fixtures.Any(f => f.Played && f.PlayedAt >= since))
            return;

        Vector3 origin = player.transform.position;
        // The search radius is never below 3 units.
        float reach = Mathf.Max(3f, Plugin.FanTalkDistance.Value);
        var near = new List<(Citizen Who, Vector3 At, int Team)>();

        for (int i = 0; i < directory.Count; i++)
        {
            Citizen citizen = directory[i];
            if (citizen == null) continue;

            Vector3 at = citizen.transform.position;
            if ((at - origin).sqrMagnitude > reach * reach || !Free(citizen)) continue;
            if (_lastSpoke.TryGetValue(citizen.humanID, out float spoke) && now - spoke < 120f) continue;

            near.Add((citizen, at, TeamOf(citizen)));
        }

        if (near.Count < 2)
            return;

        ulong cityKey = CityKey();
        int best = 0;
        (Citizen First, Citizen Second, string Line, string Reply, string Said) pick = default;
        int weight = 0;

        foreach (var speaker in near)
        {
            // Only a fan with a team and a recent result can open; the listener may support any
            // team or none.
            if (speaker.Team < 0) continue;

            Fixture last = Fandom.LastResult(engine.State, speaker.Team, since);
            if (last == null) continue;

            foreach (var listener in near)
            {
                if (listener.Who.humanID == speaker.Who.humanID) continue;
                // Pairs must stand within 4 units (16 squared) of each other, within 1.5
                // vertically, and share a room when both rooms are known.
                if ((speaker.At - listener.At).sqrMagnitude > 16f || Mathf.Abs(speaker.At.y - listener.At.y) > 1.5f) continue;
                if (speaker.Who.currentRoom != null && listener.Who.currentRoom != null
                    && speaker.Who.currentRoom.roomID != listener.Who.currentRoom.roomID) continue;

                // Lower ID first, so the key matches whichever of the two speaks.
                string said = $"{Math.Min(speaker.Who.humanID, listener.Who.humanID)}-{Math.Max(speaker.Who.humanID, listener.Who.humanID)}-{last.Id}";
                if (_said.Contains(said)) continue;

                (string, string)? lines = Fandom.Exchange(last, speaker.Team, listener.Team,
                    cityKey ^ (uint)(speaker.Who.humanID * 31 + listener.Who.humanID), ref weight);
                if (lines.HasValue && weight > best)
                {
                    best = weight;
                    pick = (speaker.Who, listener.Who, lines.Value.Item1, lines.Value.Item2, said);
                }
            }
        }

        // A best of zero means no pair produced a weighted exchange.
        if (best == 0)
            return;

        // The opener speaks now; Tick delivers the reply after 3.5 seconds, both citizens enter
        // cooldown, and the next exchange waits at least 10 seconds.
        Lib.Dialogs.Speak(pick.First, pick.Line, false);
        _replier = pick.Second;
        _reply = pick.Reply;
        _replyAt = now + 3.5f;
        _said.Add(pick.Said);
        _lastSpoke[pick.First.humanID] = now;
        _lastSpoke[pick.Second.humanID] = now;
        _nextTalk = now + Mathf.Max(10f, Plugin.FanTalkSeconds.Value);
        Plugin.Out($"[fans] {pick.First.GetCitizenName()}: \"{pick.Line}\"  {pick.Second.GetCitizenName()}: \"{pick.Reply}\"");
    }

    /// <summary>Offers the question to any citizen while the league runs, and remembers who was asked.</summary>
    sealed class AskLogic : IDialogLogic
    {
        /// <summary>
        /// Checking visibility also records the citizen, so Answer has someone even before the
        /// dialogue is executed.
        /// </summary>
        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            try
            {
                if (!Plugin.FanTalk.Value || LeagueHost.Engine == null || saysTo == null || saysTo.isPlayer)
                    return false;
                _asked = saysTo;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
            NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
            if (saysTo != null)
                _asked = saysTo;
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
            EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        {
            if (saysTo != null)
                _asked = saysTo;
            // The question always succeeds, regardless of the citizen.
            return DialogController.ForceSuccess.success;
        }
    }
}
