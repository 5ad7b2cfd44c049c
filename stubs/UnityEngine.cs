// Stand-in for the Unity engine: only the members that the plugin and its host call. Objects have
// no hierarchy, so an object's "children" are its own components.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;
}

public class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    private readonly List<Component> _components = new();

    public GameObject() => All.Add(this);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // As the engine does, the new component's Awake runs before AddComponent returns.
    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        _components.Add(component);
        component.SendMessage("Awake");
        return component;
    }

    public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

    public T[] GetComponentsInChildren<T>(bool includeInactive) => _components.OfType<T>().ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Component GetComponent(Type type) => gameObject.GetComponent(type);

    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    private bool _started;

    /// <summary>
    /// The engine's part of one frame: Start on each enabled behaviour that has not started yet, then
    /// Update on each enabled behaviour.
    /// </summary>
    public static void RunFrame()
    {
        List<MonoBehaviour> live = Resources.FindObjectsOfTypeAll<MonoBehaviour>().Where(behaviour => behaviour.enabled).ToList();
        foreach (MonoBehaviour behaviour in live.Where(behaviour => !behaviour._started))
        {
            behaviour._started = true;
            behaviour.SendMessage("Start");
        }
        foreach (MonoBehaviour behaviour in live) behaviour.SendMessage("Update");
    }
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material material = new();
}

public class SkinnedMeshRenderer : Renderer;

public class Material
{
    public Texture mainTexture;
}

public class Collider : Component
{
    public bool enabled = true;
}

public class Texture : Object;

public static class Time
{
    public static float realtimeSinceStartup => (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() => GameObject.All.SelectMany(gameObject => gameObject.GetComponentsInChildren<T>(true)).ToArray();
}
