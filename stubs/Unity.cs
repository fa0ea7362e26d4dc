// Stand-in for the Unity engine (UnityEngine), not Unity itself: a plain object model that lets
// the plug-in's code run here. GameObjects with a Transform hierarchy and components, scenes,
// Resources.FindObjectsOfTypeAll, Instantiate and Destroy, and Frame.Step, the one frame step the
// example and the tests call in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private int id;
        internal bool destroyed;

        public Object() { Register(); }

        private void Register()
        {
            id = ++nextId;
            lock (Live) Live.Add(this);
        }

        public string name { get; set; } = "";
        public int GetInstanceID() { return id; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        internal virtual void OnDestroyObject() { }

        /// <summary>
        /// Destruction happens at once, and OnDisable and OnDestroy are sent during the call. Unity
        /// delays actual destruction until after the current Update loop, so the object still
        /// exists for the rest of that loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.OnDestroyObject();
            obj.destroyed = true;
            lock (Live) Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        /// <summary>
        /// worldPositionStays is ignored, and the copy keeps the original's name. Unity applies the
        /// flag and appends (Clone) to the name.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go) return go.Clone(parent) as T;
            if (original is Component component)
            {
                int index = component.gameObject.components.IndexOf(component);
                return component.gameObject.Clone(parent).components[index] as T;
            }
            return (T)original.CloneObject();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;
        private Scene ownScene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            Transform t = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public Scene scene { get { return transform.parent != null ? transform.root.gameObject.ownScene : ownScene; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        internal void MoveToScene(Scene target) { ownScene = target; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy) Behaviour.Activate(this, value);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && c); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal GameObject Clone(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(map);
            foreach (Object made in map.Values) if (made is Component c) Remap(c, map);
            copy.ownScene = SceneManager.GetActiveScene();
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) Behaviour.Activate(copy, true);
            return copy;
        }

        private GameObject CopyTree(Dictionary<Object, Object> map)
        {
            // MemberwiseClone copies every field, private and unserialized ones too, and leaves
            // arrays and lists shared with the original. Unity's Instantiate copies only
            // serialized fields, into arrays and lists of their own.
            GameObject copy = (GameObject)CloneObject();
            map[this] = copy;
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                Component made = (Component)component.CloneObject();
                made.gameObject = copy;
                if (made is Transform t) t.ResetHierarchy();
                if (made is Behaviour b) b.awake = false;
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in transform)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // References into the copied tree point at the copies, and events start without the
        // runtime listeners of the original, as the engine does.
        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(component, mapped);
                    else if (value is UnityEventBase) field.SetValue(component, Activator.CreateInstance(value.GetType()));
                }
        }

        internal override void OnDestroyObject()
        {
            transform.SetParent(null, false);
            foreach (Transform child in transform.Cast<Transform>().ToList()) Destroy(child.gameObject);
            foreach (Component component in components.Skip(1).ToList()) Destroy(component);
            transform.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } internal set { owner = value; } }
        public Transform transform { get { return owner.transform; } }
        public new string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }

        internal override void OnDestroyObject()
        {
            if (this is Behaviour b && b.enabled && owner.activeInHierarchy) Behaviour.Send(this, "OnDisable");
            if (this is Behaviour) Behaviour.Send(this, "OnDestroy");
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awake;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy && awake) Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal void Wake()
        {
            if (!awake) { awake = true; Send(this, "Awake"); }
            if (isEnabled && this) Send(this, "OnEnable");
        }

        // Runs when go's hierarchy turns active or inactive; children that are inactive
        // themselves are passed over.
        internal static void Activate(GameObject go, bool value)
        {
            foreach (Behaviour behaviour in go.components.OfType<Behaviour>().ToList())
            {
                if (value) behaviour.Wake();
                else if (behaviour.isEnabled && behaviour.awake) Send(behaviour, "OnDisable");
            }
            foreach (Transform child in go.transform) if (child.gameObject.activeSelf) Activate(child.gameObject, value);
        }

        // Calls a message such as Awake or Update on the most derived type that declares it.
        internal static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { Owner = this, Routine = routine };
            if (coroutine.Advance()) Frame.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;

        // Returns true while the routine has more to run.
        internal bool Advance()
        {
            object current = Routine.Current;
            if (current is CustomYieldInstruction wait && wait.keepWaiting) return true;
            if (current is AsyncOperation operation && !operation.isDone) return true;
            return Routine.MoveNext();
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting { get { return Time.unscaledTime < until; } }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    // The frame step: time advances, active behaviours get Update, coroutines run, canvases are
    // about to render and active graphics rebuild their meshes.
    public static class Frame
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Step(float seconds = 0.1f)
        {
            Time.unscaledTime += seconds;
            // Only Update is sent. Start, which Unity calls once before a behaviour's first
            // Update, never runs here, and neither does LateUpdate. Behaviours are visited in the
            // order they were created.
            foreach (Behaviour behaviour in Resources.FindObjectsOfTypeAll<Behaviour>())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy && behaviour.gameObject.scene.isLoaded)
                    Behaviour.Send(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToList())
                if (!coroutine.Owner || !coroutine.Advance()) Coroutines.Remove(coroutine);
            Canvas.Render();
            foreach (UI.Graphic graphic in Resources.FindObjectsOfTypeAll<UI.Graphic>())
                if (graphic.enabled && graphic.gameObject.activeInHierarchy) graphic.Rebuild();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        internal void ResetHierarchy() { parentTransform = null; children = new List<Transform>(); }

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
        public Transform Find(string n) { return children.FirstOrDefault(c => c.name == n); }
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public bool IsChildOf(Transform other) { return this == other || (parentTransform != null && parentTransform.IsChildOf(other)); }

        public void SetParent(Transform value) { SetParent(value, true); }
        /// <summary>
        /// worldPositionStays is ignored: local position and scale are kept, so the world position
        /// moves with the new parent. When the flag is true, which is what SetParent(value) passes,
        /// Unity instead adjusts the local values so the world position stays.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = value;
            if (value != null) value.children.Add(this);
        }

        // Positions follow the parents' offsets and scales; rotation is not modelled.
        public Vector3 lossyScale { get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); } }
        public Vector3 position { get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); } }
        public Vector3 TransformPoint(Vector3 point) { return position + Vector3.Scale(lossyScale, point); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 offset = point - position, scale = lossyScale;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        /// <summary>
        /// The size comes from sizeDelta alone, so the defaults give (-50, -50, 100, 100). In
        /// Unity, stretched anchors add the parent's size times the anchor span, so with anchorMin
        /// 0 and anchorMax 1 the width is the parent's width plus sizeDelta.x.
        /// </summary>
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().Where(o => o).ToArray();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    // Set by the example and the tests: the window size and the host's folders.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static string temporaryCachePath { get; set; } = System.IO.Path.GetTempPath();
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        internal static void Render() { preWillRenderCanvases?.Invoke(); }
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size)
        {
            return new Font { name = fontNames[0] };
        }
    }

    public class Texture2D : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Material source) { name = source.name; colors = new Dictionary<string, Color>(source.colors); }
        public void SetColor(string property, Color value) { colors[property] = value; }
        public Color GetColor(string property) { return colors.TryGetValue(property, out Color c) ? c : default(Color); }
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public GUIContent(GUIContent src) { text = src.text; }
        public string text { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { font = other.font; }
        public Font font { get; set; }
    }

    // Immediate-mode GUI: each call keeps what it was last given to draw.
    public static class GUI
    {
        public static GUIContent lastContent { get; private set; }
        public static GUIStyle lastStyle { get; private set; }
        private static void Draw(GUIContent content, GUIStyle style) { lastContent = content; lastStyle = style; }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Draw(content, style); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Draw(content, style); }
        /// <summary>
        /// Always returns false, as if the button were never clicked. Unity's GUI.Button returns
        /// true in the event where the button is clicked.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Draw(content, style); return false; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() { return handle != 0; }
        public bool isLoaded { get { return SceneManager.Loaded.Contains(handle); } }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static readonly List<int> Loaded = new List<int> { 1, 2 };
        internal static readonly Scene DontDestroyScene = new Scene { handle = 2, name = "DontDestroyOnLoad" };
        private static Scene active = new Scene { handle = 1, name = "Game" };
        private static int nextHandle = 3;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return active; }

        // Makes a new scene, lets build fill it, then raises sceneLoaded as a finished load does.
        // Single mode first destroys the objects of every other scene.
        public static Scene LoadScene(string sceneName, LoadSceneMode mode, Action build)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (go.transform.parent == null && go.scene.handle != DontDestroyScene.handle) Object.Destroy(go);
                Loaded.RemoveAll(h => h != DontDestroyScene.handle);
            }
            // The load finishes inside the call. Unity's LoadScene completes in the next frame,
            // and it takes no build callback.
            active = new Scene { handle = nextHandle++, name = sceneName };
            Loaded.Add(active.handle);
            build?.Invoke();
            sceneLoaded?.Invoke(active, mode);
            return active;
        }
    }
}
