using SyleRa;
using Xunit;

namespace GarroNex.Tests;

/// <summary>The rules and error paths the broadcasts rest on.</summary>
[Collection("World")]
public class RuleTests
{
    [Fact]
    public void KickoffSlotsComeFromTheSettingWithBadPartsSkipped()
    {
        using var p = new Play("[Schedule]", "KickoffTimes = 9:30, noon, 25:00,18:00 ,7");
        p.W.NewGame();                            // day 1 08:00 is game hour 32
        Assert.Equal(new[] { 33.5, 42, 57.5 }, LeagueHost.NextKickoffs(3).Select(t => Math.Round(t, 2)));
        p.W.Wait(1.6);
        Assert.Contains("FIRST LOB 09:30", p.Log);
        Assert.Equal(1, p.Count("FIRST LOB"));

        Plugin.KickoffTimes.Value = "noon, 25:00"; // nothing usable: every four hours from 02:00
        Assert.Equal(new[] { 34.0, 38 }, LeagueHost.NextKickoffs(2).Select(t => Math.Round(t, 2)));
    }

    [Fact]
    public void AfterALongJumpOnlyTheLatestEighteenSlotsArePlayed()
    {
        using var p = new Play();
        p.W.NewGame();
        p.W.Sleep(96);                            // to day 5 08:00: 20 first lobs from day 2 on
        Assert.Contains("2 first lobs older than three days were dropped", p.Log);
        Assert.Contains("Resolved without broadcast (the 10:00 first lob was skipped): season 1 round 1", p.Log);
        Assert.Equal(18, p.Count("Resolved without broadcast"));
        Assert.Equal(18, Play.Played);
    }

    [Fact]
    public void AStalledBroadcastSkipsToTheResultThenEnds()
    {
        using var p = new Play();
        var clips = p.W.Session.televisionChannels[0].currentBroadcastSchedule.broadcasts[1].dynamicClips;
        // A show that leaves the plan: "Half Over" goes round on itself unless the plan opens it,
        // and the closing organ plays over and over.
        clips[22].jumpOtherwise = 22;
        clips[35].jumpIfPlayed = clips[35].jumpOtherwise = 35;
        var live = p.OnAir();
        p.Until(() => Director.Live == null, 1000);
        Play.InOrder(p.Log, new[]
        {
            "!! the broadcast stopped following the plan at #22", "skipping to the result",
            "Skipping to the end of the broadcast (stall).",
            "!! the broadcast stopped following the plan at #35", "!! still stalled; ending the broadcast",
            "FULL TIME (broadcast ended)",
        });
        Assert.Contains("warning(s)", Assert.Single(p.FullTime(live.Setup)));
        p.CommittedOnce(live.Setup, faultsAllowed: true);
    }

    [Fact]
    public void ABroadcastThatOverrunsIsCutShort()
    {
        using var p = new Play();
        var live = p.OnAir();
        for (int i = 0; i < 6; i++) p.W.Sleep(.45); // each step under the half hour that counts as a jump
        Assert.DoesNotContain("time jumped", p.Log);
        Assert.Contains("Skipping to the end of the broadcast (the match overran).", p.Log);
        p.Until(() => Director.Live == null, 100);
        Assert.Contains("FULL TIME (broadcast ended)", Assert.Single(p.FullTime(live.Setup)));
        p.CommittedOnce(live.Setup);
    }
}
