using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SyleRa.App;

/// <summary>
/// Building blocks shared by every screen: solid panels, bevelled frames, a 4x4
/// Bayer dither, stripes and the text styles.
///
/// Sizes are written as fractions of the panel height and turned into units by
/// Ui.Size, so the look does not change if the window does.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// The game's own button click, handed to every Clickable. May be null, in
    /// which case buttons stay silent.
    /// </summary>
    internal static AudioEvent ClickSound;

    /// <summary>
    /// The unthemed colours ApplyTheme(-1) puts back.
    /// </summary>
    private const string DefaultFace = "C0C0C0";
    private const string DefaultPaper = "F4F4F0";
    private const string DefaultPaperDark = "DEDEDA";
    private const string DefaultMast = "7A7A7A";
    private const string DefaultMastText = "FFFFFF";
    private const string DefaultBlock = "C0C0C0";
    private const string DefaultAccent = "B0281E";

    /// <summary>
    /// Text smaller than this is drawn with the style's dilated (heavy) material
    /// where there is one.
    /// </summary>
    private const float HeavyBelow = 0.05f;

    /// <summary>
    /// The smallest step the kit draws in, as a fraction of the panel height.
    /// The drop shadow and the dither cells are built from it.
    /// </summary>
    internal const float Pixel = 0.0045f;

    /// <summary>Which of its two phases a blinking element is in</summary>
    internal static bool BlinkPhase;

    /// <summary>
    /// Each team's mast / mast text / mast block, and its accent, in team order.
    /// </summary>
    private static readonly (string Mast, string Text, string Block, string Accent)[] Themes = new (string, string, string, string)[]
    {
        // Red
        ("C8101C", "FFFFFF", "FFFFFF", "C8101C"),
        // Purple
        ("8E24D8", "FFFFFF", "F0D0FF", "8E24D8"),
        // Yellow
        ("E0B020", "000000", "000000", "8A6A00"),
        // Blue
        ("1F4BB0", "FFFFFF", "BFD3FF", "1F4BB0"),
        // Magenta
        ("D6337F", "FFFFFF", "FFD6E8", "D6337F"),
    };

    /// <summary>
    /// Repaint the whole kit in one team's colours. Called with the team, or with
    /// -1 to put it back, and everything between reads the colours afterwards.
    /// </summary>
    internal static void ApplyTheme(int team)
    {
        // Any team outside the table, -1 included, restores every themed colour to its default.
        if (team < 0 || team >= Themes.Length) { ThemeTeam = -1; Mast = Hex(DefaultMast); MastText = Hex(DefaultMastText); MastBlock = Hex(DefaultBlock); Accent = Hex(DefaultAccent); Face = Hex(DefaultFace); Paper = Hex(DefaultPaper); PaperDark = Hex(DefaultPaperDark); BevelLight = Hex(DefaultMastText); BevelShade = Hex("808080"); return; }
        ThemeTeam = team;
        (string m, string t, string b, string a) = Themes[team];
        Mast = Hex(m); MastText = Hex(t); MastBlock = Hex(b); Accent = Hex(a);
        // The face and bevel are the mast lightened and darkened by fixed
        // amounts; the second team is pushed further and then given its own
        // hand-picked lavenders.
        float strength = team == 1 ? 1.45f : 1f;
        // For every team but the second, Face is 58% of the way from the mast to white, BevelLight
        // 88%, BevelShade 30% toward black, Paper 6% toward the mast and PaperDark 22%.
        Face = Color.Lerp(Mast, Color.white, 1f - 0.42f * strength);
        BevelLight = Color.Lerp(Mast, Color.white, 1f - 0.12f * strength);
        BevelShade = Color.Lerp(Mast, Color.black, 0.3f);
        Paper = Color.Lerp(Hex(DefaultPaper), Mast, 0.06f * strength * strength);
        PaperDark = Color.Lerp(Hex(DefaultPaper), Mast, 0.22f * strength);
        // This must come after the blends above, because it overwrites all five colours for the
        // second team.
        if (team == 1) { Face = Hex("D49AFF"); BevelLight = Hex("F3E0FF"); BevelShade = Hex("8A3FD0"); Paper = Hex("F7EEFF"); PaperDark = Hex("E7CCFF"); }
    }

    /// <summary>A colour from six hex digits; magenta if they do not parse</summary>
    internal static Color Hex(string hex)
    {
        // Callers pass digits without the '#'.
        return ColorUtility.TryParseHtmlString("#" + hex, out Color c) ? c : Color.magenta;
    }

    internal static string Tag(Color c)
    {
        return "#" + ColorUtility.ToHtmlStringRGB(c);
    }

    /// <summary>All sizes in this kit are fractions of the panel height, so a 6% button is the same on any window</summary>
    internal static float Size(float fraction)
    {
        // Height starts at 1, so until it is set a fraction comes out unchanged.
        return Height * fraction;
    }

    /// <summary>Take a style's font, material and font style off an existing label</summary>
    internal static void CopyFont(TextMeshProUGUI from, FontSpec to)
    {
        if (from == null) return;
        // A null font or material on the source keeps the style's own; the font style is always
        // copied.
        to.Font = from.font ?? to.Font;
        to.Material = from.fontSharedMaterial ?? to.Material;
        to.Style = from.fontStyle;
    }

    internal sealed class FontSpec
    {
        public TMP_FontAsset Font;

        /// <summary>The material the dilated copy is built from. Several faces share
        /// one shader but carry different atlases, so swapping an atlas means keeping
        /// the material that points at it.</summary>
        public Material Material;

        /// <summary>Only set when the material has a _FaceDilate to push</summary>
        public Material Heavy;

        public FontStyles Style;
    }

    internal enum TextSmoothing
    {
        Off = 0,
        Smooth = 1,
        SmoothMip = 2,
    }

    /// <summary>The three text styles every label is drawn in</summary>
    internal static readonly FontSpec Body = new FontSpec(), Caps = new FontSpec(), Title = new FontSpec();

    /// <summary>Screen height in UGUI units; Ui.Size scales every fraction by it.</summary>
    internal static float Height = 1f;

    private static readonly Dictionary<string, (TMP_FontAsset Font, Material Material)> SmoothFontCache = new Dictionary<string, (TMP_FontAsset Font, Material Material)>();

    internal static string SmoothFonts(TextSmoothing mode)
    {
        // Off changes nothing, so fonts already swapped by an earlier call stay swapped.
        if (mode == TextSmoothing.Off) return "off";
        // Swap each style's font for a copy whose atlas is filtered bilinear
        // (trilinear with mips), cached per font, material and mode.
        List<string> notes = new List<string>();
        foreach ((string Label, FontSpec Spec) in new[] { ("body", Body), ("caps", Caps), ("title", Title) })
        {
            if (Spec.Font == null) continue;
            string key = Spec.Font.GetInstanceID() + "|" + (Spec.Material != null ? Spec.Material.GetInstanceID() : 0) + "|" + mode.ToString();
            // A cached entry whose font or material has been destroyed, or that failed to build,
            // is built again. Failures are retried on every call.
            if (!SmoothFontCache.TryGetValue(key, out (TMP_FontAsset Font, Material Material) font) || font.Font == null || font.Material == null)
            {
                try { font = MakeSmoothFont(Spec.Font, Spec.Material, mode == TextSmoothing.SmoothMip, notes); }
                catch (Exception ex) { font = (null, null); notes.Add(Label + ": failed (" + ex.Message + ")"); }
                SmoothFontCache[key] = font;
            }
            // The style is changed only when a copy was built; otherwise it keeps its font and
            // material.
            if (font.Font != null) { Spec.Font = font.Font; Spec.Material = font.Material; }
        }
        // Duplicate notes are collapsed into one.
        return mode + (notes.Count > 0 ? ": " + string.Join("; ", new HashSet<string>(notes)) : "");
    }

    private static (TMP_FontAsset Font, Material Material) MakeSmoothFont(TMP_FontAsset font, Material material, bool mips, List<string> notes)
    {
        // Copy the atlas through a render texture rather than changing
        // filterMode on the shared texture.
        Texture2D source = font.atlasTexture;
        Material baseMaterial = material != null ? material : font.material;
        if (source == null || baseMaterial == null) { notes.Add(font.name + ": no atlas"); return (null, null); }
        // Linear read/write keeps the atlas values from passing through an sRGB conversion. The
        // Blit works even when the source atlas is not CPU-readable.
        RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        RenderTexture prev = RenderTexture.active;
        Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, mips, true);
        try
        {
            Graphics.Blit(source, target);
            // ReadPixels reads from the active render texture, so this must be set before it; the
            // finally block always puts the previous one back.
            RenderTexture.active = target;
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            copy.Apply(updateMipmaps: mips, makeNoLongerReadable: true);
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(target); }
        copy.name = font.name + " atlas (LeagueNet smooth)";
        copy.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
        copy.wrapMode = TextureWrapMode.Clamp;
        // Kept across scene loads and never saved with a scene.
        copy.hideFlags = HideFlags.HideAndDontSave;
        Material smooth = new Material(baseMaterial) { name = baseMaterial.name + " (LeagueNet smooth)", hideFlags = HideFlags.HideAndDontSave };
        smooth.mainTexture = copy;
        TMP_FontAsset clone = UnityEngine.Object.Instantiate(font);
        clone.name = font.name + " (LeagueNet smooth)";
        clone.hideFlags = HideFlags.HideAndDontSave;
        // Static stops TextMeshPro from adding glyphs to the copied atlas, so characters not
        // already in it are not drawn in the smooth face. A failure to set it is ignored.
        try { clone.atlasPopulationMode = AtlasPopulationMode.Static; } catch { }
        // Both the atlas array and the single atlas field are pointed at the copy.
        Il2CppReferenceArray<Texture2D> atlases = new Il2CppReferenceArray<Texture2D>(1); atlases[0] = copy;
        clone.atlasTextures = atlases;
        clone.m_AtlasTexture = copy;
        // Set the material on the clone up front so it points at the copied atlas.
        clone.material = smooth;
        notes.Add($"{font.name} {source.width}x{source.height} {source.format} was {source.filterMode}");
        return (clone, smooth);
    }

    internal static string MakeHeavy(float weight)
    {
        List<string> notes = new List<string>();
        foreach ((string Label, FontSpec Spec) in new[] { ("body", Body), ("caps", Caps), ("title", Title) })
        {
            // Cleared first so that a style whose material can no longer dilate does not keep an
            // older heavy copy.
            Spec.Heavy = null;
            Material source = Spec.Material;
            string sh = source != null && source.shader != null ? source.shader.name : "none";
            bool dilatable = source != null && source.HasProperty("_FaceDilate");
            // Heavy is copied from the style's current Material, so calling this before
            // SmoothFonts leaves the heavy copy on the old atlas. A weight of 0.001 or less leaves
            // Heavy null, and Label falls back to the normal material.
            if (dilatable && weight > 0.001f)
            {
                Material heavy = new Material(source) { name = source.name + " (LeagueNet heavy)", hideFlags = HideFlags.HideAndDontSave };
                // Example: a base dilate of 0 plus a weight of 0.2 gives 0.2, and a base of 0.9
                // plus 0.2 clamps to 1.
                heavy.SetFloat("_FaceDilate", Mathf.Clamp(source.GetFloat("_FaceDilate") + weight, -1f, 1f));
                Spec.Heavy = heavy;
            }
            notes.Add($"{Label} {(Spec.Font != null ? Spec.Font.name : "none")} [{sh}{(dilatable ? "" : ", no dilate")}] {Spec.Style}");
        }
        return string.Join("; ", notes);
    }

    // ----- solid rectangles --------------------------------------------------

    // The fixed colours of the kit.
    internal static readonly Color Ink = Hex("101018");
    internal static readonly Color Grey = Hex("505058");
    internal static readonly Color Rule = Hex("808080");
    internal static readonly Color Ticker = Hex("000000");
    internal static readonly Color Live = Hex("D8302A");
    internal static readonly Color Good = Hex("2F6B1E");
    internal static readonly Color Warn = Hex("8A5A00");

    internal static readonly Color Light = Hex("FFFFFF");

    internal static readonly Color Shade = Hex("808080");
    /// <summary>The outer edge of every framed panel</summary>
    internal static readonly Color Outline = Hex("000000");

    /// <summary>
    /// One colour per team, in team order, for the team chips.
    /// </summary>
    internal static readonly Color[] TeamColours =
    {
        /* Red    */ Hex("E3191C"),
        /* Purple */ Hex("8E2BC4"),
        /* Gold   */ Hex("E0B020"),
        /* Blue   */ Hex("2A55C0"),
        /* Pink   */ Hex("F0509A"),
    };
    // The themed colours. ApplyTheme repaints them from Themes when a favourite
    // team is set, and -1 puts the defaults back.
    internal static Color Face = Hex(DefaultFace);
    internal static Color Paper = Hex(DefaultPaper);
    internal static Color PaperDark = Hex(DefaultPaperDark);

    /// <summary>
    /// The lit and shaded edges of a framed panel.
    /// </summary>
    internal static Color BevelLight = Hex("FFFFFF");
    internal static Color BevelShade = Hex("808080");

    /// <summary>Which team the theme above is currently set to; -1 is the default</summary>
    internal static int ThemeTeam = -1;
    internal static Color Mast = Hex(DefaultMast);
    internal static Color MastText = Hex(DefaultMastText);
    internal static Color MastBlock = Hex(DefaultBlock);
    internal static Color Accent = Hex(DefaultAccent);

    internal static readonly List<Action<bool>> Blinkers = new List<Action<bool>>();

    /// <summary>An empty rectangle stretched over a normalized area of its parent</summary>
    internal static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
    {
        // The parent's layer is copied so the same camera draws the child.
        RectTransform rt = new GameObject(name) { layer = parent.gameObject.layer }.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(x0, y0);
        rt.anchorMax = new Vector2(x1, y1);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        return rt;
    }

    /// <summary>A rectangle drawn as a solid colour. This is the whole style.</summary>
    internal static RectTransform Panel(Transform parent, string name, Color colour, float x0 = 0f, float y0 = 0f, float x1 = 1f, float y1 = 1f)
    {
        RectTransform rt = Rect(parent, name, x0, y0, x1, y1);
        Image img = rt.gameObject.AddComponent<Image>();
        img.color = colour;
        // Plain panels never take clicks, so they do not block controls beneath them.
        img.raycastTarget = false;
        return rt;
    }

    /// <summary>A horizontal rule across a normalized rectangle</summary>
    internal static void HRule(Transform parent, float y, float x0 = 0f, float x1 = 1f, float thick = 0.0025f, Color? colour = null)
    {
        // The anchors collapse to a line at y, and the offsets give it a thickness. At a Height of
        // 1080 the default 0.0025 is 2.7 units, 1.35 either side.
        RectTransform r = Panel(parent, "Rule", colour ?? Rule, x0, y, x1, y);
        float half = Size(thick) / 2f;
        r.offsetMin = new Vector2(0f, -half);
        r.offsetMax = new Vector2(0f, half);
    }

    /// <summary>A vertical rule down a normalized rectangle</summary>
    internal static void VRule(Transform parent, float x, float y0 = 0f, float y1 = 1f, float thick = 0.0025f, Color? colour = null)
    {
        RectTransform r = Panel(parent, "VRule", colour ?? Rule, x, y0, x, y1);
        float half = Size(thick) / 2f;
        r.offsetMin = new Vector2(-half, 0f);
        r.offsetMax = new Vector2(half, 0f);
    }

    /// <summary>
    /// A rectangle inset from its parent by a fixed amount. offsetMin of (l,b)
    /// and offsetMax of (-r,-t) leaves a l/r/b/t gap on the edges, which is what
    /// a nested border panel is.
    /// </summary>
    private static RectTransform Inset(Transform parent, string name, Color colour,
        float l, float b, float r, float t)
    {
        RectTransform rt = Panel(parent, name, colour, 0f, 0f, 1f, 1f);
        rt.offsetMin = new Vector2(Size(l), Size(b));
        rt.offsetMax = new Vector2(-Size(r), -Size(t));
        return rt;
    }

    /// <summary>
    /// The house 3D-look frame: an outline, two bevel edges lit or shaded
    /// depending on raised, and the field inside. Returns the frame and the
    /// inner field.
    /// </summary>
    internal static (RectTransform Outer, RectTransform Field) Framed(Transform parent, string name,
        Color fill, bool raised, float x0, float y0, float x1, float y1, float bevel = 0.004f)
    {
        RectTransform outer = Panel(parent, name, Outline, x0, y0, x1, y1);
        // The inner edge starts where the outer one stops
        Inset(outer, "EdgeA", raised ? BevelLight : BevelShade, 0.003f, 0.003f, 0.003f, 0.003f);
        Inset(outer, "EdgeB", raised ? BevelShade : BevelLight, 0.003f + bevel, 0.003f, 0.003f, 0.003f + bevel);
        RectTransform field = Inset(outer, "Field", fill, 0.003f + bevel, 0.003f + bevel, 0.003f + bevel, 0.003f + bevel);
        return (outer, field);
    }

    // ----- text --------------------------------------------------------------

    /// <summary>
    /// A piece of text, sized as a fraction of the panel height. Word wrap is
    /// off by default, and then the rectangle is grown to hold one line.
    /// </summary>
    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color colour,
        float x0, float y0, float x1, float y1,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, FontSpec font = null, bool wrap = false)
    {
        font = font ?? Body;
        TextMeshProUGUI t = Rect(parent, "Text", x0, y0, x1, y1).gameObject.AddComponent<TextMeshProUGUI>();
        if (font.Font != null) t.font = font.Font;
        // Below the weight threshold the dilated material is used, where there is one.
        Material material = size < HeavyBelow && font.Heavy != null ? font.Heavy : font.Material;
        if (material != null) t.fontSharedMaterial = material;
        t.fontStyle = font.Style;
        t.raycastTarget = false;
        t.enableAutoSizing = false;
        t.enableWordWrapping = wrap;
        t.overflowMode = wrap ? TextOverflowModes.Truncate : TextOverflowModes.Ellipsis;
        t.richText = true;
        t.fontSize = Size(size);
        t.color = colour;
        t.alignment = align;
        // Applied only to single-line labels; wrapped text keeps its rectangle.
        if (!wrap) RoomForOneLine(t.rectTransform, Size(size), align);
        // Text last, once the style is set
        t.text = text;
        return t;
    }

    /// <summary>
    /// Give the rectangle room for one line at its own size (1.4 times the font
    /// size) before the first layout, so a single line is not squeezed into two.
    /// </summary>
    private static void RoomForOneLine(RectTransform rt, float fontSize, TextAlignmentOptions align)
    {
        float height = rt.rect.height;
        float want = fontSize * 1.4f;
        // A rectangle with no height yet has not been laid out, and is left alone.
        if (height <= 0f || height >= want) return;
        // Example: a 20-unit-tall rectangle holding 24-unit text wants 33.6, so it grows by 13.6,
        // or 6.8 each way when middle-aligned.
        float grow = want - height;
        // Middle-aligned text splits its slack both ways, so bottom and top
        // alignment pin the growth to the far edge instead.
        bool top = ((int)align & (int)VerticalAlignmentOptions.Top) != 0;
        bool bottom = ((int)align & (int)VerticalAlignmentOptions.Bottom) != 0;
        if (top) rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y - grow);
        else if (bottom) rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y + grow);
        else { rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y - grow / 2f); rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y + grow / 2f); }
    }

    // ----- controls ----------------------------------------------------------

    /// <summary>
    /// Give a panel a click and the game's own button press: a Button for the
    /// click and a ComputerOSUIComponent for the sound.
    /// </summary>
    internal static void Clickable(RectTransform rt, Action onClick)
    {
        Image img = rt.GetComponent<Image>();
        // Panels are created without raycasts; the click needs them back on. With no Image the
        // button has no target graphic.
        if (img != null) img.raycastTarget = true;
        Button b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        // The cast turns the managed Action into the IL2CPP delegate the listener list holds.
        b.onClick.AddListener((UnityAction)onClick);
        ComputerOSUIComponent sound = rt.gameObject.AddComponent<ComputerOSUIComponent>();
        sound.button = b;
        // When ClickSound is null, sfx keeps whatever the component holds by default.
        if (ClickSound != null) sound.sfx = ClickSound;
    }

    /// <summary>
    /// A push button with a centred label, raised, or sunk when pressed.
    /// </summary>
    internal static RectTransform Button(Transform parent, string text, Action onClick, float x0, float y0, float x1, float y1,
        bool pressed = false, float size = 0.036f, Color? fill = null, Color? ink = null)
    {
        (RectTransform outer, RectTransform field) = Framed(parent, "Button", fill ?? (pressed ? PaperDark : Face), !pressed, x0, y0, x1, y1, 0.003f);
        Clickable(outer, onClick);
        TextMeshProUGUI t = Label(field, text, size, ink ?? Ink, 0f, 0f, 1f, 1f, TextAlignmentOptions.Center, Caps);
        // Set after Label, which set Ellipsis, so a caption in a narrow button is not cut short.
        t.overflowMode = TextOverflowModes.Overflow;
        return outer;
    }

    /// <summary>A chip in a team's own colour; nothing for an unknown team</summary>
    internal static void TeamChip(Transform parent, int team, float x0, float y0, float x1, float y1)
    {
        if (team < 0 || team >= TeamColours.Length) return;
        Panel(parent, "Chip", TeamColours[team], x0, y0, x1, y1);
    }

    /// <summary>A bar scaled to a 30..75 range</summary>
    internal static void Bar(Transform parent, int value, float x0, float y0, float x1, float y1, Color colour)
    {
        Panel(parent, "BarBack", PaperDark, x0, y0, x1, y1);
        // Example: 30 or below draws an empty bar, 52 fills about 49%, and 75 or above fills it.
        float t = Mathf.Clamp01((value - 30) / 45f);
        Panel(parent, "BarFill", colour, x0, y0, x0 + (x1 - x0) * t, y1);
    }

    /// <summary>Throw a screen away before rebuilding it</summary>
    internal static void Clear(Transform parent)
    {
        // Destroy takes effect only at the end of the frame, so each child is hidden at once, and
        // the child count does not drop during the loop.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            GameObject go = parent.GetChild(i).gameObject;
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
    }

    // ----- embedded pictures -------------------------------------------------

    /// <summary>
    /// Pictures loaded from the assembly's embedded resources, point-sampled and
    /// cached by file name.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

    internal static Sprite LoadSprite(string file)
    {
        // A sprite that has been destroyed misses the cache and is loaded again. A missing
        // resource is not cached, so it is looked up on every call.
        if (Sprites.TryGetValue(file, out Sprite cached) && cached != null) return cached;
        using (Stream s = typeof(Ui).Assembly.GetManifestResourceStream("SyleRa." + file))
        {
            if (s == null) return null;
            using MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            // LoadImage resizes this 2x2 placeholder to the picture's own size.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, ms.ToArray(), markNonReadable: false)) { UnityEngine.Object.Destroy(t); return null; }
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "GarroNex_" + file;
            t.hideFlags = HideFlags.HideAndDontSave;
            Sprite sp = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            sp.name = t.name; sp.hideFlags = HideFlags.HideAndDontSave;
            Sprites[file] = sp; return sp;
        }
    }

    /// <summary>The desktop icon</summary>
    internal static Sprite MakeIcon() => LoadSprite("leaguenet.png");

    /// <summary>An embedded picture, kept at its own proportions</summary>
    internal static void Icon(Transform parent, string file, float x0 = 0f, float y0 = 0f, float x1 = 1f, float y1 = 1f)
    {
        Sprite art = LoadSprite(file);
        if (art == null) return;
        Image img = Rect(parent, "Icon", x0, y0, x1, y1).gameObject.AddComponent<Image>();
        img.sprite = art;
        img.preserveAspect = true;
        img.raycastTarget = false;
    }

    /// <summary>Same, full-bleed and optionally tinted</summary>
    internal static RectTransform Picture(Transform parent, string file, float x0, float y0, float x1, float y1, Color? tint = null)
    {
        RectTransform r = Rect(parent, "Picture", x0, y0, x1, y1);
        Sprite art = LoadSprite(file);
        // With no picture, the empty rectangle is still returned so callers can place things on
        // it.
        if (art == null) return r;
        Image img = r.gameObject.AddComponent<Image>();
        img.sprite = art;
        img.color = tint ?? Color.white;
        img.raycastTarget = false;
        return r;
    }

    // ----- generated dither masks ------------------------------------------

    /// <summary>
    /// An ordered dither with a 4x4 Bayer table, fading from the top colour to
    /// the bottom one. DitherFor builds the texture one texel per Pixel of the
    /// rectangle, so the cells stay the same size on any panel.
    /// </summary>
    private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
    private static readonly Dictionary<string, Sprite> Dithers = new Dictionary<string, Sprite>();

    internal static Sprite DitherSprite(int w, int h, Color top, Color bottom)
    {
        // Tag drops alpha, so colours that differ only in alpha share one cached sprite.
        string key = $"{w}x{h}:{Tag(top)}{Tag(bottom)}";
        if (Dithers.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        Color[] px = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            // Row 0 is the bottom of a Unity texture, so f runs from near 1 at the bottom to near
            // 0 at the top, and a texel takes the bottom colour when f beats its Bayer threshold.
            // With h = 4 and y = 1, f = 0.625 against thresholds 0.78, 0.28, 0.91 and 0.41, so two
            // of the four cells take the bottom colour.
            float f = 1f - (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
                px[y * w + x] = f > (Bayer[(y % 4) * 4 + x % 4] + 0.5f) / 16f ? bottom : top;
        }
        t.SetPixels(px); t.Apply();
        Sprite sp = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        sp.hideFlags = HideFlags.HideAndDontSave;
        Dithers[key] = sp;
        return sp;
    }

    internal static Sprite DitherFor(RectTransform rt, Color top, Color bottom)
    {
        // Cells are one Pixel of panel height. At a Height of 1080 a Pixel is about 4.86 units, so
        // a 200-unit-tall fade gets 41 rows. A rectangle that has no size yet falls to the 8x4
        // minimum.
        int w = Math.Clamp((int)(rt.rect.width / Size(Pixel)), 8, 512);
        int h = Math.Clamp((int)(rt.rect.height / Size(Pixel)), 4, 256);
        return DitherSprite(w, h, top, bottom);
    }

    internal static RectTransform Dither(Transform parent, string name,
        Color top, Color bottom, float x0, float y0, float x1, float y1)
    {
        RectTransform rt = Panel(parent, name, Color.white, x0, y0, x1, y1);
        rt.GetComponent<Image>().sprite = DitherFor(rt, top, bottom);
        return rt;
    }

    /// <summary>A shade of the mast: darker under light mast text, lighter under dark</summary>
    internal static Color MastShade
    {
        // Light mast text gets the mast darkened to 45%; dark text, as on the yellow team, gets it
        // lightened 55% toward white.
        get { return MastText.grayscale > 0.5f ? Darker(Mast, 0.45f) : Color.Lerp(Mast, Color.white, 0.55f); }
    }

    internal static Color Darker(Color c, float k = 0.45f)
    {
        // Alpha is always forced to 1.
        return new Color(c.r * k, c.g * k, c.b * k, 1f);
    }

    /// <summary>Text over a one-pixel drop shadow</summary>
    internal static TextMeshProUGUI Shadowed(Transform parent, string text, float size, Color colour, Color shadow,
        float x0, float y0, float x1, float y1, TextAlignmentOptions align, FontSpec font, float shrinkTo = 0f)
    {
        TextMeshProUGUI under = Label(parent, text, size, shadow, x0, y0, x1, y1, align, font);
        // At a Height of 1080 the shadow sits about 4.86 units right and down. It is created
        // first, so it draws underneath.
        under.rectTransform.anchoredPosition += new Vector2(Size(Pixel), -Size(Pixel));
        TextMeshProUGUI over = Label(parent, text, size, colour, x0, y0, x1, y1, align, font);
        foreach (TextMeshProUGUI t in new[] { under, over })
        {
            // Both copies get the same treatment, so the shadow stays under the text when it
            // shrinks.
            if (shrinkTo > 0f) ShrinkToFit(t, size, shrinkTo);
            else t.overflowMode = TextOverflowModes.Overflow;
        }
        return over;
    }

    internal static void ShrinkToFit(TextMeshProUGUI t, float size, float min)
    {
        t.overflowMode = TextOverflowModes.Overflow;
        // A min of zero or less, or not below size, keeps the fixed size but still lets the text
        // overflow.
        if (min <= 0f || min >= size) return;
        t.enableAutoSizing = true;
        t.fontSizeMax = Size(size);
        t.fontSizeMin = Size(min);
    }

    private static readonly Dictionary<string, Sprite> StripeSprites = new Dictionary<string, Sprite>();

    /// <summary>
    /// Diagonal stripes, one cell per `cell` of panel height, alternating every
    /// half `period` cells.
    /// </summary>
    internal static RectTransform Stripes(Transform parent, Color a, Color b, float x0, float y0, float x1, float y1,
        float cell = 0.004f, int period = 8)
    {
        RectTransform rt = Rect(parent, "Stripes", x0, y0, x1, y1);
        float u = Size(cell);
        // The size is read straight after creation, so the parent must already be laid out. Like
        // dithers, stripe sprites are cached: by size, both colours with their alpha, and period.
        int w = Math.Clamp((int)(rt.rect.width / u), 8, 512);
        int h = Math.Clamp((int)(rt.rect.height / u), 4, 512);
        string key = $"{w}x{h}:{Tag(a)}{a.a}{Tag(b)}{b.a}/{period}";
        if (!StripeSprites.TryGetValue(key, out Sprite sp) || sp == null)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = ((x + y) / (period / 2)) % 2 == 0 ? a : b;
            t.SetPixels(px); t.Apply();
            sp = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            StripeSprites[key] = sp;
        }
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = sp;
        img.raycastTarget = false;
        return rt;
    }
}
