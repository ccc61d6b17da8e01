// Stand-in for the Unity engine (UnityEngine): objects with a registry of the live ones, game
// objects with a real hierarchy of transforms and components, layout rectangles, maths, time, keys,
// textures and materials; and Frame, which the stand-in game calls to run one frame.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

#pragma warning disable CS0660, CS0661 // == follows Unity (a destroyed object equals null); Equals stays by reference

namespace UnityEngine
{
    /// <summary>
    /// These numbers differ from Unity's, where DontUnloadUnusedAsset is 32 and HideAndDontSave is
    /// 61, a mix of several flags; only the names match.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 1, HideAndDontSave = 2 }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object created and not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new();
        /// <summary>Objects handed to Destroy, gone at the end of the frame.</summary>
        internal static readonly List<Object> Doomed = new();
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

        private string _name = "";
        internal bool Destroyed;

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(long)Pointer;
        public override string ToString() => name;

        private static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            if (Alive(o) && !Doomed.Contains(o)) Doomed.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (Alive(o)) o.Kill();
        }

        /// <summary>The stand-in has a single scene that is never unloaded, so every object stays.</summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void Kill() => Destroyed = true;

        /// <summary>
        /// A copy: a game object with its children and components (references inside the copied
        /// hierarchy point at the copies), a component's game object likewise, or any other object
        /// field by field.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go is null)
            {
                var copy = original.Copy();
                Remap(copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var all = new List<Object>();
            Collect(go, all);
            foreach (var o in all) map[o] = o.Copy();
            foreach (var o in map.Values) Remap(o, map);
            var root = (GameObject)map[go];
            root.name = go.name + "(Clone)";
            root.transform._parent = null;
            if (parent is not null) root.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static void Collect(GameObject go, List<Object> into)
        {
            into.Add(go);
            into.AddRange(go._components);
            foreach (var child in go.transform._children) Collect(child.gameObject, into);
        }

        /// <summary>
        /// A script type registered through ClassInjector is made anew through its (IntPtr)
        /// constructor, as the host does: its field initializers run and only the engine's and the
        /// game's own fields are copied. Any other object is copied field by field.
        /// </summary>
        private Object Copy()
        {
            Object c;
            if (ClassInjector.Registered.Contains(GetType()))
            {
                c = (Object)GetType().GetConstructor(new[] { typeof(IntPtr) }).Invoke(new object[] { NewPointer() });
                foreach (var f in Fields(GetType()))
                    if (f.DeclaringType.Assembly == typeof(Object).Assembly) f.SetValue(c, f.GetValue(this));
            }
            else
            {
                c = (Object)MemberwiseClone();
                c.Pointer = NewPointer();
                Live.Add(c);
            }
            if (c is MonoBehaviour b) b.Started = false;
            return c;
        }

        /// <summary>
        /// Points a copy's fields at the copies of what they referenced, gives it fresh events
        /// (listeners added at run time are not copied) and lists of its own.
        /// </summary>
        private static void Remap(object o, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(o.GetType()))
            {
                var v = f.GetValue(o);
                if (v is Object u) { if (map.TryGetValue(u, out var m)) f.SetValue(o, m); }
                else if (v is Events.UnityEventBase) f.SetValue(o, Activator.CreateInstance(v.GetType()));
                else if (v is IList list)
                {
                    IList copy = list is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(list.GetType());
                    if (list is not Array) foreach (var x in list) copy.Add(x);
                    for (int i = 0; i < copy.Count; i++)
                        if (copy[i] is Object e && map.TryGetValue(e, out var m)) copy[i] = m;
                    f.SetValue(o, copy);
                }
            }
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (FieldCache.TryGetValue(t, out var have)) return have;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return FieldCache[t] = list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal Transform _transform;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_transform._parent is null || _transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the scripts whose
        /// activity changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        private void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        /// <summary>
        /// A new component, made through its (IntPtr) constructor where it has one, as injected
        /// classes do. A RectTransform takes the place of the plain Transform.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(IntPtr) });
            var c = ctor != null ? (T)ctor.Invoke(new object[] { NewPointer() }) : (T)Activator.CreateInstance(typeof(T), true);
            if (c is Transform t)
            {
                var old = _transform;
                t._parent = old._parent;
                t._children.AddRange(old._children);
                foreach (var child in t._children) child._parent = t;
                if (t._parent is not null) t._parent._children[t._parent._children.IndexOf(old)] = t;
                t.localScale = old.localScale;
                t.localRotation = old.localRotation;
                _components[_components.IndexOf(old)] = t;
                t._gameObject = this;
                old.Destroyed = true;
                _transform = t;
                return c;
            }
            // No Awake or OnEnable runs here, unlike Unity, which calls them as a script is added
            // to an active game object; scripts here get only Start and Update, from Frame.
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Gather(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Gather<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t) into.Add(t);
            foreach (var child in go._transform._children) Gather(child.gameObject, includeInactive, into);
        }

        internal override void Kill()
        {
            _transform._parent?._children.Remove(_transform);
            _transform._parent = null;
            foreach (var child in _transform._children.ToArray()) child.gameObject.Kill();
            foreach (var c in _components) c.Destroyed = true;
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public override string name { get => _gameObject?.name; set { if (_gameObject is not null) _gameObject.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            // Unity logs an error when a Transform is destroyed on its own; here the call is
            // silently ignored.
            if (this is Transform) return;      // a transform goes only with its game object
            _gameObject?._components.Remove(this);
            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && _gameObject is not null && _gameObject.activeInHierarchy;
    }

    /// <summary>A script: Frame calls its Start once, then its Update every frame while it is active.</summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, (MethodInfo Start, MethodInfo Update)> Methods = new();
        internal bool Started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal void RunFrame()
        {
            var type = GetType();
            if (!Methods.TryGetValue(type, out var m))
                Methods[type] = m = (Find(type, "Start"), Find(type, "Update"));
            if (!Started) { Started = true; m.Start?.Invoke(this, null); }
            if (!Destroyed) m.Update?.Invoke(this, null);
        }

        private static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
    }

    /// <summary>Position and scale in a hierarchy (rotation is kept but not applied to points).</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        private Vector3 _local;

        public virtual Vector3 localPosition { get => _local; set => _local = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = position;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>A descendant by its path of names, such as "a/b/c"; null when there is none.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, d = p - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    /// <summary>
    /// A layout rectangle: anchors are fractions of the parent's rect, offsets and size in units;
    /// a rectangle with no RectTransform above it is sizeDelta big.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private float _z;
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                if (_parent is RectTransform p)
                {
                    var r = p.rect;
                    size += new Vector2(r.width * (anchorMax.x - anchorMin.x), r.height * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (_parent is not RectTransform p) return new Vector3(anchoredPosition.x, anchoredPosition.y, _z);
                var r = p.rect;
                var at = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector3(r.x + r.width * at.x + anchoredPosition.x, r.y + r.height * at.y + anchoredPosition.y, _z);
            }
            set
            {
                var now = localPosition;
                anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
                _z = value.z;
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.Live.Where(o => !o.Destroyed).OfType<T>().ToArray();
    }

    /// <summary>
    /// The stand-in game's handle on the engine: Step runs one frame, Press holds a key down for
    /// the next one.
    /// </summary>
    public static class Frame
    {
        private static readonly HashSet<KeyCode> Pressed = new();
        internal static readonly HashSet<KeyCode> Down = new();

        public static void Press(KeyCode key) => Pressed.Add(key);

        /// <summary>
        /// Advances Time by seconds (scaled by timeScale for time), runs Start and
        /// Update on every active, enabled MonoBehaviour, then removes the destroyed objects. An
        /// exception in a script is printed and the frame goes on.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (b.Destroyed || !b.isActiveAndEnabled) continue;
                try { b.RunFrame(); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {b.GetType().Name}: {e.InnerException}"); }
            }
            Down.Clear();
            EndOfFrame();
        }

        /// <summary>
        /// A new process for the stand-in game: every live object is destroyed and forgotten, and
        /// no key is held. Time goes on, as a real clock would.
        /// </summary>
        public static void Reset()
        {
            foreach (var o in Object.Live) o.Destroyed = true;
            Object.Live.Clear();
            Object.Doomed.Clear();
            Pressed.Clear();
            Down.Clear();
        }

        /// <summary>Destroys what Destroy was given and forgets every destroyed object.</summary>
        private static void EndOfFrame()
        {
            while (Object.Doomed.Count > 0)
            {
                var batch = Object.Doomed.ToArray();
                Object.Doomed.Clear();
                foreach (var o in batch) if (!o.Destroyed) o.Kill();
            }
            Object.Live.RemoveAll(o => o.Destroyed);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This follows only the seconds given to Frame.Step, unlike Unity, where it follows the
        /// real clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            time += seconds * timeScale;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public enum KeyCode
    {
        /// <summary>
        /// These values run from zero in this order, unlike Unity's, where many keys carry
        /// character codes (Space is 32, A is 97); casts to int do not match.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public static class Input
    {
        /// <summary>True during the frame after Frame.Press(key).</summary>
        public static bool GetKeyDown(KeyCode key) => Frame.Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 unless a caller sets it; in Unity these are read-only and report
        /// the current window's size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ScalableBufferManager
    {
        /// <summary>
        /// Always 1 here; Unity reports the current dynamic resolution scale.
        /// </summary>
        public static float widthScaleFactor => 1f;
        public static float heightScaleFactor => 1f;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
        public static Color magenta => new(1f, 0f, 1f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only strings beginning with '#' are read; Unity also accepts colour names such as
            // red or white, which give false here.
            if (html == null || !html.StartsWith('#')) return false;
            var hex = html.Substring(1);
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";

        private static int Byte(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    /// <summary>
    /// RGBA32 is 0 here but 4 in Unity.
    /// </summary>
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    /// <summary>
    /// Linear is 0 here but 1 in Unity, where Default is 0.
    /// </summary>
    public enum RenderTextureReadWrite { Linear }

    public class Texture : Object
    {
        internal Color[] Pixels = Array.Empty<Color>();
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain and linear are ignored; no mip levels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        /// <summary>Sends the pixels to the graphics card: the stand-in has none.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a block of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active render texture nothing is copied, unlike Unity, which then reads from
            // the screen.
            if (from is null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored; no depth buffer is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth) => Resize(width, height);

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture, with format and readWrite ignored; Unity may hand back a pooled
        /// one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels when both are the same size; otherwise clears the target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity scales the source into a target of another size instead of clearing it, and
            // makes dest the active render texture; this stub leaves RenderTexture.active
            // unchanged.
            dest.Pixels = source.width == dest.width && source.height == dest.height
                ? (Color[])source.Pixels.Clone() : new Color[dest.width * dest.height];
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Sizes the texture from a PNG's header (its pixels are left blank); false for data that
        /// is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG is recognised and no pixels are decoded; Unity decodes PNG and JPG data
            // into the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            int h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();

        /// <summary>The shader of that name, the same object on every call.</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader here, unlike Unity, which returns null for a shader it
            // cannot find.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A shader with its float properties; HasProperty tells which the material has.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        /// <summary>
        /// True only for floats set on this material or on the one it was copied from; Unity
        /// answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _floats.ContainsKey(name);
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
    }
}
