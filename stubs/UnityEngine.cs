// Stand-in for the Unity engine (UnityEngine), which this machine lacks: a plain tree of objects and components
// with the members the plug-in calls. Nothing is drawn; the host moves the clock on and sends the messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>The base of everything the engine keeps.</summary>
public class Object
{
    public string name { get; set; } = "";
}

/// <summary>An object in the scene: a transform, its components, and whether it is active.</summary>
public class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    /// <summary>Active itself and all its parents.</summary>
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>A RectTransform among the components takes the plain Transform's place, as in a UI object.</summary>
    public GameObject(string name = "New Game Object", params Type[] components)
    {
        this.name = name;
        transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        foreach (var type in components)
            if (!typeof(Transform).IsAssignableFrom(type)) Attach((Component)Activator.CreateInstance(type));
    }

    public void SetActive(bool value) => activeSelf = value;

    /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

    private Component Attach(Component component)
    {
        component.gameObject = this;
        _components.Add(component);
        Call(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

    /// <summary>This object's components of that type, then its children's, depth first.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        if (!includeInactive && !activeInHierarchy) return found.ToArray();
        found.AddRange(GetComponents<T>());
        foreach (var child in transform.children)
            found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
        return found.ToArray();
    }

    /// <summary>Calls the named method on each component that has one, as the engine does for Update and the like.</summary>
    public void SendMessage(string methodName)
    {
        foreach (var component in _components.ToArray()) Call(component, methodName);
    }

    private static void Call(Component component, string methodName)
    {
        for (var type = component.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            method.Invoke(component, null);
            return;
        }
    }
}

/// <summary>A part of a GameObject.</summary>
public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

/// <summary>Where an object hangs in the tree.</summary>
public class Transform : Component
{
    private Transform _parent;
    private readonly List<Transform> _children = new List<Transform>();

    public IReadOnlyList<Transform> children => _children;

    public Transform parent
    {
        get => _parent;
        set
        {
            _parent?._children.Remove(this);
            _parent = value;
            _parent?._children.Add(this);
        }
    }
}

/// <summary>A UI object's box: its size and its position against its anchors.</summary>
public class RectTransform : Transform
{
    public Rect rect { get; set; }
    public Vector2 anchoredPosition { get; set; }
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
}

public class Sprite : Object
{
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

/// <summary>A color with channels from 0 to 1.</summary>
public struct Color : IEquatable<Color>
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
    public static Color red => new Color(1f, 0f, 0f);
    public static Color yellow => new Color(1f, 1f, 0f);
    public static Color green => new Color(0f, 1f, 0f);

    public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
    public override bool Equals(object obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public override string ToString() => FormattableString.Invariant($"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})");
}

public static class Mathf
{
    public static float Abs(float value) => Math.Abs(value);
}

/// <summary>The engine's clock. No engine runs here, so the host moves it on.</summary>
public static class Time
{
    public static float unscaledTime { get; set; }
}
