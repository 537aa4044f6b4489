/*
 * Runs the plug-in outside the game against a scripted scene and prints what it does. Main loads
 * the config database from the GameData folder given, builds a Scene from its first FLIGHT_SCENE
 * node, runs the main-menu addons for one frame, then reports for each quad whether its scatter is
 * eligible. The flight phase starts the flight addons and calls Scene.Frame round(seconds / step)
 * times, printing every vessel about once per simulated second. At the end PrintMade walks the
 * scene roots for objects whose name starts with Norletra, and PrintTree and Describe list each
 * one's subtree and components.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// The start: does the game's part and runs the plug-in, first at the main menu, then in a flight
// scene built from the FLIGHT_SCENE node of the GameData folder given.
static class Program
{
    static int Main(string[] args)
    {
        // Both the current thread and any new thread get the invariant culture, so the float.Parse
        // calls in Scene and the number formatting here use a dot as the decimal sign on any
        // machine.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Exit code 2 means bad arguments or no FLIGHT_SCENE node; 0 comes only after a full run.
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <GameData folder>");
            return 2;
        }
        string gameData = Path.GetFullPath(args[0]);
        // As the game loads its Harmony mod and every plug-in before any scene.
        Console.WriteLine("loaded " + typeof(HarmonyLib.Harmony).Assembly.GetName().Name + ", " + typeof(PelreBex.LavaHazards).Assembly.GetName().Name
            + ", " + typeof(Parallax.CollisionManager).Assembly.GetName().Name);
        // Loaded before the working directory changes and before any node is asked for below.
        GameDatabase.Instance.Load(gameData);
        // Texture paths are relative to GameData, which the plug-in finds from the working directory here.
        Directory.SetCurrentDirectory(gameData);

        // Only the first FLIGHT_SCENE node is used; any others are ignored.
        ConfigNode sceneNode = GameDatabase.Instance.GetConfigNodes("FLIGHT_SCENE").FirstOrDefault();
        if (sceneNode == null)
        {
            Console.Error.WriteLine("no FLIGHT_SCENE node under " + gameData);
            return 2;
        }
        // Build fills the static state the plug-in reads (clock, sun, main body, collision lists,
        // loaded vessels) and places the vessels at time 0, all before any addon starts.
        Scene scene = Scene.Build(sceneNode);

        Console.WriteLine("== main menu");
        // The main-menu phase runs one frame of length step and is ended before the flight addons
        // start.
        AddonLoader.Instance.StartAddons(KSPAddon.Startup.MainMenu);
        AddonLoader.Instance.Frame(scene.step);
        AddonLoader.Instance.EndScene();

        // As Parallax asks before it scatters on a quad.
        foreach (var (quad, data) in scene.quadData)
        {
            // The index points into the array Build stored in collideableScatters, whose order is
            // the order in which scatter names first appeared.
            Parallax.Scatter sc = Parallax.CollisionManager.collideableScatters[data.collideableScattersIndex];
            Console.WriteLine("ScatterEligible " + quad.name + " (subdivision " + quad.subdivision + " of " + quad.sphereRoot.maxLevel + ") "
                + sc.scatterName + ": " + data.scatterSystemQuad.ScatterEligible(sc));
        }

        Console.WriteLine("== flight, " + scene.seconds + " s at " + scene.step + " s a frame");
        AddonLoader.Instance.StartAddons(KSPAddon.Startup.Flight);
        // Rounded, so 30 s at 0.1 s gives 300 frames, while 1 s at 0.3 s gives 3 frames and the
        // run ends at 0.9 s.
        int frames = (int)Math.Round(scene.seconds / scene.step);
        for (int i = 1; i <= frames; i++)
        {
            scene.Frame(AddonLoader.Instance);
            float t = scene.time;
            // time is a sum of float steps and drifts off whole numbers, so the test accepts any
            // time within half a step of a whole second, which picks one frame per second: with
            // step 0.1, a time of 0.99999 passes (difference under 0.05) and 1.1 doesn't.
            if (Math.Abs(t - Math.Round(t)) < scene.step / 2)
                foreach (Scene.Mover m in scene.vessels)
                    PrintVessel(m);
        }

        Console.WriteLine("== objects made by the plug-in");
        foreach (GameObject root in GameObject.SceneRoots)
            PrintMade(root.transform);
        AddonLoader.Instance.EndScene();
        return 0;
    }

    /// <summary>
    /// Up to two decimals, trailing zeros dropped: 1.234 gives "1.23" and 2 gives "2".
    /// </summary>
    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    static void PrintVessel(Scene.Mover m)
    {
        Vector3 p = m.vessel.transform.position;
        // Build adds a CommNetVessel to every vessel's object, so one is found here; a vessel
        // without a transmitter shows "-" for CanTransmit.
        CommNet.CommNetVessel c = m.vessel.GetComponent<CommNet.CommNetVessel>();
        Console.WriteLine("[" + F(Time.time) + " s] [VESSEL] " + m.vessel.vesselName + " at " + p + ": " + m.part.temperature.ToString("0") + " K of "
            + m.part.maxTemp.ToString("0") + " K" + (m.part.exploded ? ", EXPLODED" : "") + ", signal x" + c.GetSignalStrengthModifier().ToString("0.###")
            + ", CanTransmit " + (m.transmitter == null ? "-" : m.transmitter.CanTransmit() + (m.transmitter.IsBusy() ? " (busy)" : "")));
    }

    // The plug-in's objects are named Norletra...; each is shown with what lies under it.
    static void PrintMade(Transform t)
    {
        // An object below an inactive parent is not active in the hierarchy either, so an inactive
        // object hides its whole subtree.
        if (!t.gameObject.activeInHierarchy) return;
        // Ordinal prefix match; a match's whole subtree goes to PrintTree and the search stops
        // descending there, so a match nested under another match shows only inside that one's
        // tree.
        if (t.gameObject.name.StartsWith("Norletra", StringComparison.Ordinal))
        {
            Console.WriteLine("in " + (t.parent == null ? "the scene" : t.parent.gameObject.name) + ":");
            PrintTree(t, "  ");
            return;
        }
        for (int i = 0; i < t.childCount; i++) PrintMade(t.GetChild(i));
    }

    static void PrintTree(Transform t, string indent)
    {
        if (!t.gameObject.activeInHierarchy) return;
        Console.WriteLine(indent + t.gameObject.name + " pos " + t.localPosition + " rot " + t.localRotation.eulerAngles + " scale " + t.localScale);
        // Components come in the order they were added; those Describe gives null for are left
        // out.
        foreach (Component c in t.gameObject.GetComponents())
        {
            string s = Describe(c);
            if (s != null) Console.WriteLine(indent + "  - " + s);
        }
        for (int i = 0; i < t.childCount; i++) PrintTree(t.GetChild(i), indent + "  ");
    }

    static string Describe(Component c)
    {
        switch (c)
        {
            case MeshFilter mf:
                return "mesh " + (mf.sharedMesh == null ? "none" : mf.sharedMesh.name + " (" + mf.sharedMesh.vertexCount + " vertices)");
            // Must stay above the Renderer case: a ParticleSystemRenderer is a Renderer and the
            // switch takes the first case that matches, so particle renderers are skipped and the
            // ParticleSystem line stands for them.
            case ParticleSystemRenderer _:
                return null;
            case Renderer r:
                StringBuilder b = new StringBuilder("renderer " + (r.enabled ? "on" : "off"));
                Material m = r.sharedMaterial;
                if (m != null)
                {
                    b.Append(", shader " + m.shader.name);
                    // Texture size, format and offset appear only when _MainTex is set; _Color and
                    // _TintColor are printed whatever the shader.
                    Texture2D tex = m.GetTexture("_MainTex");
                    if (tex != null) b.Append(", texture " + tex.width + "x" + tex.height + " " + tex.format + " offset " + m.GetTextureOffset("_MainTex"));
                    b.Append(", _Color " + m.GetColor("_Color") + ", _TintColor " + m.GetColor("_TintColor"));
                    if (m.GetTexture("_Emissive") != null) b.Append(", _EmissiveColor " + m.GetColor("_EmissiveColor"));
                }
                // A property block holds per-renderer overrides; _MainTex_ST (tiling in x and y,
                // offset in z and w) is printed only when its x tiling isn't zero, so a vector
                // left unset is not shown.
                if (r.HasPropertyBlock())
                {
                    MaterialPropertyBlock pb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(pb);
                    Vector4 st = pb.GetVector("_MainTex_ST");
                    b.Append(", block _TintColor " + pb.GetColor("_TintColor") + (st.x != 0 ? " _MainTex_ST " + st : ""));
                }
                return b.ToString();
            case Light l:
                return "light " + (l.enabled ? "on" : "off") + ", intensity " + F(l.intensity) + ", range " + F(l.range);
            case ParticleSystem ps:
                // Only the constant of the emission rate is shown.
                return "particles " + (ps.isPlaying ? "playing" : "stopped") + ", emission " + F(ps.emission.rateOverTime.constant) + "/s";
            default:
                return null;
        }
    }
}
