// Stand-in for the game's flight API that the plug-in calls: vessels, parts, transmitters, CommNet,
// screen messages, the universe's clock and bodies, time warp, and the terrain quads. Plain state;
// no physics, no orbits, no network.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, MainMenu = 2, Flight = 7 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? new Vector3d(x / m, y / m, z / m) : new Vector3d(); } }
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

public class CelestialBody
{
    public string bodyName;
    public double GeeASL;
    public Vector3d position;
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    static double ut;
    public static double GetUniversalTime() => ut;
    public static void SetUniversalTime(double t) => ut = t;
}

public static class TimeWarp
{
    public static float CurrentRate { get; set; } = 1f;
}

public static class FlightGlobals
{
    public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
    public static Vessel ActiveVessel { get; set; }
    public static CelestialBody currentMainBody { get; set; }
}

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName;
    public bool isEVA;
    public bool packed;
    public List<Part> parts = new List<Part>();
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public double temperature = 290;
    public double skinTemperature = 290;
    public double maxTemp = 2000;
    public List<PartModule> Modules = new List<PartModule>();
    public bool exploded;

    // The part is gone: off its vessel and out of the scene.
    public void explode()
    {
        if (exploded) return;
        exploded = true;
        if (vessel != null) vessel.parts.Remove(this);
        Debug.Log("[Part] " + name + " exploded");
        Destroy(gameObject);
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
}

public class ModuleDataTransmitter : PartModule
{
    public bool busy;
    public bool IsBusy() => busy;
    public void StopTransmission() => busy = false;
    /// <summary>
    /// Always true here, whatever the vessel's connection; in the game a transmitter reports
    /// through CommNet whether it can send.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanTransmit() => true;
}

namespace CommNet
{
    public class CommNetVessel : MonoBehaviour
    {
        public Vessel Vessel => GetComponent<Vessel>();
        // The vessel's own signal, unmodified, before any mod's patch.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public double GetSignalStrengthModifier() => 1.0;
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    /// <summary>
    /// Prints to the console and ignores duration and style; the game shows the message on screen
    /// for duration seconds, at the place the style names.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
        => Console.WriteLine("[" + Time.time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s] [SCREEN] " + message);
}

// A terrain quad and its sphere: the fields the code reads by name.
public class PQ : MonoBehaviour
{
    public MeshRenderer meshRenderer;
    public PQS sphereRoot;
    public int subdivision;
}

public class PQS : MonoBehaviour
{
    public int maxLevel;
    public double[] subdivisionThresholds;
}
