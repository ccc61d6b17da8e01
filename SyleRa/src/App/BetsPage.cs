/*
 * Draws a betting page inside the league app: a marquee with the player's money, a switch between
 * a price board and a history of the player's bets, a bet slip with stake controls, and the ticker
 * text. The page has no instances; static fields carry its state from one redraw to the next (the
 * slip, the stake index, a message line, the open view, and which settled bets have been
 * announced). Draw is the entry point. It resets that state when a different engine instance
 * arrives, drops stale slip legs, then hands off to Board or MyBets. Every click handler changes
 * the state and then calls Touch, which bumps Revision. Blinking effects are callbacks registered
 * in Ui.Blinkers that receive an on/off phase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarroNex.Sim.League;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRa.App;

/// <summary>STARCH SPORTSBOOK: the board of prices for the next fixtures, the bet slip, and the
/// player's own bets.</summary>
internal static class BetsPage
{
    private const float S = 0.040f;
    private const float T = 0.044f;
    private const int PerPage = 2;      // fixtures per board page
    /// <summary>
    /// At most six unplayed fixtures are priced; with PerPage at 2 that is up to three board pages.
    /// </summary>
    private const int Offered = 6;
    private const int BetsPerPage = 4;

    /// <summary>
    /// True shows the player's bets instead of the board; only the BOARD and MY BETS buttons change
    /// it.
    /// </summary>
    private static bool _myBets;
    /// <summary>
    /// Index into the list from Stakes(), not a stake amount; the +/- buttons can push it out of
    /// range, and Board clamps it on the next draw.
    /// </summary>
    private static int _stakeIndex = 2;
    /// <summary>
    /// When not null, this text takes over the ticket instead of the slip quote or the sales line.
    /// </summary>
    private static string _message;
    /// <summary>
    /// Kept only to detect a different engine instance, which triggers a reset in Draw.
    /// </summary>
    private static LeagueEngine _engine;
    internal static int Revision;

    /// <summary>
    /// Legs the player has picked; emptied on engine change, by CLEAR and after a bet is placed.
    /// </summary>
    private static readonly List<BetLeg> Slip = new();
    private static readonly int[] StakeSteps = { 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000 };
    /// <summary>
    /// Highest bet id of the last result batch that played the win sound, so one batch sounds only
    /// once.
    /// </summary>
    private static int _splashSounded = -1;

    private static readonly string[] Hype =
        { "WIN BIG!", "EASY MONEY!", "BET NOW!", "ODDS BOOSTS!", "FEEL LUCKY?", "BEST PRICES!" };

    private static readonly string[] ComeOns =
    {
        "PICK A PRICE. ANY PRICE. YOU CAN'T LOSE!*",
        "TWO PICKS PAY MORE. THREE PAY MORE STILL!",
        "YOUR LUCK IS DUE. WE CAN FEEL IT.",
        "WHY WATCH WHEN YOU COULD WIN?",
        "A PARLAY TODAY, A PENTHOUSE TOMORROW!",
        "THE ODDS HAVE NEVER BEEN THIS GOOD!",
    };

    /// <summary>
    /// Builds the stake ladder from config, keeping the configured min and max as its ends.
    /// Example: min 20, max 300 keeps 25, 50, 100, 250, puts 20 in front and appends 300, giving
    /// 20, 25, 50, 100, 250, 300. A min of 0 becomes 1. A max below min is raised to min, so min 7
    /// and max 3 gives just [7].
    /// </summary>
    private static List<int> Stakes()
    {
        var min = Math.Max(1, Plugin.MinStake.Value);
        var max = Math.Max(min, Plugin.MaxStake.Value);
        var steps = StakeSteps.Where(s => s >= min && s <= max).ToList();
        if (steps.Count == 0 || steps[0] != min) steps.Insert(0, min);
        if (steps[^1] != max) steps.Add(max);
        return steps;
    }

    /// <summary>
    /// A settled bet splashes on the board only while its id is missing here.
    /// </summary>
    private static readonly HashSet<int> Seen = new();   // bet ids already announced in the splash

    // ---------- the Starch Kola look ----------
    private static readonly Color Pink = Ui.Hex("FF1F7A"), DeepRed = Ui.Hex("AA0000"), Yellow = Ui.Hex("FFFF55");
    private static readonly Color Amber = Ui.Hex("FFB000"), Green = Ui.Hex("55FF55"), Red = Ui.Hex("FF5555");
    private static readonly Color Navy = Ui.Hex("000060"), Magenta = Ui.Hex("FF55FF"), Ticket = Ui.Hex("FFF3A0");
    private static readonly Color Cyan = Ui.Hex("55FFFF"), Boost = Ui.Hex("AA00AA");

    /// <summary>
    /// Whole number with invariant thousands separators, e.g. 4850 becomes "4,850".
    /// </summary>
    private static string Amount(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// One decimal place: 3 becomes "3.0" and -2.5 becomes "-2.5".
    /// </summary>
    private static string LineValue(double x) => x.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Moneyline gives "CODE ML". Spread puts "+" before positive lines, while negatives already
    /// carry their minus, so 3.5 shows as "+3.5" and 0 as "0.0". Any other kind reads as a total,
    /// "O 45.5" or "U 45.5". With match set, the two team codes are appended so totals from
    /// different fixtures can be told apart.
    /// </summary>
    internal static string LegText(BetLeg leg, bool match = false)
    {
        var code = Code(leg.Team);
        return leg.Kind switch
        {
            BetKind.Moneyline => $"{code} ML",
            BetKind.Spread => $"{code} {(leg.Line > 0 ? "+" : "")}{LineValue(leg.Line)}",
            _ => (leg.Over ? "O" : "U") + " " + LineValue(leg.Line) + (match ? " " + Code(leg.Team1) + "/" + Code(leg.Team2) : ""),
        };
    }

    /// <summary>The settled result of one leg, as a short suffix.</summary>
    internal static string ResultTag(BetLeg leg) => leg.Result switch
    {
        LegResult.Won => " (W)",
        LegResult.Lost => " (L)",
        LegResult.Push => " (P)",
        _ => "",
    };

    /// <summary>
    /// An index outside the roster's code table shows as "?".
    /// </summary>
    private static string Code(int team) =>
        team >= 0 && team < GarroNex.Sim.Roster.Codes.Length ? GarroNex.Sim.Roster.Codes[team] : "?";

    private static void Touch(string message = null) { _message = message; Revision++; }

    /// <summary>The scrolling ticker: four lines, two of them rotating with the ad boards.</summary>
    internal static string TickerText(LeagueEngine e)
    {
        // The two rotating lines change once every eight Ads.Rotation steps. Both seeds, rot*4 and
        // rot*4+2, are 0 or 2 modulo 4, so both go to Named with different seeds. For example, rot
        // 3 gives Line(12), Line(1), Line(14), Line(3).
        var rot = Ads.Rotation / 8;
        return $"{Line(rot * 4)}   ·   {Line(1)}   ·   {Line(rot * 4 + 2)}   ·   {Line(3)}";
    }

    /// <summary>One of four lines.</summary>
    private static string Line(int r) => (r % 4) switch
    {
        // A win by a citizen of the city, named from the citizen directory.
        0 or 2 => Named(r),

        1 => "<color=#FF55FF>STARCH SPORTSBOOK</color>  ·  WHERE EVERYBODY WINS*  ·  PARLAYS PAY MORE!",

        // The lawyer clause.
        _ => "*NOT EVERYBODY WINS. STARCH KOLA ACCEPTS NO LIABILITY FOR LOSSES.",
    };

    /// <summary>
    /// Builds a fake win line from a seed. With seed 12, the citizen index is (12*7919+13) mod
    /// Count, which is 95041 mod Count. The payout is 400 plus 50 times the truncated product
    /// modulo 90, which gives 1400 for seed 12. The pick count is 2 + 12 % 3, which is 2.
    /// </summary>
    private static string Named(int r)
    {
        var who = "A CITIZEN";
        try
        {
            var dir = CityData.Instance?.citizenDirectory;
            if (dir is { Count: > 0 })
            {
                var name = dir[(int)(((uint)(r * 7919 + 13)) % (uint)dir.Count)]?.GetCitizenName();
                // A name is used only if every character is printable ASCII and none is '<';
                // otherwise "A CITIZEN" stays.
                if (!string.IsNullOrEmpty(name) && name.All(c => c is >= ' ' and <= '~' && c is not '<'))
                    who = name.ToUpperInvariant();   // anything else would break the markup and the font
            }
        }
        catch
        {
            // The ticker must never take the panel down. A placeholder scrolls past; a crash does not.
        }

        // Multiplying by the uint constant widens to long, and the cast back to uint keeps the low
        // 32 bits before the modulo.
        var pays = 400 + (int)((uint)(r * 2654435761U) % 90) * 50;   // 400..4850
        var legs = 2 + r % 3;
        return $"<color=#FFFF55>JUST IN</color>  {who} WON {Amount(pays)} CR ON {legs} PICKS  ·  "
             + "YOU'RE NEXT!";
    }

    // ---------- the board ----------
    internal static void Draw(LeagueNetApp app, Transform body, LeagueEngine e, int page)
    {
        // On a new engine, every bet that has already settled is marked seen, so old results don't
        // splash.
        if (!ReferenceEquals(e, _engine))   // season rolled over or a save was reloaded
        {
            _engine = e;
            Slip.Clear();
            _message = null;
            Seen.Clear();
            foreach (var old in e.State.Book.Bets) if (old.State != BetState.Open) Seen.Add(old.Id);
        }

        var locked = LeagueHost.LockedFixture;
        // Drops legs on the locked fixture and legs whose fixture is gone or already played, so
        // the slip never quotes a closed market.
        Slip.RemoveAll(l => l.FixtureId == locked || !e.State.Fixtures.Any(f => f.Id == l.FixtureId && !f.Played));

        Marquee(body);
        // With betting off, only the marquee and this notice are drawn.
        if (!Plugin.BettingEnabled.Value) { Ui.Label(body, "THE BOOK IS CLOSED", T, Ui.Grey, 0f, .4f, 1f, .6f); return; }

        var open = e.State.Book.Bets.Count(b => b.State == BetState.Open);
        // TWO exits, always: the board and the player's bets.
        Ui.Button(body, "BOARD", () => { _myBets = false; app.Turn(-999); Touch(); }, 0f, 0.785f, 0.17f, 0.875f, !_myBets);
        Ui.Button(body, open > 0 ? $"MY BETS ({open})" : "MY BETS",
            () => { _myBets = true; app.Turn(-999); Touch(); }, 0.18f, 0.785f, 0.45f, 0.875f, _myBets);

        var hype = Ui.Picture(body, "ad_ribbon.png", 0.47f, 0.785f, 0.77f, 0.875f, Yellow);
        // Rotates through the six Hype slogans with Ads.Rotation.
        Ui.ShrinkToFit(Ui.Label(hype, "<b>" + Hype[Ads.Rotation % Hype.Length] + "</b>", S,
            Color.black, 0.04f, 0.15f, 0.94f, 1f), S, 0.03f);
        var hypeImg = hype.GetComponent<Image>();           // the ribbon winks from yellow to cyan,
        if (hypeImg != null) Ui.Blinkers.Add(on => hypeImg.color = on ? Cyan : Yellow);   // on the half-second the whole room uses

        if (_myBets) { MyBets(app, body, e, page); return; }
        Board(app, body, e, page, locked);
    }

    /// <summary>The strip every Starch Kola page repeats: the logo, the brand, and the player's money.</summary>
    private static void Marquee(Transform body)
    {
        // The marquee fills the top 11.5% of the body; every other element is laid out below
        // 0.885.
        var bar = Ui.Dither(body, "Marquee", Pink, DeepRed, 0f, 0.885f, 1f, 1f);
        Ui.Icon(bar, "sponsor_starchkola.png", 0.005f, 0.12f, 0.05f, 0.88f);
        Ui.Shadowed(bar, "<b>STARCH SPORTSBOOK</b>", T, Yellow, Color.black,
            0.06f, 0.1f, 0.6f, 0.9f, TextAlignmentOptions.MidlineLeft, Ui.Title);
        Ui.Icon(bar, "bet_coin.png", 0.945f, 0.14f, 0.99f, 0.86f);
        Ui.Shadowed(bar, "<b>" + Amount(LeagueHost.Money) + " CR</b>", T, Color.white, Color.black,
            0.60f, 0.1f, 0.94f, 0.9f, TextAlignmentOptions.MidlineRight, Ui.Title);

        // The lamps: alternating bulbs chasing along the bottom and the top of the marquee.
        for (var edge = 0; edge < 2; edge++)
            for (var i = 0; i < 40; i++)
            {
                // Forty bulbs per edge, centred in equal cells: bulb 0 sits at x 0.0125, and each
                // is 0.012 wide.
                var x = (i + 0.5f) / 40f;
                var y0 = edge == 0 ? 0f : 0.86f;
                var y1 = y0 + 0.14f;
                var bulb = Ui.Panel(bar, "Bulb", Color.white, x - 0.006f, y0, x + 0.006f, y1).GetComponent<Image>();
                // Adding edge shifts the pattern, so the top and bottom rows light opposite bulbs.
                // The blinker lights a bulb when even differs from the phase, so lit and dim swap
                // every phase.
                var even = (i + edge) % 2 == 0;
                Color dim = Ui.Hex("AA5500");
                bulb.color = even ? Yellow : dim;
                Ui.Blinkers.Add(on => bulb.color = even != on ? Yellow : dim);
            }
    }

    private static void Pager(LeagueNetApp app, Transform body, int page, int pages)
    {
        // Draws nothing for a single page. The "<" and ">" buttons appear only where a
        // neighbouring page exists.
        if (pages <= 1) return;   // one page is not a carousel
        if (page > 0) Ui.Button(body, "<", () => app.Turn(-1), 0.79f, 0.785f, 0.86f, 0.875f);
        Ui.Label(body, $"{page + 1}/{pages}", S, Ui.Grey, 0.86f, 0.785f, 0.93f, 0.875f);
        if (page < pages - 1) Ui.Button(body, ">", () => app.Turn(1), 0.93f, 0.785f, 1f, 0.875f);
    }

    /// <summary>The next <see cref="PerPage"/> fixtures, six prices each, then the ticket and the stake row.</summary>
    private static void Board(LeagueNetApp app, Transform body, LeagueEngine e, int page, int locked)
    {
        var edge = LeagueHost.BetEdge;
        // Fixtures are ordered by Id, so the same fixture keeps its board slot across redraws
        // until it is played or locked.
        var fixtures = e.State.Fixtures.Where(f => !f.Played && f.Id != locked)
                        .OrderBy(f => f.Id).Take(Offered).ToList();
        var kickoffs = LeagueHost.NextKickoffs(fixtures.Count);
        // Ceiling division, e.g. 5 fixtures give (5+1)/2 = 3 pages. The requested page is then
        // clamped to the last one.
        var pages = Math.Max(1, (fixtures.Count + PerPage - 1) / PerPage);
        page = Math.Min(page, pages - 1);
        Pager(app, body, page, pages);

        // Results not yet announced take the place of the board until acknowledged.
        var fresh = e.State.Book.Bets.Where(b => b.State != BetState.Open && !Seen.Contains(b.Id)).ToList();
        if (fresh.Count > 0) Splash(body, fresh);
        else if (fixtures.Count == 0)
            Ui.Label(Ui.Framed(body, "Lamps", Color.black, false, 0f, .26f, 1f, .775f, .004f).Item2,
                "NEW PRICES SOON. DON'T GO ANYWHERE!", S, Amber, 0, .3f, 1, .7f);
        else
            for (var slot = 0; slot < PerPage; slot++)
            {
                var i = page * PerPage + slot;
                if (i >= fixtures.Count) break;
                var f = fixtures[i];
                var m = e.MarketFor(f, edge);
                // Slot 0 spans 0.52 to 0.775 and slot 1 spans 0.26 to 0.515.
                var top = .775f - slot * .260f;
                var panel = Ui.Framed(body, "Lamps", Color.black, false, 0f, top - .255f, 1f, top, .004f).Item2;
                // Fixtures past the number of kickoffs returned show "LATER".
                var when = i < kickoffs.Count ? Pages.Kickoff(kickoffs[i]) : "LATER";
                Ui.Label(panel, $"<b>{GarroNex.Sim.Roster.ShortNames[f.Team1].ToUpperInvariant()} v "
                                + $"{GarroNex.Sim.Roster.ShortNames[f.Team2].ToUpperInvariant()}</b>",
                         S, Green, .012f, .68f, .70f, 1f, TextAlignmentOptions.MidlineLeft);
                var boosted = m.All.Any(o => o.Boosted);
                var whenText = Ui.Label(panel, boosted ? "<b>ODDS BOOST!</b>" : when, S,
                                        boosted ? Magenta : Amber, .60f, .68f, .988f, 1f,
                                        TextAlignmentOptions.MidlineRight);
                // A boosted fixture alternates its header between the kickoff time and the boost
                // notice.
                if (boosted)
                {
                    Ui.Blinkers.Add(on =>
                    {
                        whenText.text = on ? when : "<b>ODDS BOOST!</b>";
                        whenText.color = on ? Amber : Magenta;
                    });
                }

                // The richest price that is not boosted gets the hot star.
                var best = m.All.Where(o => !o.Boosted).OrderByDescending(o => o.Odds).First();
                // The top row is team 1's moneyline, team 1's spread and the over; the bottom row
                // is team 2's moneyline, team 2's spread and the under. Columns start at 0.006,
                // 0.337 and 0.669.
                var offers = new[] { m.Money1, m.Spread1, m.Over, m.Money2, m.Spread2, m.Under };
                for (var j = 0; j < offers.Length; j++)
                {
                    var x = .006f + j % 3 * .3313f;
                    var y = j < 3 ? .35f : .02f;
                    // Reference equality marks only that exact offer object as hot, even if
                    // another has equal odds.
                    Offer(panel, offers[j], x, y, x + .325f, y + .32f, ReferenceEquals(offers[j], best));
                }
            }

        var stakes = Stakes();
        // Brings an index pushed past either end by the +/- buttons back into range, e.g. -1
        // becomes 0.
        _stakeIndex = Math.Clamp(_stakeIndex, 0, stakes.Count - 1);
        var stake = stakes[_stakeIndex];
        var ticket = Ui.Picture(body, "bet_ticket.png", 0, .100f, 1, .255f);
        var canBet = false;
        // Precedence on the ticket is the message first, then the sales line for an empty slip,
        // then the quote.
        if (_message != null)
            Ui.Label(ticket, "<b>" + _message + "</b>", S, DeepRed, .03f, .15f, .97f, 1f);   // whole control line
        else if (Slip.Count == 0)
            Ui.ShrinkToFit(Ui.Label(ticket, ComeOns[Ads.Rotation % ComeOns.Length], S,
                Color.black, .03f, .15f, .97f, 1f), S, .03f);
        else
        {
            // Team codes are added to totals only when the slip spans more than one fixture.
            var picks = string.Join(" + ", Slip.Select(
                l => LegText(l, Slip.Select(x => x.FixtureId).Distinct().Count() > 1)));
            // Quote gives back an error text, or null along with the combined odds in total.
            var qErr = e.Quote(Slip, edge, locked, out _, out var total);
            if (qErr != null) Ui.Label(ticket, "<b>" + qErr + "</b>", S, DeepRed,
                .03f, .57f, .97f, 1f, TextAlignmentOptions.MidlineLeft);
            else
            {
                canBet = true;
                // Rounds half away from zero: stake 25 at total 3.5 is 87.5, which shows as 88.
                var pays = (int)Math.Round(stake * total, MidpointRounding.AwayFromZero);
                Ui.Label(ticket, $"<b>{(Slip.Count == 1 ? "SINGLE" : $"PARLAY x{Slip.Count}")}</b> "
                                 + $"PAYS {Odds.Format(total)}", S, Color.black, .03f, .57f, .55f, 1f,
                    TextAlignmentOptions.MidlineLeft);
                var winner = Ui.Label(ticket, $"<b>{stake} WINS {Amount(pays)}!</b>", T, DeepRed,
                    .45f, .57f, .97f, 1f, TextAlignmentOptions.MidlineRight, Ui.Title);
                Ui.Blinkers.Add(on => winner.color = on ? Pink : DeepRed);   // the payout winks pink ↔ DeepRed
            }

            // The picks line is drawn both when the quote fails and when it succeeds.
            ShrinkToFit(picks);
            // The same cap that Offer enforces.
            if (canBet && Slip.Count < LeagueEngine.MaxLegs) Ui.Label(ticket, "ADD A PICK, WIN MORE!", S, DeepRed,
                .60f, .15f, .97f, .57f, TextAlignmentOptions.MidlineRight);

            void ShrinkToFit(string text) =>
                Ui.ShrinkToFit(Ui.Label(ticket, text, S, Ui.Grey, .03f, .15f, .7f, .57f,
                    TextAlignmentOptions.MidlineLeft), S, .028f);
        }
        // Neither button clamps; Board clamps the index on the next redraw.
        Ui.Button(body, "-", () => { _stakeIndex--; Touch(); }, 0f, 0, .07f, .095f);
        Ui.Label(body, $"STAKE <b>{stake}</b>", S, Ui.Ink, .075f, 0, .275f, .095f);
        Ui.Button(body, "+", () => { _stakeIndex++; Touch(); }, .280f, 0, .350f, .095f);
        // The stake is captured at draw time. Place runs even when canBet is false and handles the
        // empty slip and PlaceBet errors itself.
        var bet = Ui.Button(body, "<b>PLACE BET!</b>", () => Place(e, stake),
            .38f, 0, .78f, .10f, size: T, fill: canBet ? Ui.Live : DeepRed, ink: Yellow);
        var face = bet.Find("Field")?.GetComponent<Image>();
        if (canBet && face != null)
        {
            Ui.Blinkers.Add(on => face.color = on ? Pink : Ui.Live);   // the live button flashes
        }
        Ui.Button(body, "CLEAR", () => { Slip.Clear(); Touch(); }, .82f, 0, 1f, .095f);
    }

    /// <summary>One price as a tile: the leg and its odds. A click adds it to the slip or takes it
    /// back out; one pick per fixture and market.</summary>
    private static void Offer(Transform board, BetLeg offer, float x0, float y0, float x1, float y1, bool hot)
    {
        // A tile is marked on when a leg in the slip counts as the same as this offer.
        var on = Slip.Any(l => l.Same(offer));
        var label = LegText(offer) + "  " + Odds.Format(offer.Odds);
        var tile = Ui.Button(board, on ? "<b>" + label + "</b>" : label, () =>
        {
            var had = Slip.Any(l => l.Same(offer));
            // Removing every leg for this fixture and kind makes a second click a toggle-off, and
            // makes the other side of a market replace the current one. Because the removal comes
            // before the cap check, a replacement still works at the cap.
            Slip.RemoveAll(l => l.FixtureId == offer.FixtureId && l.Kind == offer.Kind);   // one pick per price
            if (!had)
            {
                // Only a leg for a new fixture or market can hit the cap; that case shows the
                // message and adds nothing.
                if (Slip.Count >= LeagueEngine.MaxLegs) { Touch($"{LeagueEngine.MaxLegs} PICKS AT MOST"); return; }
                Slip.Add(offer);
            }
            Touch();
        }, x0, y0, x1, y1, on, size: S, fill: on ? Yellow : offer.Boosted ? Boost : Navy,
            ink: on ? Color.black : offer.Boosted ? Color.white : Amber);
        // Effect precedence is in-slip, then boosted, then hot, so a tile shows at most one of
        // them.
        if (on)
        {
            // an in-slip price flashes white ↔ yellow
            var face = tile.Find("Field")?.GetComponent<Image>();
            if (face != null) Ui.Blinkers.Add(lit => face.color = lit ? Color.white : Yellow);
        }
        else if (offer.Boosted)
        {
            // a boosted price flashes between the boost colour and pink, and wears a star
            var face = tile.Find("Field")?.GetComponent<Image>();
            if (face != null) Ui.Blinkers.Add(lit => face.color = lit ? Pink : Boost);
            Ui.Icon(Ui.Rect(tile, "Star", .86f, .1f, .99f, .9f), "bet_star.png");
        }
        else if (hot)
        {
            // Toggle ACTIVE, never scale.
            var star = Ui.Rect(tile, "Hot", .86f, .1f, .99f, .9f);
            Ui.Icon(star, "bet_hot.png");
            var go = star.gameObject;
            // The hot star is hidden during the lit phase and shown otherwise.
            Ui.Blinkers.Add(lit => go.SetActive(!lit));
        }
    }

    /// <summary>Result day: the bets that just settled, announced once, until the player moves on.</summary>
    private static void Splash(Transform body, List<Bet> news)
    {
        // A hit needs a positive total payout, so a won bet paying 0 does not count. Without a
        // hit, any loss gives "SO CLOSE!"; otherwise the batch was stakes returned.
        var won = news.Where(b => b.State == BetState.Won).ToList();
        var paid = won.Sum(b => b.Payout);
        var hit = paid > 0;
        var near = news.Any(b => b.State == BetState.Lost);
        var newest = news.Max(b => b.Id);
        if (hit && newest != _splashSounded)
        {
            _splashSounded = newest;
            LeagueHost.BetSound("win");                  // once per batch of results
        }
        Color border = hit ? Yellow : Magenta, liveBorder = hit ? Green : Cyan;
        var panel = Ui.Panel(body, "Splash", border, 0, .260f, 1, .775f);
        var splashImage = panel.GetComponent<Image>();
        Ui.Blinkers.Add(on => splashImage.color = on ? liveBorder : border);
        var bg = Ui.Panel(panel, "Inner", Color.black, .012f, .05f, .988f, .95f);
        var head = hit ? "WINNER!" : near ? "SO CLOSE!" : "STAKE RETURNED";
        var claim = hit ? "+" + Amount(paid) + " CR" : near ? "YOUR LUCK IS DUE!" : "NO HARM DONE. GO AGAIN!";
        Ui.Shadowed(bg, "<b>" + head + "</b>", .070f, hit ? Yellow : Magenta,
            hit ? DeepRed : Ui.Hex("550055"), .10f, .58f, .90f, .98f, TextAlignmentOptions.Center, Ui.Title);
        Ui.Label(bg, "<b>" + claim + "</b>", .055f, hit ? Green : Amber, .10f, .30f, .90f, .60f);
        if (hit)
            foreach (var x in new float[] { .04f, .140f, .800f, .900f })
            {
                var c = Ui.Rect(bg, "Coin", x, .450f, x + .070f, .900f);
                Ui.Icon(c, "bet_coin.png");
                var coin = c.gameObject;
                // The coins at 0.04 and 0.80 show on one phase and the coins at 0.14 and 0.90 on
                // the other.
                var first = x < .100f || x is > .750f and < .850f;   // two coins, each showing in its own turn
                Ui.Blinkers.Add(on => coin.SetActive(on == first));
            }

        var label = news.Count == 1 ? $"BET #{news[0].Id}" : $"{news.Count} BETS SETTLED";
        Ui.Label(bg, label, S, Ui.Hex("AAAAAA"), .020f, .030f, .400f, .300f, TextAlignmentOptions.MidlineLeft);
        // Marking every bet in the batch as seen makes the next redraw show the board again.
        Ui.Button(bg, hit ? "<b>BET AGAIN ></b>" : "<b>WIN IT BACK ></b>",
            () => { foreach (var b in news) Seen.Add(b.Id); Touch(); }, .55f, S, .98f, .30f, size: S,
            fill: Ui.Live, ink: Yellow);
    }

    private static void Place(LeagueEngine e, int stake)
    {
        // An empty slip only sets the message; PlaceBet is not called.
        if (Slip.Count == 0) { Touch("PICK A PRICE FIRST!"); return; }
        // An error from PlaceBet leaves the slip intact so the player can adjust it.
        var err = LeagueHost.PlaceBet(Slip, stake, out var bet);
        if (err != null) { Touch(err); return; }
        Slip.Clear();
        LeagueHost.BetSound("stake");
        // The quoted win is stake times bet.Odds, rounded half away from zero like the ticket
        // preview.
        Touch($"IT'S ON! BET #{bet.Id}: {stake} TO WIN {Amount((int)Math.Round(stake * bet.Odds, MidpointRounding.AwayFromZero))}. GOOD LUCK!");
    }

    // ---------- my bets ----------
    private static void MyBets(LeagueNetApp app, Transform body, LeagueEngine e, int page)
    {
        var book = e.State.Book;
        // Viewing this list counts as announcement, so every settled bet is marked seen and no
        // splash follows on the board.
        foreach (var old in book.Bets) if (old.State != BetState.Open) Seen.Add(old.Id);   // result seen on THIS page: no splash
        // Reverses the book's order for display, four records per page.
        var bets = book.Bets.AsEnumerable().Reverse().ToList();
        if (bets.Count == 0) { Ui.Label(body, "NO BETS YET. WHAT ARE YOU WAITING FOR?", T, Ui.Grey, 0, .35f, 1, .55f); return; }
        var pages = Math.Max(1, (bets.Count + BetsPerPage - 1) / BetsPerPage);
        page = Math.Min(page, pages - 1);
        Pager(app, body, page, pages);
        var shown = bets.Skip(page * BetsPerPage).Take(BetsPerPage).ToList();

        for (var k = 0; k < shown.Count; k++)
        {
            // Rows are 0.168 apart: row 0 spans 0.612 to 0.775 and row 3 spans 0.108 to 0.271. Odd
            // rows get a darker stripe.
            var top = .775f - k * .168f;
            var bot = top - .163f;
            if (k % 2 == 1) Ui.Panel(body, "Zebra", Ui.PaperDark, 0, bot, 1, top);   // zebra stripes under the record
            var b = shown[k];
            var tag = b.Legs.Count == 1 ? "SINGLE" : $"PARLAY x{b.Legs.Count}";   // one pick is a single
            // Void bets omit the odds, since their stake came back.
            Ui.Label(body, $"<b>#{b.Id} {tag}</b> · {b.Stake}" + (b.State == BetState.Void ? "" : $" AT {Odds.Format(b.Odds)}"), S, Ui.Ink, .005f, bot + .082f, .72f, top,
                TextAlignmentOptions.MidlineLeft);
            var (status, col) = b.State switch
            {
                BetState.Won => ("WON " + Amount(b.Payout) + "!", Ui.Good),
                BetState.Lost => ("LOST", Ui.Live),
                BetState.Void => ("STAKE BACK", Ui.Grey),
                _ => ("OPEN", Ui.Ink),
            };
            Ui.Label(body, "<b>" + status + "</b>", S, col, .70f, bot + .082f, .995f, top, TextAlignmentOptions.MidlineRight);
            Ui.ShrinkToFit(Ui.Label(body, string.Join(" + ", b.Legs.Select(l => LegText(l, true) + ResultTag(l))),
                S, Ui.Grey, .005f, bot, .995f, bot + .082f, TextAlignmentOptions.MidlineLeft), S, .028f);
        }
        // Net result: 300 returned against 450 staked reads "DOWN 150".
        long balance = book.Returned - book.Staked;
        Ui.Label(body, $"RECORD {book.Won}-{book.Lost}-{book.Void} · STAKED {Amount(book.Staked)} · {(balance >= 0 ? "UP" : "DOWN")} {Amount(Math.Abs(balance))}",
            S, Ui.Grey, .005f, 0, .995f, .09f, TextAlignmentOptions.MidlineLeft);
    }
}
