/*
 * Puts a league screen inside the game's computer mail app, drawn as real UI in place of the mail
 * list and reader. Prepare runs once and borrows the game's fonts, click sound and Exit button.
 * Update then waits until layout gives the app a real height and builds the fixed frame: mast, tab
 * row, page window and ticker. After that, each frame advances the blink phase and the ticker
 * slide. Every half second it compares a signature of the visible state and calls Render only when
 * that signature changed. Render clears the containers, rebuilds the frame if the theme team
 * changed, and hands the body to the Pages or BetsPage drawer for the current tab. GoTo, Turn,
 * PickTeam and SetFavourite empty the signature so the next throttled tick redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarroNex.Sim;
using GarroNex.Sim.League;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRa.App;

/// <summary>
/// The cruncher app. It draws the league screen as real clickable UI
/// on the in-game computer.
/// </summary>
public class LeagueNetApp : CruncherAppContent
{
    /// <summary>
    /// Scores, Table, Schedule, Stats and Rules form the LEAGUE group of sub-pages. Live has no
    /// button in either strip here; when it is current, it lights FRONT.
    /// </summary>
    internal enum Tab { Front, Scores, Table, Schedule, Teams, Stats, News, Bets, Live, City, Rules }

    /// <summary>
    /// Top tab row, laid out left to right in equal widths. Tab.Table stands for the whole LEAGUE
    /// group, so any league sub-page lights this button.
    /// </summary>
    private static readonly (Tab t, string label)[] Tabs =
    {
        (Tab.Front, "FRONT"), (Tab.Table, "LEAGUE"), (Tab.Teams,"TEAMS"),
        (Tab.News, "NEWS"), (Tab.Bets, "BETS"),
    };

    /// <summary>
    /// Sub-page strip drawn across the top of the body whenever the current tab is a league page.
    /// </summary>
    private static readonly (Tab t, string label)[] LeaguePages =
    {
        (Tab.Table, "TABLE"), (Tab.Schedule, "SCHED"), (Tab.Scores, "SCORES"),
        (Tab.Stats, "STATS"), (Tab.Rules, "RULES"),
    };

    private Tab _tab = Tab.Front;
    /// <summary>
    /// Page index inside the current tab. GoTo resets it to zero and Turn keeps it non-negative.
    /// </summary>
    private int _page;
    /// <summary>
    /// Set at the start of Prepare, so a setup that throws is not retried on the next call.
    /// </summary>
    private bool _prepared;
    private bool _built;

    /// <summary>
    /// Containers made by Build. Render empties and refills them, and a theme rebuild replaces
    /// them.
    /// </summary>
    private RectTransform? _root, _mastRight, _tabs, _body, _ticker, _mastMid;
    private TextMeshProUGUI? _tickerText;
    /// <summary>
    /// Pixels the ticker line has slid in from the right edge. PlaceTicker puts the line's left
    /// edge at the ticker width minus this value.
    /// </summary>
    private float _tickerOffset;
    /// <summary>
    /// Unwrapped width of the current ticker line, at least .01, used to tell when the line has
    /// fully left on the left.
    /// </summary>
    private float _tickerWidth;
    private Image? _mastImage, _blockImage;
    private TextMeshProUGUI? _mastTitle;
    /// <summary>
    /// Unscaled times at which the next redraw check and the next blink toggle fall due.
    /// </summary>
    private float _next, _nextBlink;
    /// <summary>
    /// Static, so the screen and smoothing details are logged once per process rather than once per
    /// app instance.
    /// </summary>
    private static bool _logged;
    private static bool _smoothLogged;

    /// <summary>Team shown on the Teams tab.</summary>
    private int _team = Math.Max(0, Plugin.FavouriteTeam?.Value ?? 0);

    /// <summary>
    /// Signature of the last successful render. An empty string never matches a real signature, so
    /// it forces a redraw.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Theme team the current frame was built with. -1 until the first Build.
    /// </summary>
    private int _builtTheme = -1;
    private static bool IsLeague(Tab t) =>
        t is Tab.Table or Tab.Schedule or Tab.Scores or Tab.Stats or Tab.Rules;

    /// <summary>
    /// Pointer constructor needed for a type that lives in the game's Il2Cpp object system.
    /// </summary>
    public LeagueNetApp(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Both setup entry points funnel into Prepare, which its _prepared flag makes one-shot.
    /// </summary>
    public override void Setup(ComputerController cc) { controller = cc; Prepare(); }
    public override void OnSetup() => Prepare();
    public override void PrintButton() { }

    internal void Exit() => controller?.OnAppExit();

    private void Prepare()
    {
        if (_prepared) return;
        _prepared = true;
        try
        {
            // Pull the game's own screen fonts off the mail window we're
            // replacing, so the app text looks like the other programs.
            var title = transform.Find("AppTitleText")?.GetComponent<TextMeshProUGUI>();
            // Reader text of the mail window. When absent, the list element's second text or any
            // text in the app stands in.
            var body = transform.Find("VmailDisplay/VmaiDisplay/ElementParent/VmailText")?.GetComponent<TextMeshProUGUI>();
            var anyText = GetComponentInChildren<TextMeshProUGUI>(true);
            var labelSource = transform.Find("VmaiList")?.GetComponent<ComputerOSMultiSelect>()?
                .elementPrefab?.GetComponent<ComputerOSMultiSelectElement>();
            body ??= labelSource?.elementText2 ?? anyText;
            Ui.CopyFont(body, Ui.Body);

            // Caps prefers the mail list's label font and Title prefers the window title. Each
            // falls back to the other and then to any text.
            Ui.CopyFont(labelSource?.elementText ?? title ?? anyText, Ui.Caps);
            Ui.CopyFont(title ?? labelSource?.elementText ?? anyText, Ui.Title);
            string smoothing = Ui.SmoothFonts(Plugin.TextSmoothing.Value);
            if (!_smoothLogged) { _smoothLogged = true; Plugin.Out($"LeagueNet text smoothing {smoothing}"); }

            // Borrow the computer's own click sound.
            foreach (var comp in GetComponentsInChildren<ComputerOSUIComponent>(true))
            {
                // Takes the first UI component that carries a sound and stops there.
                if (comp == null || comp.sfx == null) continue;
                Ui.ClickSound = comp.sfx;
                break;
            }

            if (title != null) title.text = "LeagueNet";
            var exitLabel = transform.Find("Exit/Text (TMP)")?.GetComponent<TextMeshProUGUI>();
            if (exitLabel != null) exitLabel.text = "Exit";
            var exit = transform.Find("Exit")?.GetComponent<Button>();
            // Explicit cast to Action so the lambda converts into the game's delegate type.
            if (exit != null) exit.onClick.AddListener((Action)Exit);
        }
        catch (Exception e) { Plugin.Out("!! LeagueNet setup: " + e.Message); }
    }

    private void Update()
    {
        try
        {
            // Until Prepare has run there are no fonts or sound, so nothing is drawn.
            if (!_prepared) return;
            // While the app is up, keep the cruncher's sound going.
            if (_built)
            {
                Interactable? ic = null;
                // Falls back to the player's computer when the controller has no interactable yet.
                try { ic = controller?.ic?.interactable ?? Player.Instance?.computerInteractable; }
                catch { /* game not ready */ }
                Director.KeepCruncherSound(ic);
            }
            if (!_built)
            {
                var rt = GetComponent<RectTransform>();
                // Layout needs a frame or two to give us real dimensions.
                if (rt == null || rt.rect.height <= 0.0001f) return;
                Ui.Height = rt.rect.height;
                // Text weight is clamped to 0 to .4 before the fonts are thickened.
                string fonts = Ui.MakeHeavy(Mathf.Clamp(Plugin.TextWeight.Value, 0f, .4f));
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Out($"LeagueNet screen: app {rt.rect.width:0.###} x {rt.rect.height:0.###} units, world scale {rt.lossyScale.y:0.#####}, game {Screen.width}x{Screen.height}, " +
                        $"dynamic resolution {ScalableBufferManager.widthScaleFactor:0.##}x{ScalableBufferManager.heightScaleFactor:0.##}. " +
                        $"Fonts: {fonts}. Text weight {Plugin.TextWeight.Value:0.##}.");
                }
                Build(rt);
                _built = true;
            }

            // Blink phase and the ticker slide are time based, not
            // data based, so they run ahead of the redraw throttle.
            if (Time.unscaledTime >= _nextBlink)
            {
                // Toggles every half second while animation is on. With it off, the phase is
                // forced to false, so blinkers stay in their resting state.
                _nextBlink = Time.unscaledTime + 0.5f;
                Ui.BlinkPhase = Plugin.AnimatedAds.Value && !Ui.BlinkPhase;
                // A failing blinker is skipped so the others and the rest of the frame still run.
                foreach (var kv in Ui.Blinkers) try { kv.Invoke(Ui.BlinkPhase); } catch { }
            }
            ScrollTicker();

            if (Time.unscaledTime < _next) return;
            // Redraw checks are throttled to twice a second.
            _next = Time.unscaledTime + 0.5f;

            var sig = Signature();
            if (sig == _signature) return;
            // The signature is stored only after Render returns. If Render throws, the old value
            // stays and the draw is retried once the five-second back-off passes.
            Render();
            _signature = sig;
        }
        catch (Exception e) { Plugin.Out("!! LeagueNet: " + e); _next = Time.unscaledTime + 5f; }
    }

    private string Signature()
    {
        var e = LeagueHost.Engine;
        var sd = SessionData.Instance;
        // Game time times 60 makes the signature change once per in-game minute, so the clock
        // redraws. For example, 50.5 gives minute 3030.
        int minute = sd != null ? Mathf.FloorToInt(sd.gameTime * 60f) : 0;
        var live = Director.Live;
        // Money enters only on the Bets tab, so spending elsewhere does not force redraws. Counts
        // of played fixtures, articles and open bets stand in for the full data.
        return string.Join(";", _tab, _page, _team, Plugin.FavouriteTeam.Value, e?.State.Fixtures.Count(f => f.Played) ?? -1, e?.State.Season ?? 0, e?.State.Articles.Count ?? 0,
            live?.Plan.Cursor ?? -1, live?.Setup.Fixture.Id ?? -1, live?.Started ?? false, Plugin.LiveAudio.Value, minute, Ads.Rotation,
                BetsPage.Revision, _tab == Tab.Bets ? LeagueHost.Money : 0, e?.State.Book.Bets.Count(b => b.State == BetState.Open) ?? 0);
    }

    // --- the screen -----------------------------------------------------

    private void Build(RectTransform root)
    {
        _builtTheme = Ui.ThemeTeam;
        // Fill the game's own mail-viewer rect, hiding the computer's
        // mail list and mail reader - those widgets would paint over the
        // screen otherwise - and adding the LeagueNet screen inside it.
        var area = MailArea(root) ?? (0.01f, 0.01f, 0.99f, 0.88f);
        // These are hidden only after MailArea has measured them.
        foreach (var name in new[] { "VmaiList", "VmailDisplay" })
            transform.Find(name)?.gameObject.SetActive(false);

        _root = Ui.Rect(transform, "LeagueNetUI", area.Item1, area.Item2, area.Item3, area.Item4);
        Ui.Panel(_root, "Client", Ui.Face);
        var mastPanel = Ui.Panel(_root, "Mast", Ui.Mast, .005f, .905f, .995f, .995f);
        _mastImage = mastPanel.GetComponent<Image>();
        var block = Ui.Panel(mastPanel, "Block", Ui.MastBlock, .01f, .2f, .026f, .8f);
        _blockImage = block.GetComponent<Image>();
        _mastTitle = Ui.Label(mastPanel, "<b>U.A.S. LEAGUE</b>", .05f, Ui.MastText, .036f, 0f, .55f, 1f, TextAlignmentOptions.Left, Ui.Title, false);
        _mastRight = Ui.Rect(mastPanel, "MastRight", .5f, 0f, .985f, 1f);
        _mastMid = Ui.Rect(mastPanel, "MastMid", .36f, .12f, .55f, .88f);

        _tabs = Ui.Rect(_root, "Tabs", .005f, .835f, .995f, .9f);

        // The page sits between the tab row and the ticker.
        var window = Ui.Framed(_root, "Page", Ui.Paper, false, .005f, .088f, .995f, .830f, .004f);
        _body = Ui.Rect(window.Item2, "Body", .015f, .02f, .985f, .98f);

        // The ticker masks the line that slides across it.
        var ticker = Ui.Framed(_root, "Ticker", Ui.Ticker, false, .005f, .005f, .995f, .083f, .004f);
        _ticker = ticker.Item2;
        // Clips the ticker line, which is wider than the strip while it slides.
        _ticker.gameObject.AddComponent<RectMask2D>();
        // Any earlier ticker text belonged to the old frame. Render's call to Ticker makes a new
        // one.
        _tickerText = null;
    }

    /// <summary>
    /// The mail app's display rect, in the cruncher's own coordinates. The
    /// corners of the game's list and reader are read rather than assumed;
    /// null when they are missing or too small.
    /// </summary>
    private (float, float, float, float)? MailArea(RectTransform root)
    {
        // Bounds start inverted so the first corner read sets all four.
        float x0 = 1f, y0 = 1f, x1 = 0f, y1 = 0f;
        bool found = false;
        // GetWorldCorners fills a four-element Il2Cpp array.
        Il2CppStructArray<Vector3> corners = new(4);
        var screen = root.rect;
        foreach (var name in new[] { "VmaiList", "VmailDisplay" })
        {
            var rt = transform.Find(name)?.GetComponent<RectTransform>();
            if (rt == null) continue;
            rt.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                // Each corner goes from world space into root-local space and then to a 0..1
                // fraction of the root rect. A point at xMin plus half the width gives x = 0.5.
                var local = root.InverseTransformPoint(corners[i]);
                float x = (local.x - screen.xMin) / screen.width;
                float y = (local.y - screen.yMin) / screen.height;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            found = true;
        }
        // A union narrower or shorter than 0.3 of the screen counts as unusable.
        if (!found || x1 - x0 < .3f || y1 - y0 < .3f) return null;
        return (Math.Clamp(x0, 0f, 1f), Math.Clamp(y0, 0f, 1f),
                Math.Clamp(x1, 0f, 1f), Math.Clamp(y1, 0f, 1f));
    }

    internal void GoTo(Tab tab) { _tab = tab; _page = 0; _signature = ""; }
    internal void Turn(int delta) { _page = Math.Max(0, _page + delta); _signature = ""; }
    internal void PickTeam(int t) { _team = t; _signature = ""; }

    private void Render()
    {
        int favourite = Plugin.FavouriteTeam.Value;
        // Only teams 0 to 4 theme the screen. Any other value means no theme, -1.
        if (favourite < 0 || favourite > 4) favourite = -1;
        if (favourite != Ui.ThemeTeam || favourite != _builtTheme)
        {
            Ui.ApplyTheme(favourite);
            if (_root != null)
            {
                // Destroy takes effect at frame end, so deactivating first stops the old frame
                // from drawing under the new one.
                _root.gameObject.SetActive(false);
                Destroy(_root.gameObject);
            }
            Build(GetComponent<RectTransform>());
        }
        if (_mastImage != null)
        {
            // Dithered mast background in the theme's shades.
            _mastImage.color = Color.white;
            // The mast colour now comes from the dither sprite, so the image tint is reset to
            // white.
            _mastImage.sprite = Ui.DitherFor(_mastImage.rectTransform, Ui.Mast, Ui.MastShade);
        }
        if (_blockImage != null) _blockImage.color = Ui.MastBlock;
        if (_mastTitle != null) _mastTitle.color = Ui.MastText;

        Ui.Clear(_mastRight); Ui.Clear(_tabs); Ui.Clear(_body); Ui.Clear(_ticker); Ui.Clear(_mastMid);
        // Stale callbacks for widgets just cleared would otherwise keep firing on each blink.
        Ui.Blinkers.Clear();

        var e = LeagueHost.Engine;
        var sd = SessionData.Instance;
        // Game time counts hours, so its floor over 24 is the day. For example, 50.5 gives DAY 2.
        string clock = sd != null ? $"DAY {Math.Floor(sd.gameTime / 24f)} {Plugin.Clock(sd.decimalClock)}" : "";
        string edition = e == null ? "" : $"S{e.State.Season} · {StageLabel(e).ToUpperInvariant()}";
        Ui.Label(_mastRight, edition + "   " + clock, .04f, Ui.MastText, 0f, 0f, 1f, 1f, TextAlignmentOptions.Right, Ui.Caps, false);
        if (Director.Live is { Started: true, Committed: false })
        {
            // Audio is switchable while a match is live.
            bool on = Plugin.LiveAudio.Value;
            // The toggle stops the cruncher sound right away when turned off and empties the
            // signature to redraw the label.
            Ui.Button(_mastMid, on ? "<b>SOUND ON</b>" : "SOUND OFF", () =>
            {
                Plugin.LiveAudio.Value = !Plugin.LiveAudio.Value;
                if (!Plugin.LiveAudio.Value) Director.StopCruncherSound();
                _signature = "";
            }, 0f, 0f, 1f, 1f, !on, .036f, on ? Ui.Live : (Color?)null, on ? Ui.Light : (Color?)null);
        }

        // Five tabs give widths of 0.2, each inset by .002 on both sides to leave a gap.
        float w = 1f / Tabs.Length;
        for (int i = 0; i < Tabs.Length; i++)
        {
            var (tab, label) = Tabs[i];
            bool on = _tab == tab
                // The live page lights FRONT, the league pages light LEAGUE.
                || (tab == Tab.Front && _tab == Tab.Live)
                || (tab == Tab.Table && IsLeague(_tab));
            // The lambda captures this iteration's tab, so each button goes to its own tab.
            Ui.Button(_tabs, label, () => GoTo(tab), i * w + .002f, .05f, (i + 1) * w - .002f, .95f, on, .042f);
        }

        Ticker(e);

        // Without an engine, only the mast, tabs and ticker are drawn.
        if (e == null)
        {
            Ui.Label(_body, "No league data yet. Load a save to start the season.", .044f, Ui.Grey,
                0f, 0f, 1f, 1f, TextAlignmentOptions.Center, null, false);
            return;
        }

        RectTransform page = _body;
        if (IsLeague(_tab))
        {
            // Outer edges sit flush and inner edges are inset by .004. The strip fills .905 to 1,
            // and the page below stops at .885.
            float pw = 1f / LeaguePages.Length;
            for (int i = 0; i < LeaguePages.Length; i++)
            {
                var (tab, label) = LeaguePages[i];
                Ui.Button(_body, label, () => GoTo(tab),
                    i * pw + (i == 0 ? 0f : .004f), .905f,
                    (i + 1) * pw - (i == LeaguePages.Length - 1 ? 0f : .004f), 1f, _tab == tab, .038f);
            }
            page = Ui.Rect(_body, "LeaguePage", 0f, 0f, 1f, .885f);
        }

        // Front, Teams, News, Bets and Live draw into the whole body. League sub-pages draw into
        // the smaller rect under their strip.
        if (_tab == Tab.Front) Pages.Front(this, _body, e);
        else if (_tab == Tab.Scores) Pages.Scores(this, page, e, _page);
        else if (_tab == Tab.Table) Pages.Table(page, e);
        else if (_tab == Tab.Schedule) Pages.Schedule(page, e);
        else if (_tab == Tab.Teams) Pages.Teams(this, _body, e, _team);
        else if (_tab == Tab.Stats) Pages.Stats(page, e);
        else if (_tab == Tab.Rules) Pages.RulesPage(this, page, _page);
        else if (_tab == Tab.News) Pages.News(this, _body, e, _page);
        else if (_tab == Tab.Bets) BetsPage.Draw(this, _body, e, _page);
        else if (_tab == Tab.Live) Pages.Live(this, _body, e);
    }

    private void Ticker(LeagueEngine? e)
    {
        string line = "";
        if (e == null)
            line = "LEAGUENET · THE U.A.S. LEAGUE ONLINE";
        else if (_tab == Tab.Bets && Plugin.BettingEnabled.Value)
            line = BetsPage.TickerText(e);
        else
        {
            var parts = new List<string>();
            // The three most recent played fixtures, taken as the highest Ids.
            var results = e.State.Fixtures.Where(f => f.Played).OrderByDescending(f => f.Id).Take(3)
                .Select(f => $"{Short(f.Team1).ToUpperInvariant()} {f.Score1} {Short(f.Team2).ToUpperInvariant()} {f.Score2}").ToList();
            if (results.Count > 0) parts.Add("<color=#FF5040>FINAL</color>  " + string.Join("  ·  ", results));
            var live = Director.Live;
            // A match counts as on air until it is committed.
            if (live is { Committed: false })
                parts.Add("<color=#FF5040>ON AIR</color>  " + Short(live.Setup.Fixture.Team1).ToUpperInvariant() + " v " + Short(live.Setup.Fixture.Team2).ToUpperInvariant());
            // Lowest-Id unplayed fixture, skipping the one on air. It is shown only when a kickoff
            // time is known.
            var next = e.State.Fixtures.Where(f => !f.Played && (live == null || f.Id != live.Setup.Fixture.Id)).OrderBy(f => f.Id).FirstOrDefault();
            var ks = LeagueHost.NextKickoffs(1);
            if (next != null && ks.Count > 0)
                parts.Add($"<color=#FFFF55>NEXT</color>  {Short(next.Team1).ToUpperInvariant()} v {Short(next.Team2).ToUpperInvariant()}  {Pages.Kickoff(ks[0])}");
            // Latest article that is not a match report.
            var hot = e.State.Articles.LastOrDefault(a => a.Kind != "match");
            if (hot != null && !string.IsNullOrEmpty(hot.Headline))
                parts.Add("<color=#55FFFF>NEWS</color>  " + hot.Headline.ToUpperInvariant());
            // Shown only when there is no result, live match, next fixture or headline.
            if (parts.Count == 0) parts.Add("SEASON " + e.State.Season + " STARTS SOON");
            line = string.Join("   ·   ", parts);
        }

        var text = Ui.Label(_ticker!, line, .040f, Ui.Light, 0f, 0f, 1f, 1f, TextAlignmentOptions.Left, Ui.Caps, false);
        // An unwrapped single line keeps its true width so the ticker can
        // slide it across instead of ellipsising it.
        text.overflowMode = TextOverflowModes.Overflow;
        var rt = text.rectTransform;
        // Anchored and pivoted on the left edge, so the anchored x is the line's left edge
        // measured from the ticker's left.
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, .5f);
        _tickerWidth = Mathf.Max(.01f, text.preferredWidth);
        rt.sizeDelta = new Vector2(_tickerWidth, rt.sizeDelta.y);
        _tickerText = text;
        PlaceTicker();
    }

    private void ScrollTicker()
    {
        if (_tickerText == null || _ticker == null) return;
        float width = _ticker.rect.width;
        // Speed is one ticker width per seven seconds, so a 700-pixel strip moves 100 pixels a
        // second.
        if (Plugin.AnimatedAds.Value)
            _tickerOffset += Time.unscaledDeltaTime * width / 7f;
        else
            _tickerOffset = width - Ui.Size(.01f);
        // Offset beyond width plus line width means the line's right edge has passed the left
        // edge. Resetting to 0 starts it again at the right edge.
        if (_tickerOffset > width + _tickerWidth) _tickerOffset = 0f;
        PlaceTicker();
    }

    private void PlaceTicker()
    {
        if (_tickerText == null || _ticker == null) return;
        _tickerText.rectTransform.anchoredPosition = new Vector2(_ticker.rect.width - _tickerOffset, 0f);
    }

    // --- shared helpers -------------------------------------------------

    internal static string StageLabel(LeagueEngine e)
    {
        // The stage comes from the lowest-Id unplayed fixture. When none is left, the label is
        // Playoffs.
        var next = e.State.Fixtures.Where(f => !f.Played).OrderBy(f => f.Id).FirstOrDefault();
        if (next == null) return "Playoffs";
        return next.Stage switch
        {
            Stage.Regular => $"Round {next.Round}",
            Stage.Semi => "District Series",
            _ => "Starch Series",
        };
    }
    /// <summary>
    /// Looks up a short name by team index in the roster table.
    /// </summary>
    internal static string Short(int team) => Roster.ShortNames[team];
    /// <summary>Sets the favourite team from inside the app.</summary>
    internal void SetFavourite(int t)
    {
        // Writing the config and emptying the signature makes the next tick re-theme and rebuild
        // if the team changed.
        Plugin.FavouriteTeam.Value = t;
        _signature = "";
    }
    internal int Team => _team;
}
