using System;
using System.Collections.Generic;
using System.Linq;

namespace GarroNex.Sim;

/// <summary>
/// What the announcement clip will say, planned before it is generated so the game can be steered
/// to match it.
/// </summary>
public sealed class BroadcastPlan
{
    /// <summary>
    /// The calls of the announcement, in the order they are spoken.
    /// </summary>
    public readonly List<Call> Calls;

    /// <summary>
    /// Calls the game fired that the plan had nothing for, with what it expected instead.
    /// </summary>
    public readonly List<string> Warnings = new();

    public BroadcastPlan(List<Call> calls) => Calls = calls;

    /// <summary>Index of the call <see cref="OnEvent"/> will take next.</summary>
    public int Cursor { get; private set; }

    /// <summary>The call the next event should be, if there still is one.</summary>
    public Call? Peek => Cursor < Calls.Count ? Calls[Cursor] : null;

    /// <summary>True once every event of the plan has played.</summary>
    public bool Finished => Cursor >= Calls.Count;

    /// <summary>
    /// For an optional step, a chance of 1 when the plan calls for it next and 0 otherwise;
    /// null for any other step.
    /// </summary>
    public float? ChanceOverride(int step)
    {
        // For optional steps the chance is forced, so the game fires them exactly when the plan
        // needs them. Past the end of the plan, Peek is null and the chance is 0.
        if (!OptionalSteps.Contains(step)) return null;
        return Peek?.Step == step ? 1f : 0f;
    }

    /// <summary>
    /// Decides what the game does at a step, handing out the planned call when one is played.
    /// </summary>
    public StepAction OnEvent(int step, out Call? call)
    {
        call = null;
        // Logic steps return before any other check and never move the cursor, so they cannot
        // desync the plan or add a warning.
        if (LogicSteps.Contains(step)) return StepAction.Pass;

        // A gate never takes a call itself. It opens only when the next planned call is its mapped
        // step, so step 22 opens only if #24 is next.
        if (Gates.TryGetValue(step, out int gated))
            return Peek?.Step == gated ? StepAction.Open : StepAction.Silence;

        // An exact match is tried before MaySkip, so a skippable step that the plan does have next
        // still plays.
        if (Peek != null && Peek.Step == step)
        {
            call = Calls[Cursor++];
            return StepAction.Play;
        }

        // An unplanned skippable step stays silent without adding a warning.
        if (MaySkip.Contains(step)) return StepAction.Silence;

        // The search looks at most 12 calls ahead. With the cursor at 3 and the step found at 7,
        // the warning says 4 calls were skipped.
        int found = -1;
        for (int i = Cursor; i < Calls.Count && i < Cursor + 12; i++)
            if (Calls[i].Step == step) { found = i; break; }

        Warnings.Add($"desync: game asked for #{step}, plan expected #{Peek?.Step.ToString() ?? "end"}"
                     + (found < 0 ? "; left silent" : $"; skipped {found - Cursor} planned call(s)"));
        if (found < 0) return StepAction.Silence;

        // The calls jumped over are dropped for good and never played.
        Cursor = found;
        call = Calls[Cursor++];
        return StepAction.Play;
    }

    /// <summary>
    /// Moves the cursor to the next planned call of step 35, if there is one.
    /// </summary>
    public void SkipToEnd()
    {
        // If no step 35 call remains, the cursor stays where it is.
        int end = Calls.FindIndex(Cursor, c => c.Step == 35);
        if (end >= 0) Cursor = end;
    }

    /// <summary>
    /// Finds the clip event that voices a call, and checks that the event carries the call's line.
    /// </summary>
    public static bool Resolve(Call call, IClipView clip, out int eventIndex, out string audio, out string? error)
    {
        eventIndex = -1;
        audio = call.LineId;
        error = null;
        switch (call.Step)
        {
            case 1: eventIndex = FindByParam(clip, "team1", call.Team); break;
            case 2: eventIndex = FindByParam(clip, "team2", call.Team); break;
            case 19: // The play's own events, one per kind.
                // The kind's integer is used as the event index, so this relies on PlayEventNames
                // following PlayKind order.
                eventIndex = (int)call.Kind;
                if (eventIndex >= clip.EventCount || clip.EventName(eventIndex) != PlayEventNames[eventIndex])
                {
                    error = $"#19 event {eventIndex} is not '{PlayEventNames[(int)call.Kind]}'";
                    return false;
                }

                string line = audio;
                // For #19 the line may sit on any event of the clip, not only the kind's own
                // event. This case returns before the shared check below.
                if (!Enumerable.Range(0, clip.EventCount).Any(i => clip.EventAudio(i).Contains(line)))
                {
                    error = $"#19 has no line '{line}'";
                    return false;
                }

                return true;
            case 24:
                // A score of 0 looks for "No Score", and 3 looks for "Score 3".
                eventIndex = FindByName(clip, call.Score == 0 ? "No Score" : "Score " + call.Score);
                break;
            // Score N is event N-1, so a score of 0 or an unset -1 gives a negative index, which
            // the check below rejects.
            case 25: eventIndex = call.Score - 1; break;
            case 27: eventIndex = FindByName(clip, $"Team {call.Side} {TeamNames[call.Team]}"); break;
            case 39: eventIndex = FindByName(clip, $"Winning Team {call.Side}: {TeamNames[call.Team]}"); break;
            default:
                // The first event carrying the line's audio.
                for (int e = 0; e < clip.EventCount && eventIndex < 0; e++)
                    if (clip.EventAudio(e).Contains(audio)) eventIndex = e;
                break;
        }

        // This covers both a name or param that was not found and an out-of-range index from #25.
        if (eventIndex < 0 || eventIndex >= clip.EventCount)
        {
            error = $"#{call.Step}: no event for '{audio}'";
            return false;
        }

        if (!clip.EventAudio(eventIndex).Contains(audio))
        {
            error = $"#{call.Step}: event '{clip.EventName(eventIndex)}' has no line '{audio}'";
            return false;
        }

        return true;
    }

    private static int FindByName(IClipView clip, string name)
    {
        for (int i = 0; i < clip.EventCount; i++) if (clip.EventName(i) == name) return i;
        return -1;
    }

    /// <summary>The numeric param is a float — matched within rounding.</summary>
    private static int FindByParam(IClipView clip, string type, int value)
    {
        for (int i = 0; i < clip.EventCount; i++)
            foreach (var (t, v) in clip.EventParams(i))
                if (t == type && Math.Abs(v - value) < 0.01f) return i;
        return -1;
    }

    // Steps whose chance the plan overrides (see ChanceOverride).
    public static readonly HashSet<int> OptionalSteps = new() { 7, 9, 13, 15, 20, 21, 31 };

    // Steps the plan lets pass without a call.
    public static readonly HashSet<int> LogicSteps = new() { 28, 29, 30, 36, 37 };

    // A step that opens only when the plan's next call is the step it maps to.
    public static readonly Dictionary<int, int> Gates = new() { { 22, 24 }, { 26, 35 } };

    // Steps left silent when the plan does not have them next.
    public static readonly HashSet<int> MaySkip = new() { 6, 8, 10, 12, 14, 16, 23, 25, 27, 32, 33, 39, 41 };

    // Team names as the clip's events spell them.
    private static readonly string[] TeamNames =
    { "Bloodhounds", "Proteans", "Woodpeckers", "Blues", "Sugarbirds" };

    // The clip's play events, in PlayKind order.
    private static readonly string[] PlayEventNames =
        { "Cheer Small", "Cheer Medium", "Cheer Large", "Boo", "Near Miss", "Strike" };
}
