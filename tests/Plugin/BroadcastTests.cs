/*
 * Runs whole broadcasts in the shared World collection. Play sets up the host, OnAir starts the
 * kickoff, and the tests wait until Director.Live clears. The first test records every line aired
 * on the channel and checks that the text between the start and end markers equals the plan's line
 * ids in order, with the result committed once. The second jumps the clock an hour and expects a
 * skip to the end with the same commit.
 */
extern alias host;
using SyleRa;
using Xunit;
using Channel = host::SessionData.TelevisionChannel;

namespace GarroNex.Tests;

[Collection("World")]
public class BroadcastTests
{
    [Fact]
    public void AKickoffIsSteeredInPlanOrderAndCommittedOnce()
    {
        using var p = new Play();
        var aired = new List<string>();
        Action<Channel, string> heard = (_, text) => aired.Add(text);
        // OnAir is a static event, so the handler is removed in finally to keep it from hearing
        // later tests.
        Channel.OnAir += heard;
        try
        {
            var live = p.OnAir();
            var planned = live.Plan.Calls.Select(c => c.LineId).ToList();
            Assert.Contains("FIRST LOB 10:00: " + LeagueHost.Describe(live.Setup), p.Log);
            // At kickoff the fixture must not yet be marked played; the commit happens when the
            // broadcast ends.
            Assert.False(live.Setup.Fixture.Played);
            p.Until(() => Director.Live == null, 1000);

            int from = aired.IndexOf("on air: GarroNex"), to = aired.IndexOf("ends: GarroNex");
            Assert.Equal(planned, aired.Skip(from + 1).Take(to - from - 1));
            var fullTime = Assert.Single(p.FullTime(live.Setup));
            // All planned lines must have played and one step been steered per line, so the counts
            // match.
            Assert.Contains($"(broadcast ended): {LeagueHost.Describe(live.Setup)}; {planned.Count}/{planned.Count} planned lines played, {planned.Count} steps steered", fullTime);
            Assert.DoesNotContain("warning", fullTime);
            p.CommittedOnce(live.Setup);
        }
        finally { Channel.OnAir -= heard; }
    }

    [Fact]
    public void ATimeJumpDuringABroadcastSkipsToItsEndAndCommits()
    {
        using var p = new Play();
        var live = p.OnAir();
        p.W.Frames(20);
        p.W.Sleep(1);
        // Sleeping an hour while on air forces the broadcast to its end. The result is committed
        // at once, before Live clears.
        Assert.Contains("Skipping to the end of the broadcast (time jumped 1.0 h).", p.Log);
        Assert.True(live.Committed);
        Assert.True(live.Setup.Fixture.Played);
        p.Until(() => Director.Live == null, 100);
        Assert.Contains("FULL TIME (broadcast ended)", Assert.Single(p.FullTime(live.Setup)));
        p.CommittedOnce(live.Setup);
    }
}
