// Stand-in for the game's part in running addons: it creates each [KSPAddon] class of a scene on
// its own GameObject, calls Start, then every frame FixedUpdate at the fixed step, Update and
// LateUpdate, and OnDestroy when the scene ends; all by name, as Unity calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// One loader is one run of the game.
public class AddonLoader
{
    public static AddonLoader Instance { get; } = new AddonLoader();
    readonly HashSet<Type> onceStarted = new HashSet<Type>();
    readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
    double clock, fixedClock;

    public IList<MonoBehaviour> Addons => addons.AsReadOnly();

    public void StartAddons(KSPAddon.Startup scene)
    {
        var types = new List<Type>();
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] ts;
            try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in ts)
            {
                KSPAddon attr = t.GetCustomAttributes(typeof(KSPAddon), false).FirstOrDefault() as KSPAddon;
                if (attr == null || attr.startup != scene || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                // A once addon runs the first time its scene comes, and never again in this run.
                if (attr.once && !onceStarted.Add(t)) continue;
                types.Add(t);
            }
        }
        var started = new List<MonoBehaviour>();
        foreach (Type t in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
            started.Add((MonoBehaviour)new GameObject(t.Name).AddComponent(t));
        addons.AddRange(started);
        foreach (MonoBehaviour mb in started)
            mb.SendMessage("Start");
    }

    // One frame of dt seconds: the fixed steps that fall in it, then Update and LateUpdate.
    public void Frame(float dt)
    {
        clock += dt;
        float step = Time.fixedDeltaTime;
        while (fixedClock + step <= clock + 1e-6)
        {
            fixedClock += step;
            Time.time = (float)fixedClock;
            Time.deltaTime = step;
            Call("FixedUpdate");
        }
        Time.time = (float)clock;
        Time.deltaTime = dt;
        Call("Update");
        Call("LateUpdate");
    }

    void Call(string method)
    {
        foreach (MonoBehaviour mb in addons.ToArray())
            if (mb != null && mb.enabled && mb.gameObject.activeInHierarchy)
                mb.SendMessage(method);
    }

    public void EndScene()
    {
        foreach (MonoBehaviour mb in addons)
            if (mb != null) UnityEngine.Object.Destroy(mb.gameObject);
        addons.Clear();
    }
}
