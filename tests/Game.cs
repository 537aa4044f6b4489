/*
 * Gives each test a fresh game session: it restores the plug-in assembly's statics, removes every
 * Harmony patch and empties the scene and flight state. It then writes the test's cfg and art into
 * a new temporary GameData, loads it and builds the FLIGHT_SCENE if there is one. Console output
 * goes into a log that tests search. Flight starts the flight addons, Run steps frames, and
 * Dispose undoes the session, so each Game must be disposed before the next is made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

// The addons keep their state in statics for a game session, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game session a test: the plug-in's statics as at load, no patches, an empty scene, then the
// test's GameData (its cfg, a FLIGHT_SCENE node built as the example builds it, placeholder art).
public sealed class Game : IDisposable
{
    /// <summary>
    /// Read once, when Game is first used: every static field the plug-in assembly declares, except
    /// constants and fields of types whose names contain '&lt;', paired with its value at that
    /// moment.
    /// </summary>
    static readonly List<(FieldInfo field, object value)> atLoad = typeof(PelreBex.LavaHazards).Assembly.GetTypes()
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(f => !f.IsLiteral && !f.DeclaringType.Name.Contains('<')).Select(f => (f, f.GetValue(null))).ToList();

    public readonly AddonLoader loader = new AddonLoader();
    public readonly Scene scene;
    public readonly string dir = Path.Combine(Path.GetTempPath(), "pelrebex-" + Guid.NewGuid().ToString("N"), "GameData");
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    public Game(string cfg, params string[] art)
    {
        // Readonly statics cannot be reassigned, so their collections are emptied through their
        // Clear method instead; every other static gets its load-time value back.
        foreach (var (field, value) in atLoad)
            if (field.IsInitOnly) field.FieldType.GetMethod("Clear").Invoke(field.GetValue(null), null);
            else field.SetValue(null, value);
        new HarmonyLib.Harmony("tests").UnpatchAll();
        foreach (GameObject go in GameObject.SceneRoots) UnityEngine.Object.Destroy(go);
        Parallax.CollisionManager.collisionData.Clear();
        FlightGlobals.VesselsLoaded.Clear();
        FlightGlobals.ActiveVessel = null;
        Planetarium.SetUniversalTime(0);
        TimeWarp.CurrentRate = 1f;

        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "test.cfg"), cfg);
        // Art ending in .dds gets a minimal 4×4 DXT1 file so it loads as a texture; other art is
        // an empty file.
        foreach (string a in art) Write(a, a.EndsWith(".dds") ? Dds("DXT1", 4, 4) : new byte[0]);
        GameDatabase.Instance.Load(dir);
        // From here on, relative texture paths like those the tests pass to LoadTexture resolve
        // inside GameData.
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(log);
        ConfigNode sn = GameDatabase.Instance.GetConfigNodes("FLIGHT_SCENE").FirstOrDefault();
        // Without a FLIGHT_SCENE node, scene stays null, and Run needs one.
        if (sn != null) scene = Scene.Build(sn);
    }

    public string Log => log.ToString();
    /// <summary>
    /// Splitting on the text gives one piece more than it has occurrences: "a x b x" split on "x"
    /// gives three pieces, so the count is 2.
    /// </summary>
    public int Count(string text) => Log.Split(text).Length - 1;

    public void Write(string rel, byte[] data)
    {
        string p = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
    }

    public Game Flight()
    {
        loader.StartAddons(KSPAddon.Startup.Flight);
        return this;
    }

    public Game Run(float seconds)
    {
        // Stopping half a step short of the target keeps a frame time that rounding leaves just
        // under it from running one frame too many.
        for (float end = scene.time + seconds - scene.step / 2; scene.time < end;) scene.Frame(loader);
        return this;
    }

    public static GameObject Find(string name) => All().FirstOrDefault(go => go.name == name);
    public static IEnumerable<GameObject> All() => GameObject.SceneRoots.SelectMany(r => Tree(r.transform)).Select(t => t.gameObject);
    static IEnumerable<Transform> Tree(Transform t) => new[] { t }.Concat(Enumerable.Range(0, t.childCount).SelectMany(i => Tree(t.GetChild(i))));
    public static Scene.Mover Vessel(Scene s, string name) => s.vessels.First(m => m.vessel.vesselName == name);

    // A DDS file: header, optional DX10 extension, then data for the levels given (all if mips is 0).
    public static byte[] Dds(string fourcc, int w, int h, int mips = 1, int dxgi = 0, uint rMask = 0, int cut = 0)
    {
        var b = new MemoryStream();
        var wr = new BinaryWriter(b);
        wr.Write(Encoding.ASCII.GetBytes("DDS "));
        wr.Write(124); wr.Write(0x1007); wr.Write(h); wr.Write(w); wr.Write(0); wr.Write(0); wr.Write(mips);
        wr.Write(new byte[44]);
        wr.Write(32); wr.Write(fourcc == "" ? 0x41 : 0x4); wr.Write(Encoding.ASCII.GetBytes(fourcc == "" ? "\0\0\0\0" : fourcc));
        wr.Write(32); wr.Write(rMask); wr.Write(0xFF00); wr.Write(rMask == 0xFF ? 0xFF0000 : 0xFF); wr.Write(0xFF000000);
        wr.Write(new byte[20]);
        if (fourcc == "DX10") { wr.Write(dxgi); wr.Write(new byte[16]); }
        // Block formats take 8 bytes per 4×4 block (DXT1, or dxgi 71) or 16 bytes. An empty fourcc
        // writes uncompressed data at 4 bytes a pixel.
        int block = fourcc == "DXT1" || dxgi == 71 ? 8 : fourcc == "" ? 0 : 16;
        long size = 0;
        // Each level halves both sides, down to 1. For DXT1 at 8×4 with 4 levels, blocks of 2×1,
        // 1×1, 1×1 and 1×1 give 16+8+8+8 = 40 bytes.
        for (int i = 0, x = w, y = h; i < Math.Max(1, mips); i++, x = Math.Max(1, x / 2), y = Math.Max(1, y / 2))
            size += block > 0 ? Math.Max(1, (x + 3) / 4) * Math.Max(1, (y + 3) / 4) * block : x * y * 4;
        // cut drops bytes off the end, which makes a truncated file.
        wr.Write(new byte[size - cut]);
        return b.ToArray();
    }

    public void Dispose()
    {
        loader.EndScene();
        Console.SetOut(console);
        // The working directory is moved out first, and then the GUID-named parent of GameData is
        // deleted with everything in it.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(Path.GetDirectoryName(dir), true);
    }
}
