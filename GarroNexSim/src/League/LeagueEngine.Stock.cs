/*
 * Keeps a stock number for each team, clamped between -2.5 and 2.5, that results, streaks, season
 * finishes and event articles push up or down. Commit calls StockFromResult for each game and
 * StockAfterRound when a round ends. StockAfterRound fades every team's stock and switches fan
 * mood, with a gap between the on and off levels, and files an article when a team's mood turns.
 * EndSeason applies StockFromSeason and then takes a snapshot into a history capped at 40 entries.
 */
namespace GarroNex.Sim.League;

/// <summary>
/// Team stock: how the public rates each team, moved by results, streaks, season finishes
/// and news, fading every round, and turning fan mood when it runs high or low.
/// </summary>
public sealed partial class LeagueEngine
{
    /// <summary>
    /// The base move for a win or loss. StockStreak is added on top once a streak reaches
    /// StreakFrom games.
    /// </summary>
    public const double StockWin = 0.12;
    public const double StockStreak = 0.1;
    /// <summary>
    /// Every team's stock is multiplied by this at each round's end, so 1.0 becomes 0.93 and then
    /// about 0.865.
    /// </summary>
    public const double StockFade = 0.93;
    public const double StockTitle = 1;
    public const double StockRunnerUp = 0.4;
    public const double StockLast = -0.4;
    public const double StockLimit = 2.5;
    public const int StreakFrom = 3;
    /// <summary>
    /// Mood turns on at |stock| ≥ 0.9 and resets to neutral only below 0.4, so a team between the
    /// two keeps its current mood.
    /// </summary>
    const double MoodOn = 0.9;
    const double MoodOff = 0.4;

    void Stock(int team, double delta)
    {
        // Out-of-range team indexes are ignored, and the clamp stops 2.45 + 0.12 at 2.5.
        if (team < 0 || team >= 5) return;
        State.Stock[team] = Math.Max(-StockLimit, Math.Min(StockLimit, State.Stock[team] + delta));
    }

    void StockFromResult(Fixture f)
    {
        // A first snapshot is taken before the first result ever moves stock.
        if (State.StockHistory.Count == 0) SnapshotStock();
        foreach (var team in new[] { f.Team1, f.Team2 })
        {
            int result = f.Winner < 0 ? 0 : f.Winner == team ? 1 : -1;
            int streak = State.Streak[team];
            // A draw resets the streak to 0. A result matching the streak's sign extends it, and
            // anything else starts a new streak of ±1; for example, a streak of 2 followed by a
            // win makes 3.
            streak = result == 0 ? 0 : Math.Sign(streak) == result ? streak + result : result;
            State.Streak[team] = streak;
            if (result != 0)
            {
                // From the third straight result the move is 0.12 + 0.1 = 0.22, or 0.33 in a
                // playoff game. Draws move nothing.
                double delta = StockWin + (Math.Abs(streak) >= StreakFrom ? StockStreak : 0);
                if (f.Stage != Stage.Regular) delta *= 1.5;
                Stock(team, result * delta);
            }
        }
    }

    void StockAfterRound()
    {
        for (int t = 0; t < 5; t++)
        {
            // Stock is faded before the mood test, so mood reads the faded value.
            State.Stock[t] *= StockFade;
            double stock = State.Stock[t];
            if (Math.Abs(stock) < MoodOff)
                State.FanMood[t] = 0;
            else if (stock >= MoodOn && State.FanMood[t] != 1)
            {
                // The article fires only on the change to mood 1, so a team that stays at or above
                // 0.9 for several rounds gets one article.
                State.FanMood[t] = 1;
                AddArticle(new Article
                {
                    Kind = "event", Template = "fans-bandwagon", TeamIndex = t,
                    Headline = "SUDDENLY EVERYONE FOLLOWS THE " + Short(t).ToUpperInvariant(),
                    Body = $"{Short(t)} colours are selling out across {{city}}. Stallholders report a run on scarves from people who could not name " +
                           $"the Rouleur a month ago. {Roster.Sponsors[t]} calls it loyalty. Lifelong fans have another word for it.",
                });
            }
            else if (stock <= -MoodOn && State.FanMood[t] != -1)
            {
                State.FanMood[t] = -1;
                AddArticle(new Article
                {
                    Kind = "event", Template = "fans-desert", TeamIndex = t, Noir = true,
                    Headline = "FANS TURN THEIR BACKS ON THE " + Short(t).ToUpperInvariant(),
                    Body = $"Empty seats at the Boulodrome whenever the {Short(t)} play, and {Short(t)} scarves in the bins behind it. {Roster.Sponsors[t]} says attendance figures are a private matter. The die-hards are still there. They always are.",
                });
            }
        }
    }

    void StockFromSeason(int champion, int runnerUp, int last)
    {
        Stock(champion, StockTitle);
        Stock(runnerUp, StockRunnerUp);
        // A last-placed team that also reached the final gets no last-place penalty.
        if (last != champion && last != runnerUp) Stock(last, StockLast);
    }

    void SnapshotStock(int season = -1)
    {
        // The array is cloned, so later changes to State.Stock do not alter the snapshot.
        State.StockHistory.Add(new StandingSnapshot
        {
            Season = season < 0 ? State.Season : season,
            Stock = (double[])State.Stock.Clone(),
        });
        // Beyond 40 entries, the oldest is dropped.
        if (State.StockHistory.Count > 40) State.StockHistory.RemoveAt(0);
    }

    void StockFromNews(Article a)
    {
        // Only event articles tied to a team move stock.
        if (a.Kind != "event" || a.Template == null || a.TeamIndex < 0) return;
        var t = a.Template;
        // The checks run in order: the specific slump and contract templates come before the
        // generic "form" prefix, which would otherwise give them +0.18. A template that matches
        // nothing gives 0, and no stock moves.
        double delta = t.StartsWith("susp") ? -0.25
            : t.StartsWith("sync") ? -0.12
            : t.StartsWith("inj") ? -0.06
            : t == "form-slump" || t == "form-slump-plain" || t == "form-contract" ? -0.15
            : t.StartsWith("form") ? 0.18
            : t == "news-body" || t == "news-illegal-book" || t == "news-memo" ? -0.25
            : t == "news-protean-rumours" ? -0.1
            : 0;
        if (delta != 0) Stock(a.TeamIndex, delta);
    }
}
