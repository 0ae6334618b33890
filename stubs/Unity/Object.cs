// Stand-in for UnityEngine's object model: Object (live registry, Instantiate, Destroy), GameObject, Component, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HostStandIn;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    string objName = "";
    internal bool destroyed;

    public Object() { Registry.Add(this); }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objName;
    internal virtual void SetName(string v) => objName = v ?? "";
    public override string ToString() => $"{name} ({GetType().Name})";

    // Unity's fake null: a destroyed object equals null.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && destroyed);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    // Without a parent the copy keeps the original's world pose; with one, its local pose.
    public static T Instantiate<T>(T original) where T : Object => (T)Registry.Instantiate(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Registry.Instantiate(original, parent);

    // Destroy takes effect at once.
    public static void Destroy(Object obj) => Registry.Destroy(obj);
    public static void DestroyImmediate(Object obj) => Registry.Destroy(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        var g = target as GameObject ?? (target as Component)?.go;
        if (g != null) g.transform.root.go.dontDestroy = true;
    }

    // Scene objects active in the hierarchy (components and GameObjects) only.
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
        new Il2CppReferenceArray<T>(Registry.Live().OfType<T>().Where(Registry.InScene).ToArray());
    public static T FindObjectOfType<T>() where T : Object => Registry.Live().OfType<T>().FirstOrDefault(Registry.InScene);

    internal virtual Object CloneAsset()
    {
        var c = (Object)Registry.Clone(this);
        c.NewPointer();
        c.destroyed = false;
        Registry.Add(c);
        return c;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal Transform tr;
    internal bool active = true, asset, dontDestroy;
    int lay;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, null) { }
    public GameObject(string name, params Type[] components) : this(name, false)
    {
        if (components != null) foreach (var t in components) AddRaw(t);
        Engine.Changed();
        Registry.Awaken(this);
    }
    internal GameObject(string name, bool rect)
    {
        this.name = name;
        tr = rect ? new RectTransform() : new Transform();
        tr.go = this;
        comps.Add(tr);
    }

    public Transform transform => tr;
    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (tr.parent_ is null || tr.parent_.go.activeInHierarchy);
    public int layer { get => lay; set { lay = value; Engine.Changed(); } }
    public string tag { get; set; } = "Untagged";
    public Scene scene => IsAsset ? default : new Scene(tr.root.go.dontDestroy ? -1 : 1);
    internal bool IsAsset => tr.root.go.asset;

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        Engine.Changed();
        if (value) Registry.Awaken(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = AddRaw(type);
        Engine.Changed();
        if (activeInHierarchy && !IsAsset) Registry.CallAwake(c);
        return c;
    }

    internal Component AddRaw(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform)) MakeRect();
            return tr;
        }
        if (typeof(Canvas).IsAssignableFrom(type) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) MakeRect();
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        comps.Add(c);
        return c;
    }

    // The Transform becomes a RectTransform with the same parent, children and local pose.
    internal void MakeRect()
    {
        if (tr is RectTransform) return;
        var old = tr;
        var rt = new RectTransform { go = this, parent_ = old.parent_, lp = old.lp, lr = old.lr, ls = old.ls };
        rt.children.AddRange(old.children);
        foreach (var ch in rt.children) ch.parent_ = rt;
        if (old.parent_ != null) old.parent_.children[old.parent_.children.IndexOf(old)] = rt;
        comps[comps.IndexOf(old)] = rt;
        tr = rt;
        Registry.Forget(old);
        Engine.Changed();
    }

    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public Il2CppArrayBase<T> GetComponents<T>() where T : Il2CppObjectBase => new Il2CppReferenceArray<T>(comps.OfType<T>().ToArray());
    public T GetComponentInChildren<T>(bool includeInactive) where T : Il2CppObjectBase =>
        Registry.Tree(this, includeInactive).SelectMany(g => g.comps).OfType<T>().FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase =>
        new Il2CppReferenceArray<T>(Registry.Tree(this, includeInactive).SelectMany(g => g.comps).OfType<T>().ToArray());

    // The first active scene object with this name (paths are not supported).
    public static GameObject Find(string name) =>
        Registry.Live().OfType<GameObject>().FirstOrDefault(g => g.name == name && Registry.InScene(g));

    public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
}

public class Component : Object
{
    internal GameObject go;
    internal bool awoken;

    public GameObject gameObject => go;
    public Transform transform => go?.tr;
    public string tag { get => go.tag; set => go.tag = value; }
    internal override string GetName() => go != null ? go.name : base.GetName();
    internal override void SetName(string v) { if (go != null) go.name = v; else base.SetName(v); }

    public T GetComponent<T>() => go.GetComponent<T>();
    public Il2CppArrayBase<T> GetComponents<T>() where T : Il2CppObjectBase => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => go.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    bool on = true;
    public bool enabled { get => on; set { on = value; Engine.Changed(); } }
    public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }

public static class Resources
{
    // Every live object, assets and inactive ones included.
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
        new Il2CppReferenceArray<T>(Registry.Live().OfType<T>().ToArray());
}

// The live-object registry, Awake, Destroy and Instantiate.
internal static class Registry
{
    static readonly List<Object> all = new List<Object>();
    static int dead;
    static readonly Dictionary<Type, MethodInfo> awakes = new Dictionary<Type, MethodInfo>();
    static readonly Dictionary<(Type, Type), FieldInfo[]> fields = new Dictionary<(Type, Type), FieldInfo[]>();
    static readonly Dictionary<Type, bool> deep = new Dictionary<Type, bool>();
    static readonly Func<object, object> memberwise = (Func<object, object>)typeof(object)
        .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Func<object, object>));

    internal static void Add(Object o) => all.Add(o);
    internal static object Clone(object o) => memberwise(o);

    internal static void Forget(Object o)
    {
        if (o.destroyed) return;
        o.destroyed = true;
        if (++dead > 256 && dead > all.Count / 2) { all.RemoveAll(x => x.destroyed); dead = 0; }
    }

    internal static IEnumerable<Object> Live()
    {
        for (int i = 0; i < all.Count; i++) if (!all[i].destroyed) yield return all[i];
    }

    internal static bool InScene(Object o)
    {
        var g = o as GameObject ?? (o as Component)?.go;
        return !(g is null) && !g.IsAsset && g.activeInHierarchy;
    }

    // Self first, then children depth-first; inactive subtrees skipped unless asked for.
    internal static IEnumerable<GameObject> Tree(GameObject g, bool includeInactive)
    {
        if (!includeInactive && !g.activeInHierarchy) yield break;
        var stack = new Stack<Transform>();
        stack.Push(g.tr);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            if (t.go.destroyed || (!includeInactive && !t.go.active)) continue;
            yield return t.go;
            for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
        }
    }

    // Runs Awake on every component not yet awoken that is now active in a scene.
    internal static void Awaken(GameObject g)
    {
        if (g is null || g.destroyed || g.IsAsset || !g.activeInHierarchy) return;
        AwakenTree(g);
    }

    static void AwakenTree(GameObject g)
    {
        foreach (var c in g.comps.ToArray())
        {
            if (g.destroyed || !g.active) return;
            if (!c.awoken && !c.destroyed) CallAwake(c);
        }
        foreach (var ch in g.tr.children.ToArray())
            if (!ch.go.destroyed && ch.go.active) AwakenTree(ch.go);
    }

    // Invoked through MethodInfo.Invoke so that Harmony patches on Awake run.
    internal static void CallAwake(Component c)
    {
        if (c.awoken) return;
        c.awoken = true;
        var type = c.GetType();
        if (!awakes.TryGetValue(type, out var m))
        {
            for (var t = type; t != null && m == null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            awakes[type] = m;
        }
        if (m == null) return;
        try { m.Invoke(c, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine($"[Engine] {type.Name}.Awake on '{c.name}' threw: {e.InnerException}"); }
    }

    internal static void Destroy(Object o)
    {
        if (o is null || o.destroyed) return;
        if (o is GameObject g)
        {
            g.tr.Link(null);
            DestroyTree(g);
        }
        else if (o is Transform) Console.Error.WriteLine("[Engine] Destroying the transform component is not allowed.");
        else if (o is Component c) { c.go?.comps.Remove(c); Forget(c); }
        else Forget(o);
        Engine.Changed();
    }

    static void DestroyTree(GameObject g)
    {
        foreach (var ch in g.tr.children.ToArray()) DestroyTree(ch.go);
        foreach (var c in g.comps) Forget(c);
        Forget(g);
    }

    internal static Object Instantiate(Object original, Transform parent)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = original as GameObject ?? (original as Component)?.go;
        if (src == null) return original.CloneAsset();
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component, Component)>();
        var copy = CloneTree(src, map, pairs);
        copy.name = src.name + "(Clone)";
        foreach (var (s, d) in pairs) CopyFields(s, d, s is Transform ? typeof(Transform) : typeof(Component), map);
        var st = src.tr; var ct = copy.tr;
        if (parent == null) { ct.lp = st.position; ct.lr = st.rotation; }
        else ct.Link(parent);
        Engine.Changed();
        Awaken(copy);
        return (Object)map[original];
    }

    internal static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1 / s.x : 0, s.y != 0 ? 1 / s.y : 0, s.z != 0 ? 1 / s.z : 0);

    static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(src.name, src.tr is RectTransform) { active = src.active, tag = src.tag, layer = src.layer };
        map[src] = g;
        map[src.tr] = g.tr;
        g.tr.lp = src.tr.lp; g.tr.lr = src.tr.lr; g.tr.ls = src.tr.ls;
        pairs.Add((src.tr, g.tr));
        foreach (var c in src.comps)
        {
            if (c is Transform) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.go = g;
            g.comps.Add(n);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (var ch in src.tr.children)
        {
            var cg = CloneTree(ch.go, map, pairs);
            cg.tr.parent_ = g.tr;
            g.tr.children.Add(cg.tr);
        }
        return g;
    }

    // Instance fields from type up to, not including, stop; [NonSerialized] ones are skipped.
    static FieldInfo[] FieldsOf(Type type, Type stop)
    {
        if (fields.TryGetValue((type, stop), out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
            list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsNotSerialized));
        return fields[(type, stop)] = list.ToArray();
    }

    static void CopyFields(object src, object dst, Type stop, Dictionary<object, object> map)
    {
        foreach (var f in FieldsOf(src.GetType(), stop)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
    }

    static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsValueType && !NeedsDeep(t));

    static bool NeedsDeep(Type t)
    {
        if (deep.TryGetValue(t, out var d)) return d;
        deep[t] = false;
        d = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string) && (!f.FieldType.IsValueType || NeedsDeep(f.FieldType)));
        return deep[t] = d;
    }

    // Objects in the copied hierarchy map to their copies; collections, interop data objects and
    // structs holding references are copied; everything else is shared.
    static object CopyValue(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v.GetType();
        if (Plain(t) || v is Type) return v;
        // A single-call delegate on an object in the hierarchy is rebound to its copy.
        if (v is Delegate dl) return dl.Target is Object to && map.TryGetValue(to, out var nt) && dl.GetInvocationList().Length == 1
            ? Delegate.CreateDelegate(t, nt, dl.Method) : v;
        if (t.IsValueType)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(v, CopyValue(f.GetValue(v), map));
            return v;
        }
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Array a)
        {
            if (Plain(t.GetElementType())) return map[v] = a.Clone();
            var na = Array.CreateInstance(t.GetElementType(), a.Length);
            map[v] = na;
            for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
            return na;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var nl = (IList)Activator.CreateInstance(t);
            map[v] = nl;
            foreach (var item in (IList)v) nl.Add(CopyValue(item, map));
            return nl;
        }
        if (v is Il2CppObjectBase)
        {
            var c = (Il2CppObjectBase)memberwise(v);
            c.NewPointer();
            map[v] = c;
            CopyFields(v, c, typeof(Il2CppObjectBase), map);
            return c;
        }
        return v;
    }
}
