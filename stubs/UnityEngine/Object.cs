// Stand-in for the Unity engine (UnityEngine): the object model. GameObjects hold components;
// AddComponent adds [RequireComponent] types first and runs Awake and OnEnable at once on an active
// object; Destroy runs OnDisable and OnDestroy at the end of the frame, after which the object
// compares equal to null while the reference stays. Find* and Camera.main search the live
// components of active objects. Messages are found by name at any visibility, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) { if (Alive(obj)) PlayerLoop.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>There is one scene and it is never unloaded, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() { destroyed = true; }

        static IEnumerable<T> Live<T>(bool inactive) => PlayerLoop.components.Where(c => !c.destroyed && (inactive || c.gameObject.activeInHierarchy)).OfType<T>();
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        /// <summary>
        /// sortMode is ignored, and results come in the order their components were registered.
        /// Unity sorts them by instance ID when given FindObjectsSortMode.InstanceID. The overload
        /// below behaves the same way.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, dying;
        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        internal bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name; PlayerLoop.objects.Add(this);
            transform = new Transform { gameObject = this, name = name }; components.Add(transform); PlayerLoop.components.Add(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1 }) if (t != null && Find(t) == null) AddComponent(t);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && Find(type) != null) { Debug.LogWarning("Can't add component '" + type.Name + "' to " + name + " because it already has one."); return null; }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; c.name = name; components.Add(c); PlayerLoop.components.Add(c);
            if (activeInHierarchy && c is Behaviour b) b.Wake();
            return c;
        }

        Component Find(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) Activation(activeInHierarchy);
        }

        /// <summary>Runs Awake/OnEnable or OnDisable down the hierarchy; deactivation stops coroutines.</summary>
        internal void Activation(bool on)
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b) { if (on) b.Wake(); else b.Sleep(true); }
            foreach (var child in PlayerLoop.objects.Where(g => g.transform.parent == transform && g.active).ToArray()) child.Activation(on);
        }

        internal override void DestroyNow()
        {
            if (dying) return; dying = true;
            foreach (var child in PlayerLoop.objects.Where(g => g.transform.parent == transform).ToArray()) child.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            base.DestroyNow(); PlayerLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && !gameObject.dying) { gameObject.DestroyNow(); return; }
            base.DestroyNow(); PlayerLoop.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        Vector3 local;
        public Vector3 localPosition { get => local; set => local = value; }
        /// <summary>
        /// Only the parent's position is added. Unity also applies each parent's rotation and
        /// scale, so the two agree only while no parent is rotated or scaled. localRotation and
        /// localScale never feed into position here.
        /// </summary>
        public Vector3 position { get => parent == null ? local : parent.position + local; set => local = parent == null ? value : value - parent.position; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position; bool was = gameObject.activeInHierarchy;
            this.parent = parent;
            // Only the world position is kept here. Unity, with worldPositionStays set, also keeps
            // the world rotation and scale.
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) gameObject.Activation(!was);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool awake, onEnabled, started;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (!awake || !gameObject.activeInHierarchy) return; if (value) Wake(); else Sleep(false); }
        }
        public bool isActiveAndEnabled => m_Enabled && onEnabled;

        internal void Wake()
        {
            if (destroyed) return;
            if (!awake) { awake = true; PlayerLoop.Send(this, "Awake"); }
            if (m_Enabled && !onEnabled && !destroyed && gameObject.activeInHierarchy) { onEnabled = true; PlayerLoop.Send(this, "OnEnable"); }
        }

        internal virtual void Sleep(bool deactivated) { if (onEnabled) { onEnabled = false; PlayerLoop.Send(this, "OnDisable"); } }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Sleep(true);
            if (awake) PlayerLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        CancellationTokenSource lifetime;
        public CancellationToken destroyCancellationToken => (lifetime ?? (lifetime = new CancellationTokenSource())).Token;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (destroyed || !gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return c; }
            PlayerLoop.coroutines.Add(c); c.Step(); return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in PlayerLoop.coroutines) if (c.owner == this) c.done = true; }

        internal override void Sleep(bool deactivated) { base.Sleep(deactivated); if (deactivated) StopAllCoroutines(); }
        internal override void DestroyNow() { if (destroyed) return; base.DestroyNow(); StopAllCoroutines(); lifetime?.Cancel(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float time;
        public WaitForSecondsRealtime(float time) { this.time = time; }
    }

    /// <summary>
    /// A running IEnumerator: it moves on after Update when what it yielded is met (null: next
    /// frame; WaitForSecondsRealtime: its time passed; an AsyncOperation: done), and after OnGUI
    /// for WaitForEndOfFrame.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner; readonly IEnumerator routine;
        internal bool done; internal object waiting; double until; int frame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal bool Ready(bool endOfFrame)
        {
            if (done) return false;
            if (waiting is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || Time.frameCount <= frame) return false;
            if (waiting is AsyncOperation op) return op.isDone;
            // Any other yielded value, including a Coroutine, leaves until at 0 and so resumes on
            // the next frame. Unity waits for a yielded Coroutine to finish first.
            return Time.realtimeSinceStartupAsDouble >= until;
        }
        internal void Step()
        {
            try { if (!routine.MoveNext()) { done = true; return; } }
            catch (Exception e) { done = true; Debug.LogException(e); return; }
            waiting = routine.Current; frame = Time.frameCount;
            until = waiting is WaitForSecondsRealtime w ? Time.realtimeSinceStartupAsDouble + w.time : 0d;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects() => PlayerLoop.objects.Where(g => g.transform.parent == null).ToArray();
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
