// Stand-in for Unity's UI layer: UnityEngine.Events (UnityAction, UnityEvent), UnityEngine.UI
// (Graphic, Image, Button, RectMask2D) and TextMeshPro (TMPro: the UGUI text, font assets and
// their enums).
using UnityEngine;
using UnityEngine.Events;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Events
{
    /// <summary>A callback the UI holds; a System.Action converts to one.</summary>
    public sealed class UnityAction
    {
        private readonly Action _action;
        public UnityAction(Action action) => _action = action;
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public void Invoke() => _action();
    }

    public abstract class UnityEventBase
    {
    }

    /// <summary>Listeners added at run time, called in the order they were added.</summary>
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A clickable control: the stand-in game clicks it by invoking onClick.</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }

    /// <summary>Clips its children to its rectangle.</summary>
    public class RectMask2D : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public enum VerticalAlignmentOptions { Top = 0x10, Bottom = 0x40 }

    /// <summary>
    /// A horizontal flag (left 0x1, centre 0x2, right 0x4) with a vertical one: top 0x10, middle
    /// 0x20, bottom 0x40 or midline 0x80.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x11, Left = 0x21, Center = 0x22, Right = 0x24,
        BottomLeft = 0x41, BottomRight = 0x44, MidlineLeft = 0x81, MidlineRight = 0x84,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public enum FontStyles { Normal }

    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Texture2D m_AtlasTexture;
        public Il2CppReferenceArray<Texture2D> atlasTextures { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;

        public Texture2D atlasTexture => m_AtlasTexture ?? (atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null);
    }

    /// <summary>A UI text label.</summary>
    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        private Material _shared;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get => _shared ?? font?.material; set => _shared = value; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>The text without its rich-text tags (when richText is on).</summary>
        public string GetParsedText()
            => richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^<>]*>", "") : text ?? "";

        /// <summary>An estimate: each character a little over half the font size wide.</summary>
        public float preferredWidth => GetParsedText().Length * fontSize * 0.55f;
    }
}
