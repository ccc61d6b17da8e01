/*
 * Chooses and draws rotating sponsor ads for LeagueNet's ad slots. The ad copy lives in a text
 * file under the BepInEx config folder. Refresh checks the file's write time at most every two
 * real seconds and reparses it through Parse into two shared lists: one for Holy Smokes lines and
 * one for the rest. It falls back to the built-in copy when nothing usable is read. Pick maps a
 * caller's integer key onto those lists, and Draw builds the frame, picture, text and ribbon under
 * a parent, registering blink callbacks on Ui.Blinkers; callers never load anything first, because
 * every Pick runs Refresh.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRa.App;

/// <summary>
/// LeagueNet's ad slots.
///
/// The art is fixed (one picture per sponsor); what a slot says and who shows up is data:
/// one line per ad in BepInEx/config/garronex.ads.txt (sponsor | brand | slogan | burst). The file is read again
/// whenever it changes, so copy and rotation can be tweaked while the game is running, without recompiling.
/// </summary>
internal static class Ads
{
    #region The sponsors

    /// <summary>
    /// Colour set for one sponsor. Id is matched against the lowercased first field of each ad line
    /// and names the picture ad_&lt;Id&gt;.png that Draw asks for; the other fields are hex strings
    /// handed to Ui.Hex.
    /// </summary>
    private sealed class Style
    {
        public string Id, Ink, Shadow, Border, Alt, Ribbon;   // identifier, ink/shadow of the logo, frame colours, ribbon
    }

    /// <summary>
    /// One parsed ad line with its sponsor's Style. Brand is never empty once Parse accepts a line,
    /// while Slogan and Burst may be empty.
    /// </summary>
    private sealed class Copy
    {
        public Style Style;
        public string Brand, Slogan, Burst;
    }

    private static Style S(string id, string ink, string shadow, string border, string alt, string ribbon)
        => new Style { Id = id, Ink = ink, Shadow = shadow, Border = border, Alt = alt, Ribbon = ribbon };
    /// <summary>
    /// Searched linearly by Id in Parse. A sponsor id not listed here makes its line rejected as
    /// unknown, so a new sponsor needs an entry here as well as its ad_&lt;id&gt;.png picture.
    /// </summary>
    private static readonly Style[] Styles =
    {
        S("starchkola",  "FFFFFF", "000000", "FFFF55", "55FFFF", "FFFF55"),
        S("gemsteader",  "FFFFFF", "000000", "FFFF55", "FF5555", "FFFF55"),
        S("yellowbeaks", "FFFF55", "000000", "FFFF55", "FF55FF", "FF5555"),
        S("holysmokes",  "FFFFFF", "000000", "FFFF55", "55FFFF", "FFFF55"),  //    no slot of its own
        S("synthmilk",   "0000AA", "FFFFFF", "55FFFF", "FFFF55", "FF55FF"),
        S("elgen",       "FFFFFF", "000000", "FF55FF", "FFFF55", "FFFF55"),
        S("kaizen",      "FFFFFF", "000000", "FF55FF", "55FFFF", "55FFFF"),
        S("candor",      "FFFFFF", "000000", "55FF55", "FF55FF", "55FF55"),
        S("kensington",  "FFFF55", "000000", "FFFF55", "FF5555", "FF5555"),
        S("krueger",     "FFFFFF", "000000", "FFFF55", "55FFFF", "FFFF55"),
        S("synthbeef",   "FFFFFF", "000000", "FF5555", "55FF55", "55FF55"),
    };
    #endregion

    #region The copy file

    internal static string FilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, FileName);
    internal const string FileName = "garronex.ads.txt";
    /// <summary>
    /// Caps applied after Clean in Parse; longer text is cut and reported as a problem.
    /// </summary>
    internal const int BrandMax = 18, SloganMax = 22, BurstMax = 16;

    // One line per ad: sponsor | brand | slogan | burst. The sponsor decides the picture (see Styles).
    // Holy Smokes has no picture of its own: it takes over about 3 in 8 of the Yellow Beaks slots.
    private const string DefaultFile =
"# LeagueNet ad copy. One ad per line:\n" +
"#\n" +
"#     sponsor | brand | slogan | burst\n" +
"#\n" +
"# The sponsor sets the logo and the colours. It must be one of:\n" +
"#     starchkola, gemsteader, yellowbeaks, holysmokes, synthmilk, elgen, kaizen, candor, kensington, krueger, synthbeef\n" +
"# A sponsor may have several lines. The ads rotate through every line, top to bottom.\n" +
"# Holy Smokes has no slot of its own: it takes over about 3 in 8 of the Yellow Beaks slots.\n" +
"#\n" +
"# Limits: brand 18 characters, slogan 22, burst 16. Longer text is cut. Text is shown in capitals.\n" +
"# Use plain letters, digits and basic punctuation; other symbols may be missing from the cruncher's fonts.\n" +
"# Lines starting with # are ignored. The file is read again whenever it changes, even while the game runs.\n" +
"# Delete the file to get the defaults back.\n" +
"\n" +
"starchkola  | STARCH KOLA       | PUT SOME LIFE INTO IT! | GRAB A STARCH\n" +
"gemsteader  | GEMSTEADER        | WHATEVER THE WEATHER   | REAL HOPS!\n" +
"yellowbeaks | YELLOW BEAKS      | FOR THE LONG NIGHTS    | UNFILTERED!\n" +
"holysmokes  | HOLY SMOKES       | A PILLAR OF FIRE       | HOSANNA!\n" +
"synthmilk   | SYNTHMILK         | DON'T HAVE A COW, MAN  | NOW 15% MILK!\n" +
"elgen       | ELLIOT GENETICS   | YOU, BUT BETTER        | NEW SYNCDISKS!\n" +
"kaizen      | KAIZEN-6 V-LOVE   | LOVE OPTIMISED         | FIND YOUR MATCH!\n" +
"candor      | CANDOR NEWS       | WE KNOW WHAT YOU WATCH | LIVE 24/7\n" +
"kensington  | KENSINGTON INDIGO | YOUR MONEY, OUR FUTURE | 0% APR*\n" +
"krueger     | KRUEGER MUSTARD   | SPREAD THE WORD        | EXTRA HOT!\n" +
"synthbeef   | SYNTH BEEF        | TASTES LIKE YESTERDAY  | LAB FRESH!\n";

    /// <summary>
    /// _main holds every non-Holy-Smokes line in file order, and _holy holds the Holy Smokes lines.
    /// Parse replaces both lists wholesale, so a reload never mixes old and new copy.
    /// </summary>
    private static List<Copy> _main = new List<Copy>(), _holy = new List<Copy>();
    /// <summary>
    /// Unscaled time before which Refresh skips the disk; it is pushed 2 s ahead on each check.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// UTC write time of the file as last parsed; an unchanged stamp skips reparsing.
    /// </summary>
    private static System.DateTime _stamp = System.DateTime.MinValue;
    /// <summary>
    /// False until the first Refresh finishes, which makes that first call bypass both the time
    /// throttle and the stamp check.
    /// </summary>
    private static bool _loaded;

    /// <summary>Which ad is up: moves on every AdSeconds real seconds (at least 2).</summary>
    internal static int Rotation => (int)(UnityEngine.Time.unscaledTime / UnityEngine.Mathf.Max(2f, Plugin.AdSeconds.Value));

    private static void Refresh()
    {
        // Pick calls this for every ad drawn, so after the first load the file is looked at no
        // more than once every 2 real seconds.
        if (_loaded && UnityEngine.Time.unscaledTime < _nextCheck) return;
        _nextCheck = UnityEngine.Time.unscaledTime + 2f;
        try
        {
            string path = FilePath;
            if (!System.IO.File.Exists(path))       // leave a copy to edit, with the options
                System.IO.File.WriteAllText(path, DefaultFile.Replace("\r\n", "\n").Replace("\n", System.Environment.NewLine));
            var stamp = System.IO.File.GetLastWriteTimeUtc(path);
            // Saving the file changes its write time, which triggers a reparse even if the text is
            // identical.
            if (_loaded && stamp == _stamp) return;
            var problems = new List<string>();
            Parse(System.IO.File.ReadAllText(path), problems);
            // The stamp is recorded even when the file proves unusable, so a broken file stays on
            // the defaults without being reparsed and re-reported every 2 seconds until it is
            // edited again.
            _stamp = stamp;
            // A file with only Holy Smokes lines also lands here, because Pick reaches _holy only
            // through Yellow Beaks lines in _main. Parsing the defaults replaces _holy as well.
            if (_main.Count == 0) { problems.Add("no usable ads in the file; using the built-in ones"); Parse(DefaultFile, new List<string>()); }
            // Only the first eight problems are joined into the message.
            Plugin.Out($"Ads: {_main.Count + _holy.Count} lines read from {FileName}." +
                       (problems.Count > 0 ? " Problems: " + string.Join("; ", problems.Take(8)) : ""));
        }
        catch (System.Exception e)
        {
            // Defaults are filled in only when nothing is loaded, so a previously good set stays
            // in use after a later read error. The failure is logged only before the first
            // successful load, since _loaded is set either way.
            if (_main.Count == 0) Parse(DefaultFile, new List<string>());
            if (!_loaded) Plugin.Out("!! ads file: " + e.Message + " (using the built-in ads)");
        }
        _loaded = true;
    }

    /// <summary>
    /// Builds fresh lists and swaps them in only at the end, adding one message per rejected or cut
    /// line to problems. n counts physical lines from 1. Splitting on '\n' leaves a '\r' on Windows
    /// line endings, which Trim removes.
    /// </summary>
    private static void Parse(string text, List<string> problems)
    {
        var main = new List<Copy>();
        var holy = new List<Copy>();
        int n = 0;
        foreach (string line in text.Split('\n'))
        {
            n++;
            string t = line.Trim();
            // Blank lines and comment lines are skipped but still counted, so reported line
            // numbers match an editor's.
            if (t.Length == 0 || t[0] == '#') continue;
            string[] parts = t.Split('|');
            // Sponsor and brand are required. A missing slogan or burst becomes empty, and fields
            // after the fourth are ignored.
            if (parts.Length < 2) { problems.Add($"line {n}: expected sponsor | brand | slogan | burst"); continue; }

            // Case and surrounding spaces are ignored, so " YellowBeaks " selects the yellowbeaks
            // style.
            string id = parts[0].Trim().ToLowerInvariant();
            Style style = Styles.FirstOrDefault(s => s.Id == id);
            if (style == null) { problems.Add($"line {n}: unknown sponsor '{id}'"); continue; }

            // Returns field i cleaned, or empty when the line has fewer fields. Over max, the text
            // is cut and any trailing spaces left by the cut are trimmed: a 25-character slogan
            // keeps its first 22 characters and adds one problem.
            string Field(int i, int max, string what)
            {
                string v = i < parts.Length ? Clean(parts[i]) : "";
                if (v.Length > max) { problems.Add($"line {n}: {what} cut to {max} characters"); v = v.Substring(0, max).TrimEnd(); }
                return v;
            }
            var c = new Copy { Style = style, Brand = Field(1, BrandMax, "brand"), Slogan = Field(2, SloganMax, "slogan"), Burst = Field(3, BurstMax, "burst") };
            // The check runs after cleaning, so a brand made only of stripped characters also
            // rejects the line.
            if (c.Brand.Length == 0) { problems.Add($"line {n}: no brand"); continue; }
            (id == "holysmokes" ? holy : main).Add(c);
        }
        _main = main; _holy = holy;
    }

    /// <summary>
    /// Uppercases the text, then keeps only printable ASCII from space to tilde, minus &lt; and
    /// &gt;. Characters outside that range are dropped, not replaced, and no field can open a
    /// rich-text tag inside the &lt;b&gt; wrapping Draw adds.
    /// </summary>
    private static string Clean(string s)
        => new string(s.Trim().ToUpperInvariant().Where(c => c >= ' ' && c <= '~' && c != '<' && c != '>').ToArray());

    private static Copy Pick(int key)
    {
        Refresh();
        if (_main.Count == 0) return null;
        // The double modulo keeps the index in range for negative keys: key -1 with 10 main lines
        // gives ((-1 % 10) + 10) % 10 = 9.
        int i = ((key % _main.Count) + _main.Count) % _main.Count;
        // For a Yellow Beaks line, the low three bits of key*7919 decide the swap; because 7919 is
        // odd, each key residue mod 8 maps to a distinct residue, and values 0 to 2 of 0 to 7 give
        // the 3 in 8. With the default 10 main lines, key 22 lands on Yellow Beaks and 174218 & 7
        // = 2, so Holy Smokes shows; key 12 gives 4 and keeps Yellow Beaks.
        Copy c = _main[i];
        // Yellow Beaks runs Holy Smokes in about 3 slots out of 8.
        if (c.Style.Id == "yellowbeaks" && _holy.Count > 0 && ((key * 7919) & 7) < 3) c = _holy[((key) & 0x7fffffff) % _holy.Count];
        return c;
    }
    #endregion

    #region Drawing

    /// <summary>
    /// Draws one ad filling x0..x1, y0..y1 of the parent. The brand, slogan and burst are each drawn on their own
    /// line and shrunk to fit.
    /// </summary>
    internal static void Draw(Transform parent, int key, float x0, float y0, float x1, float y1)
    {
        Copy c = Pick(key);
        // Nothing is drawn when no ads are loaded.
        if (c == null) return;
        Style style = c.Style;
        Color border = Ui.Hex(style.Border), alt = Ui.Hex(style.Alt);
        RectTransform frame = Ui.Panel(parent, "Ad", border, x0, y0, x1, y1);
        var frameImage = frame.GetComponent<UnityEngine.UI.Image>();
        // The callback sets the frame to alt when passed true and back to border when false; it
        // captures frameImage, so the blinker keeps a reference to this frame.
        Ui.Blinkers.Add(on => frameImage.color = on ? alt : border);

        float pad = Ui.Size(0.009f);   // inside the frame
        RectTransform body = Ui.Picture(frame, $"ad_{style.Id}.png", 0f, 0f, 1f, 1f);
        // The picture fills the frame through 0..1 anchors, then is inset by pad on every side so
        // the coloured frame shows as a border.
        body.offsetMin = new Vector2(pad, pad);
        body.offsetMax = new Vector2(-pad, -pad);

        var ink = Ui.Hex(style.Ink);
        var shadow = Ui.Hex(style.Shadow);
        // Positions are fractions of the picture: the brand takes 0.66 to 0.99 of the height and
        // the slogan 0.37 to 0.66, both from 0.28 of the width, leaving the left part of the
        // picture uncovered.
        Ui.Shadowed(body, "<b>" + c.Brand + "</b>", 0.044f, ink, shadow, 0.28f, 0.66f, 0.985f, 0.99f,
                    TextAlignmentOptions.MidlineLeft, Ui.Title, 0.032f);
        if (c.Slogan.Length > 0)
            Ui.Shadowed(body, c.Slogan, 0.040f, ink, shadow, 0.28f, 0.37f, 0.985f, 0.66f,
                        TextAlignmentOptions.MidlineLeft, Ui.Caps, 0.030f);
        if (c.Burst.Length > 0)
        {
            // The ribbon covers the lower right, 0.33 to 0.995 wide and 0 to 0.38 high, just
            // overlapping the slogan band, and is tinted with the sponsor's ribbon colour.
            RectTransform ribbon = Ui.Picture(body, "ad_ribbon.png", 0.33f, 0f, 0.995f, 0.38f, Ui.Hex(style.Ribbon));
            Ui.ShrinkToFit(Ui.Label(ribbon, "<b>" + c.Burst + "</b>", 0.040f, Color.black, 0.04f, 0.15f, 0.94f, 1f,
                                    TextAlignmentOptions.Center, Ui.Caps, false), 0.04f, 0.03f);
            var go = ribbon.gameObject;
            // Hidden while the blinker is on, when the frame shows its alternate colour, so the
            // two alternate.
            Ui.Blinkers.Add(on => go.SetActive(!on));
        }
    }
    #endregion
}
