using System.Reflection;
using GarroNex.Sim;
using GarroNex.Sim.League;
using Il2CppInterop.Runtime.Injection;

namespace SyleRa;

internal sealed class LiveMatch
{
    public LeagueEngine Engine = null!;
    public MatchSetup Setup = null!;
    public BroadcastPlan Plan = null!;
    public float SlotTime;
    public Daypart Daypart;
    public Weather Weather;
    public bool Started;
    public bool Committed;
    public int Steered;
    public int StallCount;
    /// <summary>
    /// Starting at -1 differs from the first cursor (0), so the first event resets the stall count
    /// instead of counting a stall.
    /// </summary>
    public int LastCursor = -1;
}

// The broadcast is conducted, not followed: the show's dynamic clips are steered step by step so the
// commentary matches a result that is simulated before the show goes on air.
//   - the engine is committed exactly once, whatever forces the show to end first
//   - the pool clips are shared preset assets: their chance is set per step and restored when the match ends
//   - both hook methods run every tick: nothing expensive, nothing that throws
internal static class Director
{
    private const string ChannelName = "FilmNoirChannel";
    private const string ShowName = "GarroNex";

    internal static LiveMatch? Live;

    /// <summary>
    /// Keyed by clip index in _show, holding the chance before any override.
    /// </summary>
    private static readonly Dictionary<int, float> _originalChance = new();
    private static readonly Dictionary<string, BroadcastPreset.DynamicClipEvent> _pinned = new();
    private static BroadcastPreset? _show;

    private static SessionData.TelevisionChannel? FindChannel()
    {
        var channels = SessionData.Instance?.televisionChannels;
        if (channels == null) return null;
        for (int i = 0; i < channels.Count; i++)
        {
            var ch = channels[i];
            if (ch?.currentBroadcastSchedule != null && ch.currentBroadcastSchedule.presetName == ChannelName)
                return ch;
        }
        return null;
    }

    private static bool IsOurs(SessionData.TelevisionChannel ch) =>
        ch?.currentBroadcastSchedule != null && ch.currentBroadcastSchedule.presetName == ChannelName;

    private static int ShowIndex(SessionData.TelevisionChannel ch)
    {
        var broadcasts = ch.currentBroadcastSchedule.broadcasts;
        for (int i = 0; i < broadcasts.Count; i++)
            if (broadcasts[i] != null && broadcasts[i].name == ShowName) return i;
        return -1;
    }

    internal static bool CanBroadcast()
    {
        var ch = FindChannel();
        return ch != null && ShowIndex(ch) >= 0;
    }

    internal static void Start(LeagueEngine engine, float slot, SessionData sd)
    {
        // Callers must have seen CanBroadcast return true. Otherwise ch is null or idx is -1.
        var ch = FindChannel()!;
        int idx = ShowIndex(ch);

        var setup = engine.Prepare(engine.Next());
        // This is the clock reading at the slot time: the current decimal clock wound back by the
        // game time that has passed since the slot.
        var slotClock = sd.decimalClock - (sd.gameTime - slot);
        // C# % keeps the sign of the dividend, so a single % 24 could leave a negative hour.
        // Adding 24 and taking % 24 again puts any value in [0, 24). For example, -3 gives -3 + 24
        // = 21, and 25 gives 1.
        float clock = ((slotClock % 24f) + 24f) % 24f;
        Daypart day = clock >= 17f ? Daypart.Evening
            : clock < 6f ? Daypart.Night : Daypart.Day;
        Weather weather = sd.currentFog > 0.35f ? Weather.Fog
            : sd.currentSnow > 0.35f ? Weather.Snow
            : sd.currentRain > 0.35f ? Weather.Rain : Weather.Clear;
        var calls = Commentary.Narrate(setup.Result, setup.Facts, weather, setup.Fixture.MatchSeed, day);
        Live = new LiveMatch
        {
            Engine = engine, Setup = setup,
            Plan = new BroadcastPlan(calls),
            SlotTime = slot, Daypart = day, Weather = weather
        };
        // The preset is kept so RestoreChances can reach its clips after the channel has moved on.
        _show = ch.currentBroadcastSchedule.broadcasts[idx];

        // Prearm the slot one BEFORE ours, so the scheduler's next advance lands on us.
        int n = ch.currentBroadcastSchedule.broadcasts.Count;
        // The wrap keeps the index valid when our show is first. With idx = 0 and n = 5, the
        // scheduler is parked on 4.
        ch.currentScheduleIndex = (idx - 1 + n) % n;
        ResetShow(ch);   // clean slate: shows read whatever state the last run left

        Plugin.Out($"FIRST LOB {Plugin.Clock(clock)}: {LeagueHost.Describe(setup)} [result is pre-simulated]; " +
                   $"{day}, {weather}; {calls.Count} lines planned");
    }

    private static void ResetShow(SessionData.TelevisionChannel ch)
    {
        ch.currentShow = null;
        ch.dynamicShowActive = false;
        ch.clipIndex = 0;
        ch.currentDynamicClip = null;
        ch.currentDynamicEvent = null;
        ch.currentDynamicAudio = null;
        ch.appliedParameters?.Clear();
    }

    // Commit exactly once, only after the result is in.
    private static void Finish(string how)
    {
        var live = Live!;
        // Live is cleared before anything else. Hook calls made during the cleanup then see no
        // match, and Finish cannot run twice for the same match.
        Live = null;
        StopCruncherSound();
        RestoreChances();
        // The original chances are still restored and the sound stopped, but the old setup is not
        // committed into an engine that has since been replaced.
        if (!ReferenceEquals(live.Engine, LeagueHost.Engine)) return;   // engine restarted mid-match
        // CommitNow may already have committed this match. The Committed flag keeps the commit to
        // exactly one.
        if (!live.Committed) live.Engine.Commit(live.Setup);
        string warn = live.Plan.Warnings.Count > 0
            ? $"; {live.Plan.Warnings.Count} warning(s): {string.Join(" | ", live.Plan.Warnings.Take(3))}" : "";
        Plugin.Out($"FULL TIME ({how}): {LeagueHost.Describe(live.Setup)}; " +
                   $"{live.Plan.Cursor}/{live.Plan.Calls.Count} planned lines played, {live.Steered} steps steered{warn}");
    }

    // Commit the fixture result the instant it is known.
    internal static void CommitNow()
    {
        var live = Live;
        if (live == null || live.Committed || !ReferenceEquals(live.Engine, LeagueHost.Engine)) return;
        live.Engine.Commit(live.Setup);
        live.Committed = true;
    }

    // The show could not be put on air. Back out without committing: the fixture is played
    // at a later first lob.
    internal static void Abort(string why)
    {
        if (Live == null) return;
        Plugin.Out($"Broadcast dropped ({why}); the fixture will be played at a later first lob.");
        Live = null;
        StopCruncherSound();
        RestoreChances();
    }

    internal static void SkipToEnd(string why)
    {
        var live = Live;
        if (live == null) return;

        var ch = FindChannel();
        if (!live.Started || ch == null || ch.currentShow == null || ch.currentShow.name != ShowName)
        {
            Plugin.Out($"Match resolved before it went on air ({why}).");
            if (ch != null && !live.Started)
            {   // never put on air: point the scheduler at our slot instead of the one before it.
                int n = ch.currentBroadcastSchedule.broadcasts.Count;
                ch.currentScheduleIndex = ShowIndex(ch) % n;
            }
            Finish("skipped");
            return;
        }
        // When no line remains or the plan is already at the ending clips, there is nothing left
        // to skip.
        if (live.Plan.Peek == null || live.Plan.Peek.Step >= 35) return;
        // Write the result params the remaining lines read ourselves, then jump to the ending clips.
        SetParam(ch, BroadcastPreset.ShowParamType.BlueSubmatch, live.Setup.Result.Score1);
        SetParam(ch, BroadcastPreset.ShowParamType.RedSubmatch, live.Setup.Result.Score2);
        SetParam(ch, BroadcastPreset.ShowParamType.ShowHasEnded, 0f);
        SetParam(ch, BroadcastPreset.ShowParamType.ReactorCritStage, 3f);
        live.Plan.SkipToEnd();
        // The result is committed here because the match is now decided. Finish later sees
        // Committed and does not commit again.
        CommitNow();
        ch.clipIndex = 35;
        // With the dynamic clip cleared, the next DynamicShowPrefix treats step 35 as a new pick
        // and applies the plan's chance to it.
        ch.currentDynamicClip = null;
        ch.currentDynamicEvent = null;
        ch.currentDynamicAudio = null;
        Plugin.Out($"Skipping to the end of the broadcast ({why}).");
    }

    // ---- hooks ------------------------------------------------------------------------------------

    // Pre-roll slot selection. currentShow == null means the channel is between shows.
    public static void BroadcastPrefix(SessionData.TelevisionChannel __instance)
    {
        // This runs every tick inside the game's update, so any exception is logged and swallowed.
        try
        {
            if (!IsOurs(__instance)) return;
            var ch = __instance;
            int idx = ShowIndex(ch);
            if (idx < 0) return;
            int n = ch.currentBroadcastSchedule.broadcasts.Count;

            if (ch.currentShow == null)
            {
                int next = (ch.currentScheduleIndex + 1) % n;
                // The slot was lost before going on air. Parking on the slot before ours again
                // lets the next advance retry.
                if (Live != null && !Live.Started)
                {   // lost the slot: re-arm the slot before ours
                    ch.currentScheduleIndex = (idx - 1 + n) % n;
                }
                else if (next == idx)
                {   // slot is prearmed so this tick promotes us
                    ch.currentScheduleIndex = next;
                }
            }
            else if (ch.currentShow.name == ShowName && Live == null)
            {   // A completed run leaves the preset at its final clip; the next pass over the slot
                // must start from the beginning.
                ResetShow(ch);
                ch.currentScheduleIndex = idx;
            }
        }
        catch (Exception ex) { Plugin.Out("!! BroadcastPrefix: " + ex.Message); }
    }

    // Starts the match when our show comes on, finishes it when another broadcast replaces us.
    public static void BroadcastPostfix(SessionData.TelevisionChannel __instance)
    {
        try
        {
            if (Live == null || !IsOurs(__instance)) return;
            var ch = __instance;
            bool isOurShow = ch.currentShow != null && ch.currentShow.name == ShowName;
            if (!Live.Started && isOurShow) EnsureStarted(ch);
            else if (Live.Started && !isOurShow) Finish("broadcast ended");
        }
        catch (Exception ex) { Plugin.Out("!! BroadcastPostfix: " + ex.Message); }
    }

    private static void EnsureStarted(SessionData.TelevisionChannel ch)
    {
        if (Live == null || Live.Started || ch.currentShow == null || ch.currentShow.name != ShowName)
            return;
        Live.Started = true;
        Plugin.Out("On air.");
    }

    // Conductor: once per step. Set the realized chance of the clip about to be picked.
    public static void DynamicShowPrefix(SessionData.TelevisionChannel __instance)
    {
        try
        {
            if (Live == null || !IsOurs(__instance)) return;
            EnsureStarted(__instance);
            // EnsureStarted flips Started only once our show is current. Until then no step is
            // touched.
            if (!Live.Started) return;                                  // not on air yet
            if (__instance.currentShow == null || __instance.currentShow.name != ShowName
                || __instance.currentDynamicClip != null) return;       // clip already chosen
            int i = __instance.clipIndex;
            var clips = __instance.currentShow.dynamicClips;
            if (i < 0 || i >= clips.Count) return;

            var clip = clips[i];
            // Only the first value seen is recorded per clip index. A chance this code wrote on an
            // earlier step must never be mistaken for the preset's own value.
            if (!_originalChance.ContainsKey(i)) _originalChance[i] = clip.chance;
            // With no override for this step, the clip gets its recorded original back, not
            // whatever the last step left.
            clip.chance = Live.Plan.ChanceOverride(i) ?? _originalChance[i];
        }
        catch (Exception ex) { Plugin.Out("!! DynamicShowPrefix: " + ex.Message); }
    }

    // Replaces the game's event pick with the planned line.
    public static void GetEventPostfix(SessionData.TelevisionChannel __instance,
                                       ref BroadcastPreset.DynamicClipEvent? __result)
    {
        try
        {
            if (Live == null || !IsOurs(__instance)) return;
            EnsureStarted(__instance);
            if (!Live.Started) return;
            if (__instance.currentShow == null || __instance.currentShow.name != ShowName) return;
            var clip = __instance.currentDynamicClip;
            if (clip == null) return;
            int i = __instance.clipIndex;

            string vanillaPick = __result?.name ?? "<none>";
            // A call that arrives with the plan cursor unchanged counts as a stall. Any progress
            // resets the count to zero.
            if (Live.Plan.Cursor == Live.LastCursor)
            {                                                        // same line asked for repeatedly
                // The == tests fire once each as StallCount climbs. At 80 it jumps to the result,
                // and at 200 it gives up on the show.
                if (++Live.StallCount == 80)
                {
                    Plugin.Out($"!! the broadcast stopped following the plan at #{i} " +
                               $"(plan expects #{Live.Plan.Peek?.Step}); skipping to the result");
                    SkipToEnd("stall");
                }
                else if (Live.StallCount == 200)
                {
                    Plugin.Out("!! still stalled; ending the broadcast");
                    // With currentShow cleared, the next BroadcastPostfix sees our show gone and
                    // finishes the match.
                    ResetShow(__instance);
                    return;
                }
            }
            else { Live.LastCursor = Live.Plan.Cursor; Live.StallCount = 0; }

            switch (Live.Plan.OnEvent(i, out var call))
            {
                case StepAction.Pass:
                    return;
                case StepAction.Silence:
                    __result = null;
                    if (Plugin.VerboseLog.Value) Plugin.Out($"  #{i} silent (vanilla picked {vanillaPick})");
                    return;
                case StepAction.Open:
                    // The first possible event is taken as the gate that opens the show, whatever
                    // the game picked.
                    __result = clip.possibleEvents[0];     // gate event opens the show
                    if (Plugin.VerboseLog.Value) Plugin.Out($"  #{i} gate open (vanilla picked {vanillaPick})");
                    return;
                default: break;
            }

            var view = new ClipView(clip);
            // When the call cannot be resolved, __result is left untouched, so the game's own pick
            // plays.
            if (!BroadcastPlan.Resolve(call!, view, out int idx, out string chosen, out string? why))
            {   // the call just goes unspoken here
                Plugin.Out($"!! #{i}: {why}; keeping the game's pick");
                return;
            }
            var ev = view.FindAudio(chosen);
            // Cached copies mean the same call always yields the same object. The copy has no
            // conditions and carries only the chosen line.
            __result = Pinned(clip.name, idx, clip.possibleEvents[idx], ev);
            Live.Steered++;
            if (Plugin.VerboseLog.Value)
                Plugin.Out($"  #{i} {chosen}{(call!.Note != null ? $"  ({call.Note})" : "")}");
        }
        catch (Exception ex) { Plugin.Out("!! GetEventPostfix: " + ex.Message); }
    }

    // ---- the screens ------------------------------------------------------------------------------
    // What the screens show about the match in hand: both scores, each half's final, the play the
    // show is at and how far into it - only what the commentary has already announced.
    internal sealed class LiveSnapshot
    {
        public MatchSetup Setup = null!;
        public int Half;
        public int Score1, Score2;
        public PlayRecord? LastPlay;
        public int Outs;
        public bool Final;
        public PlayRecord? Upcoming;
        // Plays already announced in the current half.
        public List<PlayRecord> Called = [];
        // Announced score per half, -1 where it has not begun.
        public int[] HalfRuns = [-1, -1, -1, -1];
    }

    internal static LiveSnapshot? Snapshot()
    {
        var live = Live;
        if (live == null) return null;
        var snap = new LiveSnapshot { Setup = live.Setup };
        var r = live.Setup.Result;
        // Halves fully run so far, counted from the lines already played.
        int half = 0, playsInHalf = 0;
        // Only lines already played count (i < Cursor), so the screens never show what the
        // commentary has not announced.
        for (int i = 0; i < live.Plan.Cursor && i < live.Plan.Calls.Count; i++)
        {
            var call = live.Plan.Calls[i];
            if (call.Step == 19) playsInHalf++;
            else if (call.Step == 24) { half++; playsInHalf = 0; }
            else if (call.Step >= 35) half = 4;
        }
        // The match is final once it is committed, the next line is an ending clip, or no line
        // remains (99).
        if (live.Committed || (live.Plan.Peek?.Step ?? 99) >= 35) half = 4;
        snap.Half = Math.Min(half, 4);
        snap.Final = half >= 4;
        for (int h = 0; h < half && h < 4; h++)
        {   // halves before the current one are over
            // Even halves score for side 1 and odd halves for side 2. Halves 0 and 2 add to
            // Score1, halves 1 and 3 to Score2.
            if (h % 2 == 0) snap.Score1 += r.Halves[h].Score; else snap.Score2 += r.Halves[h].Score;
            snap.HalfRuns[h] = r.Halves[h].Score;
        }
        if (!snap.Final && snap.Half < 4)
        {
            var plays = r.Halves[snap.Half].Plays;
            // The count is capped so a plan with more step-19 lines than recorded plays cannot
            // index past the list.
            int done = Math.Min(playsInHalf, plays.Count);
            for (int i = 0; i < done; i++) snap.Called.Add(plays[i]);
            snap.Upcoming = done < plays.Count ? plays[done] : null;
            snap.HalfRuns[snap.Half] = snap.Called.Sum(p => p.Scored.Count);
        }
        if (!snap.Final && playsInHalf > 0 && snap.Half < 4)
        {
            var plays = r.Halves[snap.Half].Plays;
            int done = Math.Min(playsInHalf, plays.Count);
            snap.LastPlay = plays[done - 1];
            int add = 0;
            for (int i = 0; i < done; i++) { add += plays[i].Scored.Count; if (plays[i].StrikerOut) snap.Outs++; }
            if (snap.Half % 2 == 0) snap.Score1 += add; else snap.Score2 += add;
        }
        return snap;
    }

    // ---- live sound at the cruncher ---------------------------------------------------------------
    private static AudioController.LoopingSoundInfo? _cruncherSound;
    private static float _cruncherSoundWanted = -10f;
    private static bool _cruncherSoundFailed;

    // Keeps a looping instance of the show's audio at the cruncher while the match is on air.
    // Nothing here may throw: a failure drops the sound for the rest of the session.
    internal static void KeepCruncherSound(Interactable cruncher)
    {
        try
        {
            if (!Plugin.LiveAudio.Value || _cruncherSoundFailed || cruncher == null) return;
            // The request time is stamped even when a loop is already on. TickCruncherSound relies
            // on this stamp to keep the loop alive.
            _cruncherSoundWanted = UnityEngine.Time.unscaledTime;
            if (_cruncherSound != null) return;                    // a loop is already on
            if (!OnAirNow(out var ch)) return;
            var ac = AudioController.Instance;
            var ev = ch!.currentShow.audioEvent;
            if (ac == null || ev == null) return;
            // A world-positioned looping instance at the cruncher, tied to the channel.
            _cruncherSound = ac.PlayWorldLooping(ev, null, cruncher.node, cruncher.wPos, null, null,
                1f, false, ch, null as InteractablePreset.IfSwitchStateSFX);
            if (_cruncherSound == null)
            {
                // The failure flag is never cleared, so no further attempt is made in this
                // session.
                _cruncherSoundFailed = true;
                Plugin.Out("!! the game would not start the match sound at the cruncher");
                return;
            }
            try { _cruncherSound.UpdateDynamicClip(); } catch { }
            Plugin.Out("Match sound on at the cruncher.");
        }
        catch (Exception ex)
        {
            _cruncherSoundFailed = true;
            _cruncherSound = null;
            Plugin.Out("!! cruncher sound: " + ex.Message + " (turned off for this session)");
        }
    }

    private static bool OnAirNow(out SessionData.TelevisionChannel? ch)
    {
        ch = null;
        if (Live == null || !Live.Started) return false;
        ch = FindChannel();
        return ch != null && ch.currentShow != null && ch.currentShow.name == ShowName;
    }

    // The loop stops once the cruncher stops asking for it or the show goes off air.
    private const float SoundHoldSeconds = 0.75f;

    internal static void TickCruncherSound()
    {
        if (_cruncherSound == null) return;
        // The loop survives only while the cruncher asked within the last 0.75 s and the show is
        // on air. A last request at t = 10.0 keeps it until about t = 10.75.
        if (UnityEngine.Time.unscaledTime - _cruncherSoundWanted < SoundHoldSeconds
            && OnAirNow(out _)) return;
        StopCruncherSound();
    }

    internal static void StopCruncherSound()
    {
        // The field is cleared first. If stopping throws, or StopSound re-enters, no stale handle
        // is left to stop twice.
        var si = _cruncherSound;
        _cruncherSound = null;
        if (si == null) return;
        try
        {
            si.isBroadcast = null;
            var ac = AudioController.Instance;
            if (ac == null) return;
            ac.StopSound(si, AudioController.StopType.Stop);
            var list = ac.loopingSounds;                           // belt and braces
            if (list != null)
                for (int i = list.Count - 1; i >= 0; i--)
                    if (list[i] != null && list[i].Pointer == si.Pointer) list.RemoveAt(i);
            Plugin.Out("Match sound off at the cruncher.");
        }
        catch (Exception ex) { Plugin.Out("!! stopping the cruncher sound: " + ex.Message); }
    }

    // A copy of the game's event that carries only the chosen line, cached per clip, event and line.
    private static BroadcastPreset.DynamicClipEvent Pinned(string clipName, int eventIndex,
        BroadcastPreset.DynamicClipEvent source, AudioEvent line)
    {
        // The key combines clip, event index and line, for example "Clip|2|LineName". The cache is
        // never cleared, so it grows with the distinct combinations used.
        string key = clipName + "|" + eventIndex + "|" + line.name;
        if (_pinned.TryGetValue(key, out var have)) return have;
        var e = new BroadcastPreset.DynamicClipEvent
        {
            name = source.name,
            conditionMode = source.conditionMode,
            OrConditions = new Il2CppSystem.Collections.Generic.List<BroadcastPreset.DynamicShowCondition>(),
            audioEvents = new Il2CppSystem.Collections.Generic.List<AudioEvent>(),
            applyParameters = source.applyParameters,
            overrideCrowdNoiseParam = source.overrideCrowdNoiseParam,
            crowdLayerVolume = source.crowdLayerVolume,
            triggerCrowdReaction = source.triggerCrowdReaction
        };
        e.audioEvents.Add(line);
        _pinned[key] = e;
        return e;
    }

    private static void SetParam(SessionData.TelevisionChannel ch,
        BroadcastPreset.ShowParamType type, float value)
    {
        var list = ch.appliedParameters;
        for (int i = 0; i < list.Count; i++)
            if (list[i].paramType == type) { list[i].value = value; return; }
        list.Add(new BroadcastPreset.DynamicShowParam(type, value));
    }

    private static void RestoreChances()
    {
        try
        {
            if (_show?.dynamicClips != null)
                foreach (var kv in _originalChance)
                    if (kv.Key < _show.dynamicClips.Count)
                        _show.dynamicClips[kv.Key].chance = kv.Value;
        }
        catch { }
        // The record is cleared even when restoring failed, so the next match records fresh
        // originals.
        _originalChance.Clear();
    }

    // Read-only adapter over a realized clip, so the pure resolver never sees a game type.
    private sealed class ClipView : IClipView
    {
        private readonly BroadcastPreset.DynamicClip _clip;
        /// <summary>
        /// Audio names are copied once at construction. EventParams builds a new list on each call.
        /// </summary>
        private readonly List<List<string>> _audio = [];

        public ClipView(BroadcastPreset.DynamicClip clip)
        {
            _clip = clip;
            for (int i = 0; i < clip.possibleEvents.Count; i++)
            {
                var names = new List<string>();
                var events = clip.possibleEvents[i].audioEvents;
                for (int k = 0; k < events.Count; k++) names.Add(events[k].name);
                _audio.Add(names);
            }
        }

        public int EventCount => _clip.possibleEvents.Count;
        public string EventName(int i) => _clip.possibleEvents[i].name;
        public IReadOnlyList<string> EventAudio(int i) => _audio[i];
        public IReadOnlyList<(string ParamName, float Value)> EventParams(int i)
        {
            var list = _clip.possibleEvents[i].applyParameters;
            var have = new List<(string, float)>(list.Count);
            for (int k = 0; k < list.Count; k++)
                have.Add((list[k].paramType.ToString(), list[k].value));
            return have;
        }
        public AudioEvent? FindAudio(string name)
        {
            foreach (var evt in _clip.possibleEvents)
                foreach (var a in evt.audioEvents)
                    if (a.name == name) return a;
            return null;
        }
    }
}
