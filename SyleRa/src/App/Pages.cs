/*
 * Draws each tab of the league app into the body rect it is handed, reading the league engine's
 * state and the director's live-match snapshot, with bounds given as x0, y0, x1, y1 values that
 * mostly run from 0 to 1, where a larger y sits higher on the page. The app calls one entry point
 * per tab with a fresh body. Each call reads the current state and lays out labels, panels,
 * buttons and pictures through the Ui helpers. The class keeps no changing state of its own; blink
 * callbacks go to Blinkers, and page moves go back through app.Turn. Shared helpers format names,
 * kickoff times, stage labels and the favourite-club highlight, so every page marks the followed
 * club the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarroNex.Sim;
using GarroNex.Sim.League;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SyleRa.App.Ui;

namespace SyleRa.App;

/// <summary>
/// What goes in the app's body: each tab draws its page into a fresh rect.
/// <para/>
/// The live board draws on the plaque's own tones rather than the paper ones.
/// </summary>
internal static class Pages
{
    /// <summary>
    /// Plaque tones for the live board. Led is used for team names and half runs, LedHead for the
    /// column heads and LedTotal for the totals. LampOn and LampOff light the out lamps and the
    /// at-bat marker, and LampOn is also the lit colour of the blinking WATCH LIVE button.
    /// </summary>
    private static readonly Color Led = Hex("FFB000");       // amber nixie
    private static readonly Color LedHead = Hex("55FF55");
    private static readonly Color LedTotal = Hex("FFFF55");
    private static readonly Color LampOn = Hex("FF5555");
    private static readonly Color LampOff = Hex("550000");

    /// <summary>
    /// Text sizes handed to Label. H and B are also reused as insets: Diamond borders its plates by
    /// H, Stats insets its jersey chips by H, and BoxScore insets its chips by B.
    /// </summary>
    private const float S = 0.040f;      // small
    private const float T = 0.044f;      // body
    private const float H = 0.050f;      // heading
    private const float B = 0.060f;      // big

    // The piste, in the field picture's pixels.
    private const float FieldW = 140f, FieldH = 118f;
    /// <summary>
    /// Indexed by plate number as RunnersAfter reports it, so index 0 is home and indices 1 to 3
    /// are the plates. Y counts down from the top of the field picture, and Piste flips it.
    /// </summary>
    private static readonly (float X, float Y)[] PlateAt =      // home, first plate, jack, third plate
        { (64f, 104f), (112f, 64f), (70f, 24f), (28f, 64f) };
    /// <summary>
    /// The lobber stands 42 pixels below the jack, towards home.
    /// </summary>
    private static readonly (float X, float Y) LobberAt = (70f, 24f + 42f);

    /// <summary>Sponsor icon per team, by roster index.</summary>
    private static readonly string[] TeamSponsorIcons =
        { "sponsor_candor.png", "sponsor_elgen.png", "sponsor_kaizen.png", "sponsor_kensington.png", "sponsor_starchkola.png" };

    // The beginners' rules, one page per topic so nothing has to shrink to fit a box.
    private static readonly (string Title, string Text)[] RulePages =
    {
        ("THE IDEA", "Two teams of three. One team bats while the other rolls a heavy ball, the boule, " +
                     "along the ground at them. The batting team scores a run each time one of its " +
                     "players gets all the way round the field and back to where they started. Most runs wins."),
        ("A MATCH", "Each team bats twice, taking turns, so a match has four parts called half-innings. " +
                    "In each one the three fielders lob in turn, up to three lobs each, then one last lob. " +
                    "All four are always played, even when the result is settled: the ad breaks are already sold."),
        ("ONE RUN EACH", "This is the odd part. Each player can score only once in a half-inning. A team " +
                         "has three players, so the most it can add in one turn at bat is three runs. A " +
                         "player who has scored keeps batting, but only to help team-mates get home."),
        ("THE FIELD", "The field is called the piste. It is a diamond with four markers. Home is the red " +
                      "circle where the batter stands. Going round from there: the first plate, the jack " +
                      "at the far point, the third plate, and home again. Each step is a leg. Four legs make one run."),
        ("A LOB", "A throw is called a lob. The lobber rolls the boule, and the batter, called the " +
                  "striker, hits it with a bat. A good hit lets the striker run, and moves on any " +
                  "team-mates already waiting out on the markers. Those runners are called pointers."),
        ("HITS", "How far everyone runs depends on the hit. A single moves each runner one leg. A double " +
                 "moves them two. A triple moves them three. The crowd cheers louder the bigger the hit, " +
                 "so you can follow a match with your eyes shut."),
        ("STRIKES", "The best hit sends every runner home at once, the striker too. The rulebook calls this " +
                    "a home run. Nobody else does: fans and the announcer call it a strike. The boule must stay on the ground " +
                    "and inside the piste. Hit it out and you are out."),
        ("OUTS", "A poor hit, or a hit that is caught, puts the striker out. They cannot score again until " +
                 "their team next bats, and the lobber's turn ends. A dead lob is a bad throw: wide, short or " +
                 "off the piste. Nothing happens, the crowd boos, and the striker stays."),
        ("THE SEASON", "Five teams each play the others twice. In the table a win is worth 3 points and a " +
                       "draw 1. The top four go into the District Series, and its two winners meet in the " +
                       "Starch Series for the title. Matches begin at the first lob, six times a day."),
        ("WORDS", "BOULE: the ball. LOB: a throw. STRIKER: the batter. POINTER: a runner. ROULEUR: a " +
                  "team's best lobber. TIREUR: its best batter. FIELDER: its best runner and catcher. " +
                  "PISTE: the field. JACK: the far marker. SPELL: one lobber's turn.")
    };

    // ---- Shared ------------------------------------------------------------

    private static string Name(int t) => Roster.ShortNames[t];

    /// <summary>
    /// Roster.ShortNames is indexed directly, so t must be a valid roster index.
    /// </summary>
    private static string UpperName(int t) => Roster.ShortNames[t].ToUpperInvariant();

    /// <summary>
    /// Returns the current city's name, or "the city" when CityData has no instance, the name is
    /// empty, or reading it throws.
    /// </summary>
    private static string City()
    {
        // The catch swallows any failure, so a news page or team page still draws without city
        // data.
        try
        {
            string name = CityData.Instance?.cityName;
            return string.IsNullOrEmpty(name) ? "the city" : name;
        }
        catch
        {
            return "the city";
        }
    }

    /// <summary>
    /// Replaces every {city} token, so the stored article keeps the token and always shows
    /// whichever city is loaded now.
    /// </summary>
    private static string Fill(string s) => s.Replace("{city}", City());

    /// <summary>
    /// A section heading: a bold accent title at the bottom left of the band, an optional grey note
    /// at the bottom right (the table uses it for "PTS"), and a rule along y0 under both.
    /// </summary>
    private static void Section(Transform parent, string title, float x0, float y0, float x1, float y1, string right = null)
    {
        Label(parent, $"<b>{title}</b>", T, Ui.Accent, x0, y0, x1, y1, TextAlignmentOptions.BottomLeft, Caps);
        if (right != null)
            Label(parent, right, S, Grey, x0, y0, x1, y1, TextAlignmentOptions.BottomRight, Caps);
        HRule(parent, y0, x0, x1, 0.004f, Ink);
    }

    /// <summary>
    /// Turns an in-game hour count into "TODAY", "TOMORROW" or "DAY n", followed by the clock. For
    /// example, gameTime 50.5 with decimalClock 2.5 gives today = 48 / 24 = 2. Then t = 60 falls on
    /// day 2 (TODAY), t = 75 on day 3 (TOMORROW), and t = 100 on day 4 ("DAY 4").
    /// </summary>
    internal static string Kickoff(float t)
    {
        var session = SessionData.Instance;
        // Without a session there is no day to compare against, so only the clock is shown.
        if (session == null) return Plugin.Clock(t);
        // gameTime minus decimalClock is the hour at which the current day began. The 0.001 keeps
        // a value that lands exactly on a day boundary from rounding down into the day before.
        int today = (int)Math.Floor((session.gameTime - session.decimalClock + 0.001f) / 24f);
        int day = (int)Math.Floor((t + 0.001f) / 24f);
        return (day == today ? "TODAY" : day == today + 1 ? "TOMORROW" : $"DAY {day}") + " " + Plugin.Clock(t);
    }

    /// <summary>
    /// Regular-season fixtures show their round number and semi stages show the district label. Any
    /// other stage gets the series label, and replays are marked in both playoff cases.
    /// </summary>
    private static string StageText(Fixture f) => f.Stage switch
    {
        Stage.Regular => $"ROUND {f.Round}",
        Stage.Semi => f.IsReplay ? "DISTRICT REPLAY" : "DISTRICT SERIES",
        _ => f.IsReplay ? "SERIES REPLAY" : "STARCH SERIES"
    };

    // ---- Front -------------------------------------------------------------

    internal static void Front(LeagueNetApp app, Transform body, LeagueEngine e)
    {
        // Live plaque, final score, or the next match at the top of the card.
        var (live, liveBack) = Framed(body, "LiveBox", Paper, false, 0f, 0.60f, 1f, 1f);

        // A null snapshot means no match is on air. The top card then shows the next fixture
        // instead.
        var snap = Director.Snapshot();
        if (snap != null)
        {
            // The whole card opens the Live tab.
            Clickable(live, () => app.GoTo(LeagueNetApp.Tab.Live));
            var m = snap.Setup;
            var strip = Panel(liveBack, "Strip", snap.Final ? Ink : Ui.Live, 0f, 0.70f, 1f, 1f);
            // Half runs from 0 to 3. Index 3 reads "FINAL INNINGS", and the earlier ones count
            // from one, so Half 1 reads "HALF 2 OF 4".
            string half = snap.Final ? "FULL TIME" : (snap.Half >= 3 ? "FINAL INNINGS" : $"HALF {snap.Half + 1} OF 4");
            Label(strip, snap.Final ? "<b>RESULT</b>" : "<b>LIVE</b>", S, Ui.Light, 0.015f, 0f, 0.5f, 1f,
                TextAlignmentOptions.MidlineLeft, Caps);
            Label(strip, half, S, Ui.Light, 0.5f, 0f, 0.985f, 1f, TextAlignmentOptions.MidlineRight, Caps);

            // Team1 bats in the even halves (0 and 2) and Team2 in the odd ones, the same split
            // the box score uses for HalfScores. No batting marker is shown once the match is
            // final.
            bool home1 = !snap.Final && snap.Half % 2 == 0;
            ScoreLine(liveBack, m.Team1.Index, snap.Score1, 0.36f, 0.68f, !snap.Final && home1);
            ScoreLine(liveBack, m.Team2.Index, snap.Score2, 0.03f, 0.35f, !snap.Final && !home1);

            // An ad fills the right-hand side before the first play and at full time. The slot is
            // Id * 3, plus 1 at full time, plus Ads.Rotation. With Id 4 and rotation 0 that gives
            // 12 before play and 13 after, so the two moments of one fixture differ.
            if (snap.LastPlay == null || snap.Final)
                Ads.Draw(liveBack, m.Fixture.Id * 3 + (snap.Final ? 1 : 0) + Ads.Rotation, 0.52f, H, 0.985f, 0.66f);

            // Between plays, this side shows the diamond with the runners after the last play,
            // what that play was, who struck, and the out count.
            if (snap.LastPlay != null && !snap.Final)
            {
                var last = snap.LastPlay;
                Diamond(liveBack, last.RunnersAfter, 0.52f, B, 0.64f, 0.64f);
                Label(liveBack, PlayWord(last.Kind).ToUpperInvariant(), T, Ink, 0.66f, 0.46f, 0.99f, 0.68f,
                    TextAlignmentOptions.MidlineLeft, Caps);
                Label(liveBack, last.Striker.Surname, S, Grey, 0.66f, 0.25f, 0.99f, 0.46f, TextAlignmentOptions.MidlineLeft, Caps);
                Outs(liveBack, snap.Outs, 0.66f, 0.040f, 0.99f, 0.25f);
            }
        }
        else
        {
            var strip = Panel(liveBack, "Strip", Mast, 0f, 0.70f, 1f, 1f);
            Label(strip, "<b>NEXT UP</b>", S, MastText, 0.015f, 0f, 0.4f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
            // The lowest-Id unplayed fixture is taken as the next match. Its kickoff is the first
            // time LeagueHost lists, or blank when none is listed.
            var next = e.State.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).FirstOrDefault();
            var kick = LeagueHost.NextKickoffs(1);
            if (next != null)
            {
                Label(strip, kick.Count > 0 ? Kickoff(kick[0]) : "", S, MastText, 0.4f, 0f, 0.985f, 1f,
                    TextAlignmentOptions.MidlineRight, Caps);
                // A score of -1 makes ScoreLine leave the score out, since the match has not
                // started.
                ScoreLine(liveBack, next.Team1, -1, 0.36f, 0.68f, false);
                ScoreLine(liveBack, next.Team2, -1, 0.03f, 0.35f, false);
                // Which series this is, when the match isn't on yet.
                Label(liveBack, StageText(next), S, Grey, 0.55f, 0.36f, 0.985f, 0.68f, TextAlignmentOptions.MidlineRight, Caps);
                Label(liveBack, "ON ANY TV", S, Grey, 0.55f, 0.03f, 0.985f, 0.35f, TextAlignmentOptions.MidlineRight, Caps);
            }
        }

        // The lead story keeps the middle; the table sits beside it.
        var top = e.State.Articles.LastOrDefault(a => a.Kind == "event" || a.Template == "champions"
                                                      || a.Kind == "playoff" || a.Template == "season-start");
        // The lead story is the newest article that is an event, a playoff story, a champions
        // piece or a season opener. With none, only the heading and the READ button are drawn.
        Section(body, "TOP STORY", 0f, 0.47f, 0.58f, 0.56f);
        if (top != null)
            Label(body, $"<b>{top.Headline}</b>", H, Ink, 0f, 0.12f, 0.58f, 0.46f, TextAlignmentOptions.TopLeft,
                Title, true);
        // READ always goes to the News tab, whether or not a lead story was found.
        Ui.Button(body, "READ >", () => app.GoTo(LeagueNetApp.Tab.News), 0f, 0f, 0.26f, 0.1f);

        // The slot beside READ shows RESULT at full time, a blinking WATCH LIVE during a match,
        // and BET NOW when nothing is on and betting is enabled. Otherwise the slot stays empty.
        if (snap != null && snap.Final)
        {
            Ui.Button(body, "RESULT >", () => app.GoTo(LeagueNetApp.Tab.Live), 0.28f, 0f, 0.58f, 0.1f);
        }
        else if (snap != null)
        {
            var watch = Ui.Button(body, "<b>WATCH LIVE ></b>", () => app.GoTo(LeagueNetApp.Tab.Live),
                0.28f, 0f, 0.58f, 0.115f, false, T, Ui.Live, Ui.Light);
            // The button's "Field" child carries the face image. If it is missing, no blinker is
            // registered and the button stays plain.
            var face = watch.Find("Field")?.GetComponent<Image>();
            if (face != null) Blinkers.Add(on => face.color = on ? LampOn : Ui.Live);
        }
        else if (Plugin.BettingEnabled.Value)
        {
            // The edge panel is a little larger than the button and is created before it, so the
            // button draws over it and only a border shows round it.
            var pink = Hex("FF1F7A");
            var yellow = Hex("FFFF55");
            var magenta = Hex("AA00AA");
            var edge = Panel(body, "BetEdge", yellow, 0.27f, -0.01f, 0.59f, 0.125f);
            var edgeImg = edge.GetComponent<Image>();
            var bet = Ui.Button(body, "<b>BET NOW!</b>", () => app.GoTo(LeagueNetApp.Tab.Bets),
                0.28f, 0f, 0.58f, 0.115f, false, T, pink, yellow);
            var face = bet.Find("Field")?.GetComponent<Image>();
            Icon(Ui.Rect(bet, "Coin", 0.03f, 0.15f, 0.17f, 0.85f), "bet_coin.png", 0f, 0f, 1f, 1f);
            Icon(Ui.Rect(bet, "Coin", 0.83f, 0.15f, 0.97f, 0.85f), "bet_coin.png", 0f, 0f, 1f, 1f);
            // Each blink swaps both the button face and its border between their two colours. The
            // face is skipped if it was not found.
            Blinkers.Add(on =>
            {
                if (face != null) face.color = on ? magenta : pink;
                edgeImg.color = on ? Hex("55FFFF") : yellow;
            });
        }

        // A compact table beside the story, 0.09 per row from 0.46 down. The fifth row (i = 4)
        // spans 0.015 to 0.10. The defending champion gets a star, and the followed club is
        // highlighted by Mark.
        Section(body, "TABLE", 0.63f, 0.47f, 1f, 0.56f, "PTS");
        var table = e.Standings();
        for (int i = 0; i < table.Count; i++)
        {
            var r = table[i];
            float y1 = 0.46f - i * 0.09f, y0 = y1 - 0.085f;
            // A jersey chip in the club's colours beside its name.
            TeamChip(body, r.Team, 0.63f, y0 + 0.020f, 0.645f, y1 - 0.020f);
            string star = r.Team == e.State.DefendingChampion ? "*" : "";
            Label(body, Mark(r.Team, UpperName(r.Team) + star), S, Ink, 0.655f, y0, 0.92f, y1, TextAlignmentOptions.MidlineLeft, Caps);
            Label(body, $"<b>{r.Points}</b>", S, Ink, 0.9f, y0, 1f, y1, TextAlignmentOptions.MidlineRight, Caps);
        }
    }

    /// <summary>The fan's club: whoever they follow gets the accent colour wherever their name is written.</summary>
    private static int Fav => Plugin.FavouriteTeam.Value;

    /// <summary>The accent colour as a rich-text tag.</summary>
    private static string Accent() => Tag(Ui.Accent);

    /// <summary>
    /// Only the followed club is wrapped in bold accent colour. After SetFavourite(-1) the
    /// favourite is -1, which matches no team, so nothing is highlighted.
    /// </summary>
    private static string Mark(int team, string text) =>
        team != Fav ? text : $"<color={Accent()}><b>{text}</b></color>";

    /// <summary>
    /// One team line on the top card: a jersey chip, the name, an optional at-bat marker and the
    /// score. For a row from 0.36 to 0.68 (height 0.32), the chip is inset by 0.0704 top and bottom
    /// and the marker by 1.4 times that.
    /// </summary>
    private static void ScoreLine(Transform parent, int team, int score, float y0, float y1, bool batting)
    {
        float jersey = (y1 - y0) * 0.22f;
        TeamChip(parent, team, 0.015f, y0 + jersey, 0.03f, y1 - jersey);
        Label(parent, $"<b>{UpperName(team)}</b>", H, Ink, 0.040f, y0, 0.40f, y1, TextAlignmentOptions.MidlineLeft, Caps);
        if (batting) Panel(parent, "AtBat", Ui.Live, 0.385f, y0 + jersey * 1.4f, 0.395f, y1 - jersey * 1.4f);
        // A negative score hides the number; unstarted fixtures pass -1.
        if (score >= 0) Label(parent, $"<b>{score}</b>", B, Ink, 0.40f, y0, 0.49f, y1, TextAlignmentOptions.MidlineRight, Title);
    }

    /// <summary>
    /// Always four out boxes, with the first `outs` filled in the live colour. With 2 outs, two
    /// boxes are lit and two stay on paper. The boxes are 0.028 wide on a 0.04 pitch.
    /// </summary>
    private static void Outs(Transform parent, int outs, float x0, float y0, float x1, float y1)
    {
        Label(parent, "OUTS", S, Grey, x0, y0, x0 + 0.13f, y1, TextAlignmentOptions.MidlineLeft, Caps);
        float h = y1 - y0, size = 0.028f;
        for (int i = 0; i < 4; i++)
        {
            float ox0 = x0 + 0.14f + i * (size + 0.012f), oy0 = y0 + h * 0.22f, ox1 = ox0 + size, oy1 = y1 - h * 0.22f;
            Panel(parent, "Out", Ink, ox0, oy0, ox1, oy1);
            Panel(parent, "OutFill", i < outs ? Ui.Live : Paper, ox0 + 0.004f, oy0 + h * 0.08f, ox1 - 0.004f, oy1 - h * 0.08f);
        }
    }

    /// <summary>
    /// A small diamond lit from a list of plate numbers. Home is always drawn in the face colour,
    /// never lit. A null runners array lights nothing.
    /// </summary>
    private static void Diamond(Transform parent, int[] runners, float x0, float y0, float x1, float y1)
    {
        var area = Ui.Rect(parent, "Diamond", x0, y0, x1, y1);
        // Home low, first on the right, second high, third left.
        Base(0.50f, 0.15f, false, true); Base(0.85f, 0.50f, Has(1)); Base(0.50f, 0.85f, Has(2)); Base(0.15f, 0.50f, Has(3));

        // Each plate is a square of half-width 0.15 inside the diamond rect, with a fill inset by
        // H to leave an ink border.
        void Base(float cx, float cy, bool on, bool home = false)
        {
            float r = 0.15f; const float e = H;
            Panel(area, "Base", Ink, cx - r, cy - r, cx + r, cy + r);
            Panel(area, "BaseFill", home ? Face : (on ? Ui.Live : Paper), cx - r + e, cy - r + e, cx + r - e, cy + r - e);
        }
        // A plate is lit if any runner reports that plate number. Duplicate entries light it once.
        bool Has(int plate) => runners != null && runners.Any(r => r == plate);
    }

    /// <summary>
    /// The crowd-reaction kinds map to hit names and Strike maps to "home run". Boo is the dead
    /// lob, and any other kind reads "out".
    /// </summary>
    private static string PlayWord(PlayKind kind) => kind switch
    {
        PlayKind.CheerSmall => "single", PlayKind.CheerMedium => "double", PlayKind.CheerLarge => "triple", PlayKind.Strike => "home run",
        PlayKind.Boo => "dead lob", _ => "out"
    };

    // ---- Live --------------------------------------------------------------

    internal static void Live(LeagueNetApp app, Transform body, LeagueEngine e)
    {
        // The back button is drawn first, so it is there even when nothing is on air.
        Ui.Button(body, "< FRONT", () => app.GoTo(LeagueNetApp.Tab.Front), 0f, 0f, 0.17f, 0.1f);

        var snap = Director.Snapshot();
        if (snap == null)
        {
            var next = LeagueHost.NextKickoffs(1);
            Label(body, "<b>NO MATCH ON AIR</b>", H, Ink, 0f, 0.50f, 1f, 0.66f, TextAlignmentOptions.Center, Title);
            if (next.Count > 0) Label(body, "NEXT FIRST LOB " + Kickoff(next[0]), T, Grey, 0f, 0.36f, 1f, 0.50f,
                TextAlignmentOptions.Center, Caps);
            return;
        }

        var m = snap.Setup;
        var result = m.Result;
        // live holds only while the match is not final and a half is still to play. half comes
        // from the setup's result at the current half index. It stays null otherwise, and
        // everything below that reads half runs only under live.
        bool live = !snap.Final && snap.Half < 4;
        var half = live ? result.Halves[snap.Half] : null;
        // The spell panel and play list give way to an ad at full time and before any play has
        // been called.
        bool hideSpell = snap.Final || snap.Called.Count == 0;

        // The strip, full width.
        var strip = Panel(body, "Strip", snap.Final ? Ink : Ui.Live, 0f, 0.91f, 1f, 1f);
        Label(strip, (snap.Final ? "<b>RESULT</b>" : "<b>LIVE</b>") + " · " + StageText(m.Fixture), S, Ui.Light,
            0.012f, 0f, 0.6f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
        Label(strip, snap.Final ? "FULL TIME" : (snap.Half >= 3 ? "FINAL INNINGS" : $"HALF {snap.Half + 1} OF 4"),
            S, Ui.Light, 0.5f, 0f, 0.988f, 1f, TextAlignmentOptions.MidlineRight, Caps);

        // The hoarding plaque.
        var board = Framed(body, "Board", Color.black, false, 0f, 0.61f, 0.485f, 0.895f).Item2;
        float[] cols = { 0.70f, 0.82f, 0.97f };
        var heads = new[] { "1", "2", "R" };
        for (int i = 0; i < 3; i++)
            Label(board, heads[i], S, LedHead, cols[i] - 0.12f, 0.68f, cols[i], 0.98f, TextAlignmentOptions.MidlineRight, Caps);

        // A negative entry in HalfRuns is a half not yet played, and it shows as "-".
        string Half(int h) => snap.HalfRuns[h] >= 0 ? snap.HalfRuns[h].ToString() : "-";

        void BoardRow(int team, int h1, int h2, int total, float y0, float y1, bool batting)
        {
            TeamChip(board, team, 0.02f, y0 + 0.07f, 0.045f, y1 - 0.07f);
            Label(board, $"<b>{UpperName(team)}</b>", S, Led, 0.065f, y0, 0.56f, y1, TextAlignmentOptions.MidlineLeft, Caps);
            if (batting) Panel(board, "AtBat", LampOn, 0.555f, y0 + 0.09f, 0.575f, y1 - 0.09f);
            Label(board, Half(h1), S, Led, cols[0] - 0.12f, y0, cols[0], y1, TextAlignmentOptions.MidlineRight, Caps);
            Label(board, Half(h2), S, Led, cols[1] - 0.12f, y0, cols[1], y1, TextAlignmentOptions.MidlineRight, Caps);
            Label(board, $"<b>{total}</b>", T, LedTotal, cols[2] - 0.14f, y0, cols[2], y1, TextAlignmentOptions.MidlineRight, Title);
        }
        // Team1's row reads halves 0 and 2 and Team2's reads 1 and 3. The at-bat lamp follows the
        // same even/odd split, and only while the match is live.
        BoardRow(m.Team1.Index, 0, 2, snap.Score1, 0.36f, 0.68f, live && snap.Half % 2 == 0);
        BoardRow(m.Team2.Index, 1, 3, snap.Score2, 0.03f, 0.35f, live && snap.Half % 2 == 1);

        // This half's duel: who lobs, who strikes, and the outs so far.
        var duelBar = Dither(body, "DuelBar", Mast, MastShade, 0f, 0.525f, 0.485f, 0.600f);
        if (live)
        {
            // The heading names the coming lob. No upcoming lob means the half-inning has ended.
            // Turn 3 is the closing lob after the three spells. Otherwise Turn 0 with LobInTurn 1
            // reads "SPELL 1 OF 3 · LOB 2".
            string head = snap.Upcoming == null ? "END OF HALF-INNING"
                : snap.Upcoming.Turn >= 3 ? "THE CLOSING LOB"
                : $"SPELL {snap.Upcoming.Turn + 1} OF 3 · LOB {snap.Upcoming.LobInTurn + 1}";
            Label(duelBar, head, S, MastText, 0.020f, 0f, 0.98f, 1f, TextAlignmentOptions.MidlineLeft, Caps);

            // When no lob is upcoming, the last called play's lobber and striker stay on screen.
            var current = snap.Upcoming ?? snap.Called.LastOrDefault();
            if (current != null)
            {
                Label(body, "LOBBER", S, Grey, 0.005f, 0.445f, 0.15f, 0.520f, TextAlignmentOptions.MidlineLeft, Caps);
                Label(body, $"<b>{current.Lobber.Surname.ToUpperInvariant()}</b>", S, Ink, 0.155f, 0.445f, 0.44f, 0.520f, TextAlignmentOptions.MidlineLeft, Caps);
                // The lobber sits beside the fielding side's chip and the striker beside the
                // batting side's chip.
                TeamChip(body, half.Fielding.Index, 0.455f, 0.460f, 0.473f, 0.505f);
                Label(body, "STRIKER", S, Grey, 0.005f, 0.365f, 0.15f, 0.440f, TextAlignmentOptions.MidlineLeft, Caps);
                Label(body, $"<b>{current.Striker.Surname.ToUpperInvariant()}</b>", S, Ink, 0.155f, 0.365f, 0.44f, 0.440f, TextAlignmentOptions.MidlineLeft, Caps);
                TeamChip(body, half.Batting.Index, 0.455f, 0.380f, 0.473f, 0.425f);
            }

            if (!hideSpell)
            {
                Label(body, "OUTS", S, Grey, 0.005f, 0.285f, 0.15f, 0.360f, TextAlignmentOptions.MidlineLeft, Caps);
                // Outs are counted from the called plays. Four lamps are drawn, so any count of
                // four or more lights all of them.
                int outs = snap.Called.Count(p => p.StrikerOut);
                for (int i = 0; i < 4; i++)
                {
                    float x = 0.155f + i * 0.036f;
                    Panel(body, "Lamp", Color.black, x, 0.295f, x + 0.030f, 0.350f);
                    Panel(body, "LampLight", i < outs ? LampOn : LampOff, x + 0.004f, 0.303f, x + 0.026f, 0.342f);
                }
            }
        }
        else
        {
            // The verdict is taken from the stored result's scores. Equal scores give "A DRAW";
            // otherwise the higher-scoring side is named.
            string verdict = result.Score1 == result.Score2 ? "A DRAW"
                : UpperName(result.Score1 > result.Score2 ? m.Team1.Index : m.Team2.Index) + " WIN";
            Label(duelBar, "FULL TIME", S, MastText, 0.020f, 0f, 0.98f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
            Label(body, $"<b>{verdict}</b>", H, Ui.Accent, 0.005f, 0.330f, 0.485f, 0.500f,
                TextAlignmentOptions.MidlineLeft, Title);
        }

        // An ad break where there is no spell to follow.
        if (hideSpell)
        {
            // Same slot formula as on the Front card, so both pages show the same ad at the same
            // moment. The method then draws the piste and returns, so no play list is drawn.
            Ads.Draw(body, m.Fixture.Id * 3 + (snap.Final ? 1 : 0) + Ads.Rotation, 0f, 0.115f, 0.485f, 0.355f);
            Label(body, "ON ANY TV", S, Grey, 0.2f, 0f, 0.485f, 0.100f, TextAlignmentOptions.MidlineRight, Caps);
            DrawPiste();
            return;
        }

        var plays = Framed(body, "Plays", Paper, false, 0f, 0.115f, 0.485f, 0.275f).Item2;
        if (live && snap.Called.Count > 0)
        {
            // The newest two plays, latest on top.
            for (int i = 0; i < 2 && i < snap.Called.Count; i++)
            {
                // Walks back from the end of the list so the newest play is on top. With five
                // plays called, i = 0 shows play 4 in bold and i = 1 shows play 3 in grey.
                var p = snap.Called[snap.Called.Count - 1 - i];
                string line = $"{p.Striker.Surname.ToUpperInvariant()} {PlayWord(p.Kind).ToUpperInvariant()}";
                float ty = 1f - i * 0.5f;
                Label(plays, i == 0 ? $"<b>{line}</b>" : line, S, i == 0 ? Ink : Grey,
                    0.02f, ty - 0.5f, 0.86f, ty, TextAlignmentOptions.MidlineLeft, Caps);
                // "+N" appears where that play brought runners home, with N the count scored.
                if (p.Scored.Count > 0)
                    Label(plays, $"<b>+{p.Scored.Count}</b>", S, Ui.Live, 0.8f, ty - 0.5f, 0.98f, ty,
                        TextAlignmentOptions.MidlineRight, Caps);
            }
        }
        else
        {
            // The note stands in for the play list: the match is over, the first lob is still to
            // come, or the side due to bat is named.
            string note = !live ? "THAT'S THE MATCH"
                : snap.Half == 0 ? "FIRST LOB TO COME" : UpperName(half.Batting.Index) + " TO BAT";
            Label(plays, note, S, Grey, 0.02f, 0.5f, 0.98f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
        }
        Label(body, "ON ANY TV", S, Grey, 0.2f, 0f, 0.485f, 0.100f, TextAlignmentOptions.MidlineRight, Caps);

        // DrawPiste is a local function declared below. Both exits from the method call it so the
        // field is always drawn.
        DrawPiste();

        // The piste, with the runners on the plates where the last play left them.
        void DrawPiste()
        {
            // RunnersAfter is read slot by slot against the batting order: entry i is where
            // order[i]'s player stands. Only plates 1 to 3 get a name, and names[0] stays empty.
            // For example, {2, 0, 3} names the first in the order on the jack and the third on the
            // third plate.
            var last = snap.Called.LastOrDefault();
            var order = LeagueEngine.MatchRules.BattingOrder;
            var names = new string[4];
            if (live && last?.RunnersAfter != null)
            {
                for (int i = 0; i < last.RunnersAfter.Length && i < order.Length; i++)
                {
                    int plate = last.RunnersAfter[i];
                    if (plate >= 1 && plate <= 3)
                        names[plate] = half.Batting.Get(order[i]).Surname.ToUpperInvariant();
                }
            }
            // Outside a live half both team indices are -1, so Piste draws the bare field. The
            // striker appears at home only while a lob is still upcoming.
            Piste(body, names, live ? half.Batting.Index : -1, live ? half.Fielding.Index : -1,
                live && snap.Upcoming != null, 0.5f, 0f, 1f, 0.895f);
        }
    }

    // Figure cut-outs on the field picture: the lobber, the runners on their plates, and the
    // striker at home with a bat, each with a name over the plate.
    private static void Piste(Transform parent, string[] names, int batting, int fielding, bool strikerIn,
        float x0, float y0, float x1, float y1)
    {
        // The field picture sits inside a black frame and keeps its own aspect ratio.
        var frame = Framed(parent, "Piste", Color.black, false, x0, y0, x1, y1).Item2;

        // The field keeps its true aspect, FieldW:FieldH, inside the frame.
        var r = frame.rect;
        float fieldFit = 1f, fieldFill = 1f;
        if (r.width > 0f && r.height > 0f)
        {
            // w is the widest the field can be without overflowing either side. For a 300 by 300
            // frame, w = min(300, 355.9) = 300 and h = 252.9. That gives fieldFit 1 and fieldFill
            // 0.843, centred with 0.0785 left above and below.
            float w = Mathf.Min(r.width, r.height * FieldW / FieldH), h = w * FieldH / FieldW;
            fieldFit = w / r.width; fieldFill = h / r.height;
        }
        var field = Picture(frame, "field.png", (1f - fieldFit) / 2f, (1f - fieldFill) / 2f, (1f + fieldFit) / 2f, (1f + fieldFill) / 2f);

        // A figure in the team's colours; the striker also carries a bat.
        void Figure(float px, float py, int team, bool bat = false)
        {
            // A figure covers 12 pixels across, from 5 left to 7 right of the spot, and 13 pixels
            // tall, ending 1 pixel below it. Field pixels count down from the top, so y is flipped
            // into the rect's upward fractions. Home at (64, 104) gives left 59/140, right 71/140,
            // top 1 - 92/118 and bottom 1 - 105/118.
            float left = (px - 5f) / FieldW, right = (px + 7f) / FieldW;
            float top = 1f - (py - 12f) / FieldH, bottom = 1f - (py + 1f) / FieldH;
            // The layers are drawn in order, so the ink outline sits over the tinted jersey and
            // the bat goes on last.
            Picture(field, "fig_body.png", left, bottom, right, top, Ui.TeamColours[team]);   // team jersey, tinted
            Picture(field, "fig_ink.png", left, bottom, right, top);                           // cap, hair, boots, outline
            if (bat) Picture(field, "fig_bat.png", left, bottom, right, top);
        }
        void Name(string text, float pxLeft, float pxRight, float pyTop, TextAlignmentOptions align)
        {
            // A name box 11 pixels tall whose top edge is at pyTop, converted to fractions the
            // same way as the figures.
            Shadowed(field, $"<b>{text}</b>", S, Color.white, Color.black,
                pxLeft / FieldW, 1f - (pyTop + 11f) / FieldH, pxRight / FieldW, 1f - pyTop / FieldH, align, Caps);
        }

        // The lobber appears only for a valid fielding index. An invalid batting index stops here,
        // before any runner, striker or name is drawn.
        if (fielding >= 0 && fielding < Ui.TeamColours.Length)
            Figure(LobberAt.X, LobberAt.Y, fielding);
        if (batting < 0 || batting >= Ui.TeamColours.Length) return;
        for (int p = 1; p <= 3; p++)
            if (names[p] != null) Figure(PlateAt[p].X, PlateAt[p].Y, batting);
        if (strikerIn) Figure(PlateAt[0].X, PlateAt[0].Y, batting, true);   // at home, with the bat

        // Each name is placed beside its figure, not over it: to the right of the jack, ending
        // near the right edge for the first plate, and starting near the left edge for the third.
        if (names[2] != null) Name(names[2], 79f, 139f, 14f, TextAlignmentOptions.MidlineLeft);    // the jack
        if (names[1] != null) Name(names[1], 60f, 138f, 68f, TextAlignmentOptions.MidlineRight);   // first plate
        if (names[3] != null) Name(names[3], 2f, 80f, 68f, TextAlignmentOptions.MidlineLeft);      // third plate
    }

    // ---- Scores ------------------------------------------------------------

    /// <summary>Matches fit two to a page.</summary>
    private const int ScoresPerPage = 2;

    internal static void Scores(LeagueNetApp app, Transform body, LeagueEngine e, int page)
    {
        // Played fixtures are listed newest first, by descending Id.
        var played = e.State.Fixtures.Where(f => f.Played).OrderByDescending(f => f.Id).ToList();
        // Rounds up, with at least one page. Five results give (5 + 1) / 2 = 3 pages.
        int pages = Math.Max(1, (played.Count + ScoresPerPage - 1) / ScoresPerPage);
        // A page past the end is pulled back to the last one. With 5 results, page 7 becomes page
        // 2, which shows only the oldest match.
        page = Math.Min(page, pages - 1);

        if (played.Count == 0)
        {
            Label(body, "NO RESULTS YET THIS SEASON", T, Grey, 0f, 0.40f, 1f, 0.60f, TextAlignmentOptions.Center, Caps);
            return;
        }

        var shown = played.Skip(page * ScoresPerPage).Take(ScoresPerPage).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            // Two boxes per page, each 0.43 tall on a 0.45 step, from the top down.
            float y1 = 1f - i * 0.45f;
            BoxScore(body, e, shown[i], 0f, y1 - 0.43f, 1f, y1);
        }
        Paging(app, body, page, pages);
    }

    /// <summary>One match's box score.</summary>
    private static void BoxScore(Transform parent, LeagueEngine e, Fixture f, float x0, float y0, float x1, float y1)
    {
        // A framed box score: a FINAL header with the stage, then one row per team, then a note
        // line.
        var box = Framed(parent, "Box", Paper, false, x0, y0, x1, y1).Item2;

        var head = Panel(box, "Head", Face, 0f, 0.74f, 1f, 1f);
        Label(head, $"<b>FINAL</b> · {StageText(f)}", S, Ink, 0.015f, 0f, 0.6f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
        // The spacing in "1  2   R" lines the heads up with the figures each row writes in the
        // same right-aligned column.
        Label(head, "1  2   R", S, Ink, 0.6f, 0f, 0.985f, 1f, TextAlignmentOptions.MidlineRight, Caps);

        // Without stored half scores every half reads 0, while the totals still come from Score1
        // and Score2.
        int[] halves = f.HalfScores ?? new int[4];
        void Row(int team, int a, int b, int total, float ry0, float ry1, bool won)
        {
            TeamChip(box, team, 0.015f, ry0 + B, 0.030f, ry1 - B);
            Label(box, won ? $"<b>{UpperName(team)}</b>" : UpperName(team), T, Ink, 0.045f, ry0, 0.6f, ry1, TextAlignmentOptions.MidlineLeft, Caps);
            Label(box, $"{a}  {b}   <b>{total}</b>", T, Ink, 0.6f, ry0, 0.985f, ry1, TextAlignmentOptions.MidlineRight, Caps);
        }
        // Team1 takes halves 0 and 2 and Team2 takes 1 and 3, as on the live board. The winner's
        // name is bold, and a Winner below 0 (a draw) bolds neither.
        Row(f.Team1, halves[0], halves[2], f.Score1, 0.49f, 0.73f, f.Winner == f.Team1);
        Row(f.Team2, halves[1], halves[3], f.Score2, 0.25f, 0.49f, f.Winner == f.Team2);

        // Reserves who played are named on the last line; otherwise it gives the result.
        var reserves = f.Lineup1.Concat(f.Lineup2).Where(id => id.Contains("-reserve-"))
            .Select(id => e.PlayerById(id)?.Surname).Where(n => n != null).ToList();
        // Reserves are found by the "-reserve-" marker in their lineup ids. Ids that PlayerById
        // cannot resolve are dropped. Any named reserve replaces the result line.
        string note = reserves.Count > 0 ? "RESERVES: " + string.Join(", ", reserves).ToUpperInvariant()
            : f.Winner < 0 ? "A DRAW" : $"{UpperName(f.Winner)} WIN";
        Label(box, note, S, Grey, 0.015f, 0.02f, 0.985f, 0.24f, TextAlignmentOptions.MidlineLeft, Caps);
    }

    // ---- Table / Schedule --------------------------------------------------

    internal static void Table(Transform body, LeagueEngine e)
    {
        // Each column's X is its right edge, and every figure is right-aligned in the 0.09 before
        // it.
        var columns = new (float X, string Name)[] { (0.52f, "P"), (0.60f, "W"), (0.68f, "D"), (0.76f, "L"), (0.87f, "RD"), (1f, "PTS") };

        Section(body, $"SEASON {e.State.Season}", 0f, 0.9f, 0.45f, 1f);

        for (int i = 0; i < columns.Length; i++)
            Label(body, columns[i].Name, S, Grey, columns[i].X - 0.09f, 0.9f, columns[i].X, 1f, TextAlignmentOptions.BottomRight, Caps);
        HRule(body, 0.9f, 0f, 1f);

        var rows = e.Standings();
        // The playoff place line sits under the fourth row for semi-finals and a final, and under
        // the second row otherwise.
        int cutoff = e.State.Config.Playoffs == PlayoffFormat.SemisAndFinal ? 4 : 2;
        // Rows run from 0.89 down on a 0.13 step. With five clubs, the last row (i = 4) spans 0.25
        // to 0.37.
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            float y1 = 0.89f - i * 0.13f, y0 = y1 - 0.12f;
            // Odd rows get a darker band. It is drawn before the row's text so the text sits on
            // top.
            if (i % 2 == 1) Panel(body, "Zebra", PaperDark, 0f, y0, 1f, y1);

            // Name with a jersey chip on its left.
            TeamChip(body, r.Team, 0.005f, y0 + 0.025f, 0.020f, y1 - 0.025f);
            string star = r.Team == e.State.DefendingChampion ? "*" : "";
            Label(body, $"{i + 1} {Mark(r.Team, UpperName(r.Team) + star)}", T, Ink, 0.030f, y0, 0.48f, y1, TextAlignmentOptions.MidlineLeft, Caps);
            int[] figures = { r.Played, r.Won, r.Drawn, r.Lost, r.RunDiff, r.Points };
            for (int f = 0; f < figures.Length; f++)
            {
                // Only the run difference (index 4) gets a sign, and only when positive. Zero and
                // negative values print as they are.
                string text = f == 4 && figures[f] > 0 ? "+" + figures[f] : figures[f].ToString();
                Label(body, f == 5 ? $"<b>{text}</b>" : text, T, Ink, columns[f].X - 0.09f, y0, columns[f].X, y1, TextAlignmentOptions.MidlineRight, Caps);
            }

            // The accent rule runs along the bottom of the last qualifying row. With cutoff 4 that
            // is row 3, at y0 = 0.38.
            if (i == cutoff - 1) HRule(body, y0, 0f, 1f, 0.005f, Ui.Accent);
        }

        // The footer matches the playoff format, using the same cutoff as the rule.
        Label(body, cutoff == 4 ? "TOP 4 TO DISTRICT SERIES · * CHAMPS" : "TOP 2 TO THE SERIES  · * CHAMPIONS",
            S, Grey, 0f, 0f, 1f, 0.10f, TextAlignmentOptions.MidlineLeft, Caps);
    }

    /// <summary>
    /// The coming matches, the one on air first, each with its kickoff time where one is known.
    /// </summary>
    internal static void Schedule(Transform body, LeagueEngine e)
    {
        // What is on as you look at it, rather than what the stored fixture still says.
        var live = Director.Live;
        // Up to five rows. The match on air comes first, until its result is committed.
        var due = new List<(string Head, Fixture F, bool InPlay)>();
        if (live != null && !live.Committed) due.Add(("ON AIR NOW", live.Setup.Fixture, true));

        // Up to six kickoff times, handed out in fixture order to the unplayed matches that
        // follow. Fixtures beyond the known times read "LATER".
        var kicks = LeagueHost.NextKickoffs(6);
        int next = 0;
        foreach (var f in e.State.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id))
        {
            // The on-air fixture is skipped so it is not listed twice and does not take one of the
            // kickoff times.
            if (live != null && f.Id == live.Setup.Fixture.Id) continue;
            due.Add((next < kicks.Count ? Kickoff(kicks[next++]) : "LATER", f, false));
            if (due.Count >= 5) break;
        }

        if (due.Count == 0)
        {
            Label(body, "NEXT ROUND TO BE ANNOUNCED", T, Grey, 0f, 0.40f, 1f, 0.60f, TextAlignmentOptions.Center, Caps);
            return;
        }

        for (int i = 0; i < due.Count; i++)
        {
            var (head, f, inPlay) = due[i];
            // Rows on a 0.19 step. The fifth (i = 4) spans 0.06 to 0.24.
            float y1 = 1f - i * 0.19f, y0 = y1 - 0.18f;
            if (i % 2 == 1) Panel(body, "Zebra", PaperDark, 0f, y0, 1f, y1);
            Label(body, inPlay ? $"<b>{head}</b>" : head, S, inPlay ? Ui.Live : Grey, 0.01f, y0 + 0.09f, 0.6f, y1,
                TextAlignmentOptions.MidlineLeft, Caps);
            Label(body, $"{StageText(f)}", S, Grey, 0.5f, y0 + 0.09f, 0.99f, y1, TextAlignmentOptions.MidlineRight, Caps);
            TeamChip(body, f.Team1, 0.01f, y0 + 0.02f, 0.025f, y0 + 0.08f);
            Label(body, $"{Mark(f.Team1, $"<b>{UpperName(f.Team1)}</b>")}  v  {Mark(f.Team2, $"<b>{UpperName(f.Team2)}</b>")}", T, Ink, 0.035f, y0, 0.99f, y0 + 0.1f,
                TextAlignmentOptions.MidlineLeft, Caps);
        }
    }

    // ---- Team --------------------------------------------------------------

    internal static void Teams(LeagueNetApp app, Transform body, LeagueEngine e, int team)
    {
        // Switcher, one button per club with its jersey colours under it.
        float w = 0.2f;
        // Five club buttons in fixed fifths, each with a thin jersey strip under it. The current
        // team's button is drawn selected.
        for (int i = 0; i < 5; i++)
        {
            // Copied per pass, so each button's callback keeps its own index rather than sharing
            // the loop variable.
            int t = i;
            Ui.Button(body, Roster.Codes[i], () => app.PickTeam(t), i * w + 0.004f, 0.90f, (i + 1) * w - 0.004f, 1f, i == team);
            TeamChip(body, i, i * w + 0.004f, 0.885f, (i + 1) * w - 0.004f, 0.897f);
        }

        var rows = e.Standings();
        // First requires the team to be in the standings. place is its one-based rank.
        var here = rows.First(r => r.Team == team);
        int place = rows.FindIndex(r => r.Team == team) + 1;
        // The club's sponsor, beside its full name.
        Icon(body, TeamSponsorIcons[team], 0f, 0.715f, 0.075f, 0.875f);
        Label(body, $"<b>{Roster.FullNames[team].ToUpperInvariant()}</b>", T, Ink, 0.085f, 0.79f, 1f, 0.88f, TextAlignmentOptions.MidlineLeft, Caps);
        // How much of the city follows them, and how that moved.
        float share = Plugin.FanTalk.Value ? Fans.Share(team) : -1f;
        // The change is read only when a share is shown.
        int delta = share >= 0f ? Fans.ShareChange(team) : 0;
        // A rise is shown in one colour with a plus sign and a fall in another. No change adds
        // nothing.
        string shift = delta > 0 ? $" <color=#2F6B1E>(+{delta})</color>" : delta < 0 ? $" <color=#B0281E>({delta})</color>" : "";
        // The share is a fraction, so 0.237 shows as "24%".
        string shareText = share >= 0f ? $" · {Mathf.RoundToInt(share * 100)}% OF {City().ToUpperInvariant()}{shift}" : "";
        // For example: "2ND · 5-1-2 · CHAMPS · 24% OF ...", where the champion and share parts
        // appear only when they apply.
        var heading = Label(body, $"{Ordinal(place)} · {here.Won}-{here.Drawn}-{here.Lost}{(team == e.State.DefendingChampion ? " · CHAMPS" : "")}{shareText}",
            S, Grey, 0.085f, 0.70f, 0.72f, 0.79f, TextAlignmentOptions.MidlineLeft, Caps);
        // Long headings are shrunk from the small size down to no less than 0.028.
        ShrinkToFit(heading, S, 0.028f);

        bool mine = Fav == team;
        // Pressing the button while following clears the favourite with -1. Otherwise this club
        // becomes the favourite.
        Ui.Button(body, mine ? "FOLLOWING" : "FOLLOW", () => app.SetFavourite(mine ? -1 : team), 0.74f, 0.705f, 1f, 0.805f, mine);
        HRule(body, 0.70f, 0f, 1f);

        // Three rating bars share one row, so the caps do the work.
        Label(body, "LOB BAT FLD", S, Grey, 0.40f, 0.62f, 0.72f, 0.70f, TextAlignmentOptions.MidlineLeft, Caps);
        // Regulars come before reserves, since false sorts first, and then go by position.
        var order = e.TeamPlayers(team).OrderBy(p => p.Reserve).ThenBy(p => p.Position).ToList();
        for (int i = 0; i < order.Count; i++)
        {
            var p = order[i];
            // Player rows on a 0.122 step, starting under the ratings heading.
            float y1 = 0.61f - i * 0.122f, y0 = y1 - 0.115f;
            if (i % 2 == 1) Panel(body, "Zebra", PaperDark, 0f, y0, 1f, y1);

            var status = e.State.Statuses[p.Id];
            var tone = p.Reserve ? Grey : Ink;
            Label(body, p.Surname.ToUpperInvariant(), T, tone, 0.005f, y0, 0.30f, y1, TextAlignmentOptions.MidlineLeft, Caps);
            Label(body, p.Reserve ? "RES" : PositionShort(p.Position), S, tone, 0.29f, y0, 0.40f, y1, TextAlignmentOptions.MidlineLeft, Caps);
            var kit = Ui.TeamColours[team];
            Bar(body, p.Lob, 0.40f, y0 + 0.030f, 0.48f, y1 - 0.030f, kit);
            Bar(body, p.Bat, 0.50f, y0 + 0.030f, 0.58f, y1 - 0.030f, kit);
            Bar(body, p.Field, 0.60f, y0 + 0.030f, 0.68f, y1 - 0.030f, kit);

            // Injury and suspension take the right of the row; otherwise the season's batting line.
            string line;
            // An absence replaces the batting line with the matches still to miss. Both injury
            // kinds share one colour and both suspension kinds another.
            switch (status.Absence)
            {
                case AbsenceKind.Injury or AbsenceKind.SyncInjury:
                    line = $"<color=#8A5A00><b>INJURED {status.MatchesOut}</b></color>"; break;
                case AbsenceKind.Suspension or AbsenceKind.CigaretteSuspension:
                    line = $"<color=#B0281E><b>SUSPENDED {status.MatchesOut}</b></color>"; break;
                default:
                    line = SeasonLine(e, p); break;
            }
            Label(body, line, S, tone, 0.70f, y0, 1f, y1, TextAlignmentOptions.MidlineRight, Caps);
        }
    }

    /// <summary>
    /// Rouleur and Tireur get their own codes; every other position reads "FLD".
    /// </summary>
    private static string PositionShort(Position p) => p switch { Position.Rouleur => "ROU", Position.Tireur => "TIR", _ => "FLD" };

    /// <summary>
    /// For example, 1 gives "1ST" and 4 gives "4TH".
    /// </summary>
    private static string Ordinal(int n) => n + (n switch { 1 => "ST", 2 => "ND", 3 => "RD", _ => "TH" });

    /// <summary>
    /// Shows "-" when the player has no stats entry or has not played a match.
    /// </summary>
    private static string SeasonLine(LeagueEngine e, GarroNex.Sim.Player p) =>
        e.State.Stats.TryGetValue(p.Id, out var s) && s.Matches != 0 ? $"{s.Batting.HomeRuns} HR {s.Batting.RunsBattedIn} RBI" : "-";

    internal static void Stats(Transform body, LeagueEngine e)
    {
        // Players with stats that PlayerById cannot find are dropped, so every board row has a
        // player.
        var all = e.State.Stats.Select(kv => (Player: e.PlayerById(kv.Key), Stats: kv.Value))
            .Where(x => x.Player != null).ToList();

        void Board(string title, IEnumerable<(GarroNex.Sim.Player Player, string Value)> top, float x0, float y0, float x1, float y1)
        {
            var box = Framed(body, "Board", Paper, false, x0, y0, x1, y1).Item2;
            var head = Panel(box, "Head", Mast, 0f, 0.76f, 1f, 1f);
            Label(head, $"<b>{title}</b>", S, MastText, 0.030f, 0f, 1f, 1f, TextAlignmentOptions.MidlineLeft, Caps);

            // Each board shows at most three leaders, or a single "-" when nobody qualifies.
            // OrderByDescending is stable, so ties keep the order the stats were listed in.
            var rows = top.Take(3).ToList();
            if (rows.Count == 0) Label(box, "-", S, Grey, 0.030f, 0.30f, 1f, 0.70f, TextAlignmentOptions.MidlineLeft, Caps);
            for (int i = 0; i < rows.Count; i++)
            {
                float j1 = 0.75f - i * 0.25f, j0 = j1 - 0.24f;
                // The jersey chip is inset by H, reused from the text sizes.
                TeamChip(box, rows[i].Player.TeamIndex, 0.030f, j0 + H, 0.055f, j1 - H);
                Label(box, rows[i].Player.Surname.ToUpperInvariant(), S, Ink, 0.075f, j0, 0.75f, j1, TextAlignmentOptions.MidlineLeft, Caps);
                Label(box, $"<b>{rows[i].Value}</b>", S, Ink, 0.70f, j0, 0.97f, j1, TextAlignmentOptions.MidlineRight, Caps);
            }
        }

        Board("HOME RUNS", all.Where(x => x.Stats.Batting.HomeRuns > 0)
            .OrderByDescending(x => x.Stats.Batting.HomeRuns).Select(x => (x.Player, x.Stats.Batting.HomeRuns.ToString())), 0f, 0.51f, 0.49f, 1f);
        Board("RUNS IN", all.Where(x => x.Stats.Batting.RunsBattedIn > 0)
            .OrderByDescending(x => x.Stats.Batting.RunsBattedIn).Select(x => (x.Player, x.Stats.Batting.RunsBattedIn.ToString())), 0.51f, 0.51f, 1f, 1f);
        // Only players who faced at least 10 lobs are ranked, and the rate prints with three
        // places and no leading zero: 7 hits from 20 lobs shows ".350".
        Board("HIT RATE", all.Where(x => x.Stats.Batting.Lobs >= 10)
            .OrderByDescending(x => (double)x.Stats.Batting.Hits / x.Stats.Batting.Lobs)
            .Select(x => (x.Player, ((double)x.Stats.Batting.Hits / x.Stats.Batting.Lobs).ToString(".000"))), 0f, 0.02f, 0.49f, 0.49f);
        Board("OUTS BY LOB", all.Where(x => x.Stats.Lobbing.OutsInduced > 0)
            .OrderByDescending(x => x.Stats.Lobbing.OutsInduced)
            .Select(x => (x.Player, x.Stats.Lobbing.OutsInduced.ToString())), 0.51f, 0.02f, 1f, 0.49f);
    }

    // ---- Rules -------------------------------------------------------------

    internal static void RulesPage(LeagueNetApp app, Transform body, int page)
    {
        // The page is clamped at both ends, so any index the app passes shows a real page.
        page = Math.Clamp(page, 0, RulePages.Length - 1);
        var (title, text) = RulePages[page];
        Label(body, "GARRONEX FOR BEGINNERS", S, Grey, 0f, 0.90f, 0.7f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
        Label(body, $"{page + 1} / {RulePages.Length}", S, Grey, 0.7f, 0.90f, 1f, 1f, TextAlignmentOptions.MidlineRight, Caps);
        Label(body, $"<b>{title}</b>", H, Ui.Accent, 0f, 0.77f, 1f, 0.90f, TextAlignmentOptions.MidlineLeft, Title);
        HRule(body, 0.765f, 0f, 1f);
        Label(body, text, S, Ink, 0f, 0.13f, 1f, 0.75f, TextAlignmentOptions.TopLeft, Body, true);

        // BACK is hidden on the first page and NEXT on the last.
        if (page > 0) Ui.Button(body, "< BACK", () => app.Turn(-1), 0f, 0f, 0.26f, 0.11f);
        if (page < RulePages.Length - 1) Ui.Button(body, "NEXT >", () => app.Turn(1), 0.74f, 0f, 1f, 0.11f);
    }

    // ---- News --------------------------------------------------------------

    /// <summary>Which desk filed the story.</summary>
    private static string Kicker(Article a)
    {
        // The checks run in order: league-office kinds first, then a missing template, then Noir
        // stories. A Noir story with an injury template therefore reads CITY DESK.
        if (a.Kind == "season" || a.Kind == "playoff") return "LEAGUE OFFICE";
        if (a.Template == null) return "LEAGUE NEWS";
        if (a.Noir) return "CITY DESK";
        if (a.Template.StartsWith("inj") || a.Template.StartsWith("sync")) return "INJURY REPORT";
        if (a.Template.StartsWith("susp")) return "DISCIPLINE";
        if (a.Template.StartsWith("form")) return "LOCKER ROOM";
        return "LEAGUE NEWS";
    }

    internal static void News(LeagueNetApp app, Transform body, LeagueEngine e, int page)
    {
        // Match reports are left out, and the rest are reversed so the newest story is page 0.
        var stories = e.State.Articles.Where(a => a.Kind != "match").Reverse().ToList();
        if (stories.Count == 0) { Label(body, "NO NEWS YET", T, Grey, 0f, 0.40f, 1f, 0.60f, TextAlignmentOptions.Center, Caps); return; }
        // One story per page, and a page past the end shows the oldest story.
        page = Math.Min(page, stories.Count - 1);

        var a = stories[page];
        // The club's name follows the desk only when the story belongs to a team.
        string team = a.TeamIndex >= 0 ? $" · {UpperName(a.TeamIndex)}" : "";
        // Noir stories take a grey kicker instead of the accent colour.
        Label(body, Kicker(a) + team, S, a.Noir ? Grey : Ui.Accent, 0f, 0.90f, 1f, 1f, TextAlignmentOptions.MidlineLeft, Caps);
        Label(body, $"<b>{a.Headline}</b>", H, Ink, 0f, 0.66f, 1f, 0.90f, TextAlignmentOptions.TopLeft, Title, true);
        HRule(body, 0.65f, 0f, 1f);
        // The city's name is filled in at display time.
        Label(body, Fill(a.Body), T, Ink, 0f, 0.12f, 1f, 0.63f, TextAlignmentOptions.TopLeft, Body, true);
        Paging(app, body, page, stories.Count);
    }

    /// <summary>Shared page buttons for the paginated tabs.</summary>
    private static void Paging(LeagueNetApp app, Transform body, int page, int pages, string back = "< NEWER", string forward = "OLDER >")
    {
        // With one page there is nothing to turn, so no buttons or counter are drawn.
        if (pages <= 1) return;
        // A button appears only where a move is possible. The default NEWER and OLDER labels suit
        // the Scores and News lists, which both put the newest first.
        if (page > 0) Ui.Button(body, back, () => app.Turn(-1), 0f, 0f, 0.26f, 0.1f);
        if (page < pages - 1) Ui.Button(body, forward, () => app.Turn(1), 0.74f, 0f, 1f, 0.1f);
        // The counter is one-based, so page 0 of 3 reads "1 / 3".
        Label(body, $"{page + 1} / {pages}", S, Grey, 0.30f, 0f, 0.70f, 0.1f, TextAlignmentOptions.Center, Caps);
    }

}
