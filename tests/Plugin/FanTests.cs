/*
 * Checks what citizens say about the league against the Fandom functions, fed with the same inputs
 * the plugin reads from settings and league state. The key comes from the city seed, and each
 * citizen's team, die-hard flag and former team follow from it and their human id. One test asks
 * every free citizen and compares the last line of the reply. The other waits for a fan exchange
 * in the log and recomputes it from the speaker, the listener and the only played fixture.
 */
extern alias host;
using System.Text.RegularExpressions;
using Game;
using GarroNex.Sim.League;
using SyleRa;
using Xunit;

namespace GarroNex.Tests;

[Collection("World")]
public class FanTests
{
    static ulong Key(World w) => Fandom.CityKey(w.City.seed);
    static double Neutral => Plugin.NonFanShare.Value;
    static double Swing => Plugin.FanSwing.Value;
    static double DieHards => Plugin.DieHardShare.Value;
    /// <summary>
    /// Results count as recent from this game time. The window is never shorter than 1 hour, even
    /// if FanTalkHours is set lower.
    /// </summary>
    static double Since(World w) => w.Session.gameTime - Math.Max(1f, Plugin.FanTalkHours.Value);
    static int TeamOf(World w, int id) => Fandom.TeamOf(Key(w), id, Neutral, Play.Engine.State.Stock, Swing, DieHards);
    static float Apart(host::Human a, host::Human b) => (a.transform.position - b.transform.position).sqrMagnitude;

    static List<host::Citizen> Citizens(World w) =>
        Enumerable.Range(0, w.City.citizenDirectory.Count).Select(i => w.City.citizenDirectory[i]).ToList();

    [Fact]
    public void AskingACitizenGetsFandomsAnswerForThem()
    {
        using var p = new Play();
        var w = p.W;
        w.NewGame();
        w.Sleep(9);                               // two results to talk about
        var st = Play.Engine.State;
        var answers = new HashSet<string>();
        // Citizens already in a conversation are skipped.
        foreach (var c in Citizens(w).Where(c => !c.inConversation))
        {
            int id = c.humanID, team = TeamOf(w, id);
            w.Goto(id.ToString());
            var said = w.Ask(id.ToString()).Split('\n');
            Assert.Contains("options: Who do you follow in GarroNex?", said[0]);
            bool dieHard = Fandom.IsDieHard(Key(w), id, Neutral, DieHards);
            // Die-hards pass -1 for the former team. Team -1 and below passes no last result.
            var answer = Fandom.Answer(team, team < 0 ? null : Fandom.LastResult(st, team, Since(w)), Plugin.FavouriteTeam.Value,
                Key(w) ^ (uint)id, dieHard, dieHard ? -1 : Fandom.FormerTeam(Key(w), id, Neutral, st, Swing, DieHards));
            Assert.Equal($"{c.GetCitizenName()}: \"{answer}\"", said[^1]);
            answers.Add(answer);
        }
        // More than five distinct answers shows the replies vary across citizens.
        Assert.True(answers.Count > 5);
    }

    [Fact]
    public void TwoFansNearThePlayerTalkAboutARecentResult()
    {
        using var p = new Play();
        var w = p.W;
        w.NewGame();
        w.Frames(30);
        Assert.DoesNotContain("[fans]", p.Log);   // nothing played yet
        w.Sleep(3);                               // the 10:00 match is resolved
        p.Until(() => p.Log.Contains("[fans]"), 100);

        // Captures the speaker's name and line, then the listener's name and line. The two quotes
        // are separated by two spaces.
        var said = Regex.Match(p.Log, @"\[fans\] (.+?): ""(.+?)""  (.+?): ""(.+?)""\n");
        var speaker = Citizens(w).Single(c => c.GetCitizenName() == said.Groups[1].Value);
        var listener = Citizens(w).Single(c => c.GetCitizenName() == said.Groups[3].Value);
        float hear = Plugin.FanTalkDistance.Value;
        // Distances are compared squared, so the hearing distance is squared too.
        Assert.True(Apart(speaker, w.Player) <= hear * hear && Apart(listener, w.Player) <= hear * hear);
        // 16 is 4 squared, so the two fans stand within 4 units of each other.
        Assert.True(Apart(speaker, listener) <= 16f);

        int team = TeamOf(w, speaker.humanID), weight = 0;
        var last = Fandom.LastResult(Play.Engine.State, team, Since(w));
        // Only the 10:00 match has been played, so it must be the speaker's recent result.
        Assert.Same(Play.Engine.State.Fixtures.Single(f => f.Played), last);
        var lines = Fandom.Exchange(last, team, TeamOf(w, listener.humanID),
            Key(w) ^ (uint)(speaker.humanID * 31 + listener.humanID), ref weight);
        Assert.Equal((said.Groups[2].Value, said.Groups[4].Value), lines);
    }
}
