/*
 * Stand-in for the game engine's object model (UnityEngine): objects, game objects, components,
 * behaviours, transforms and the frame loop that calls Awake, OnEnable, Start, Update, OnDisable,
 * OnDestroy and coroutines. Only the members this project calls; EngineLoop.Tick is the host's
 * hook that runs one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool m_destroyed;
    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : b is not null && !b.m_destroyed && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o != null;

    internal virtual Object CloneObject() => (Object)MemberwiseClone();

    public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
    {
        if (original is not GameObject source)
            return (T)original.CloneObject();
        GameObject copy = source.CloneTree(source.name + "(Clone)");
        if (parent != null)
            copy.transform.SetParent(parent, worldPositionStays);
        copy.Activate();
        return (T)(Object)copy;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
    {
        GameObject copy = ((GameObject)(Object)original).CloneTree(original.name + "(Clone)");
        if (parent != null)
            copy.transform.SetParent(parent, false);
        // The rotation argument is never applied here, unlike Unity, which sets the copy's
        // rotation.
        copy.transform.position = position;
        copy.Activate();
        return (T)(Object)copy;
    }

    /// <summary>Game objects and components go at the end of the frame; other objects at once.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject or Component)
            EngineLoop.DestroyQueue.Add(obj);
        else if (obj is not null)
            obj.m_destroyed = true;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal bool m_active = true;
    public Transform transform { get; }

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        m_components.Add(transform);
        EngineLoop.Objects.Add(this);
    }

    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        m_components.Add(component);
        component.OnAdded();
        if (activeInHierarchy && component is MonoBehaviour behaviour)
            behaviour.Wake();
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.m_components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>()
    {
        // Inactive objects are searched too, whereas Unity's GetComponentInParent without
        // arguments skips components on inactive game objects.
        for (Transform t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found)
                return found;
        return default;
    }

    public void SetActive(bool value)
    {
        if (m_active == value)
            return;
        if (!value)
        {
            List<MonoBehaviour> active = Behaviours();
            m_active = false;
            foreach (MonoBehaviour b in active)
                if (b.m_awake && b.enabled)
                    b.Call("OnDisable");
            return;
        }
        m_active = true;
        Activate();
    }

    /// <summary>Wakes or re-enables every behaviour now active in the hierarchy.</summary>
    internal void Activate()
    {
        if (!activeInHierarchy)
            return;
        foreach (MonoBehaviour b in Behaviours())
        {
            if (!b.m_awake)
                b.Wake();
            else if (b.enabled)
                b.Call("OnEnable");
        }
    }

    List<MonoBehaviour> Behaviours() =>
        Tree().Where(o => o.activeInHierarchy).SelectMany(o => o.m_components.OfType<MonoBehaviour>()).ToList();

    internal IEnumerable<GameObject> Tree()
    {
        yield return this;
        foreach (Transform child in transform.m_children.ToList())
            foreach (GameObject o in child.gameObject.Tree())
                yield return o;
    }

    internal GameObject CloneTree(string cloneName)
    {
        GameObject copy = new(cloneName) { m_active = m_active, hideFlags = hideFlags };
        // Only local position and scale are copied, so the copy keeps identity rotation, unlike
        // Unity, which clones the full transform.
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localScale = transform.localScale;
        foreach (Component component in m_components.Where(c => c is not Transform))
        {
            Component clone = (Component)component.CloneObject();
            clone.gameObject = copy;
            if (clone is MonoBehaviour b)
                b.m_awake = b.m_started = false;
            copy.m_components.Add(clone);
        }
        foreach (Transform child in transform.m_children)
            child.gameObject.CloneTree(child.name).transform.SetParent(copy.transform, false);
        return copy;
    }

    internal void DestroyNow()
    {
        if (m_destroyed)
            return;
        if (activeInHierarchy)
            SetActive(false);
        foreach (GameObject o in Tree().ToList())
        {
            foreach (MonoBehaviour b in o.m_components.OfType<MonoBehaviour>())
                if (b.m_awake)
                    b.Call("OnDestroy");
            foreach (Component c in o.m_components)
                c.m_destroyed = true;
            o.m_destroyed = true;
            EngineLoop.Objects.Remove(o);
        }
        transform.SetParent(null, true);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    internal virtual void OnAdded() { }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
                return;
            _enabled = value;
            if (this is MonoBehaviour { m_awake: true } b && gameObject.activeInHierarchy)
                b.Call(value ? "OnEnable" : "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool m_awake;
    internal bool m_started;

    internal void Wake()
    {
        m_awake = true;
        Call("Awake");
        if (enabled && !m_destroyed)
            Call("OnEnable");
    }

    /// <summary>Calls the engine message of that name, private or public, as the engine does.</summary>
    internal void Call(string message)
    {
        for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method != null)
            {
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError($"{message} of {GetType().Name} failed: {e.InnerException}");
                }
                return;
            }
        }
    }

    /// <summary>Runs to the first yield now, then one step per frame.</summary>
    public void StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext())
            EngineLoop.Coroutines.Add((this, routine));
    }
}

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> m_children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Quaternion rotation { get; set; } = Quaternion.identity;

    public Vector3 position
    {
        // Only parent offsets are added, so a parent's rotation and scale do not affect the world
        // position, unlike Unity.
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public int childCount => m_children.Count;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 world = position;
        parent?.m_children.Remove(this);
        parent = newParent;
        newParent?.m_children.Add(this);
        if (worldPositionStays)
            position = world;
    }

    /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.m_children.FirstOrDefault(c => c.name == part);
            if (current == null)
                return null;
        }
        return current;
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.parent)
            if (t == other)
                return true;
        return false;
    }

    public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
}

public class ScriptableObject : Object
{
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

/// <summary>The engine's frame loop, driven by the host.</summary>
public static class EngineLoop
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines = new();
    internal static readonly List<Object> DestroyQueue = new();

    public static void Tick(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (GameObject o in Objects.ToList())
        {
            if (o.m_destroyed || !o.activeInHierarchy)
                continue;
            foreach (MonoBehaviour b in o.m_components.OfType<MonoBehaviour>().ToList())
            {
                if (!b.m_awake || !b.enabled || b.m_destroyed)
                    continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    b.Call("Start");
                }
                b.Call("Update");
            }
        }
        foreach ((MonoBehaviour owner, IEnumerator routine) item in Coroutines.ToList())
        {
            // A coroutine stops here only when its owner is destroyed, and every yielded value
            // waits one frame. Unity also stops coroutines when the game object is deactivated,
            // and it honours waits such as WaitForSeconds.
            if (item.owner == null || !item.routine.MoveNext())
                Coroutines.Remove(item);
        }
        DestroyPending();
    }

    /// <summary>Runs the end-of-frame destruction of everything passed to Destroy.</summary>
    public static void DestroyPending()
    {
        while (DestroyQueue.Count > 0)
        {
            List<Object> batch = DestroyQueue.ToList();
            DestroyQueue.Clear();
            foreach (Object obj in batch)
                DestroyOne(obj);
        }
    }

    static void DestroyOne(Object obj)
    {
        if (obj is GameObject gameObject)
            gameObject.DestroyNow();
        else if (obj is Component component && !component.m_destroyed)
        {
            if (component is MonoBehaviour { m_awake: true } b)
            {
                if (b.enabled && b.gameObject.activeInHierarchy)
                    b.Call("OnDisable");
                b.Call("OnDestroy");
            }
            component.m_destroyed = true;
            component.gameObject.m_components.Remove(component);
        }
    }
}
