/*
 * Builds a scripted world from a FLIGHT_SCENE config node and moves it frame by frame. Build reads
 * timing and warp settings, sets the universal clock, sun and main body, then creates a terrain
 * sphere whose QUAD children carry SCATTER instances; each scatter on each quad becomes one
 * ScatterColliderData registered in CollisionManager, with scatter names shared across quads by
 * index. VESSEL nodes become vessel objects with one part and, optionally, a transmitter, added to
 * FlightGlobals.VesselsLoaded. Frame advances the local time, lets Move place vessels and camera
 * and pick the warp rate, steps the universal clock by step times that rate, and only then runs
 * the addons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommNet;
using Parallax;
using Unity.Collections;
using UnityEngine;

// The game's and Parallax's part, from one FLIGHT_SCENE node: terrain quads with their scatters,
// the vessels, gravity, the sun, the clock and time warp.
public class Scene
{
    /// <summary>
    /// One vessel's script: it slides in a straight line from 'from' to 'to', reaching 'to' at time
    /// 'arrive' and staying there; an activeFrom below zero keeps it from ever being the active
    /// vessel.
    /// </summary>
    public class Mover
    {
        public Vessel vessel;
        public Part part;
        public ModuleDataTransmitter transmitter;
        public Vector3 from, to;
        public float arrive, activeFrom = -1f;
    }

    public readonly List<Mover> vessels = new List<Mover>();
    /// <summary>
    /// One entry per SCATTER node on each quad, in build order, pairing the quad with the data also
    /// added to CollisionManager.collisionData.
    /// </summary>
    public readonly List<(PQ quad, ScatterColliderData data)> quadData = new List<(PQ, ScatterColliderData)>();
    /// <summary>
    /// Defaults used when the node lacks a key; time counts seconds since Build and only Frame
    /// moves it.
    /// </summary>
    public float seconds = 30f, step = 0.1f, warp = 1f, time;
    public double startUT;
    /// <summary>
    /// Windows [from, to) with their own warp rate, read from WARP nodes; rate defaults to 1 and
    /// from and to default to 0, so a window given no times never matches.
    /// </summary>
    readonly List<(float from, float to, float rate)> warps = new List<(float, float, float)>();
    GameObject camera;

    /// <summary>
    /// A missing key gives def; a value that isn't a number makes float.Parse throw.
    /// </summary>
    static float Num(ConfigNode n, string key, float def)
    {
        string v = n.GetValue(key);
        return v == null ? def : float.Parse(v, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Splits on commas and parses each piece with the invariant culture; spaces around a number
    /// are allowed, so "1, 2, 3" works. V3 needs at least three numbers and ignores any after the
    /// third.
    /// </summary>
    static float[] Floats(string s) => s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
    static Vector3 V3(string s)
    {
        float[] p = Floats(s);
        return new Vector3(p[0], p[1], p[2]);
    }

    public static Scene Build(ConfigNode n)
    {
        Scene s = new Scene();
        s.seconds = Num(n, "seconds", s.seconds);
        s.step = Num(n, "step", s.step);
        s.warp = Num(n, "warp", s.warp);
        s.startUT = Num(n, "startUT", 0f);
        foreach (ConfigNode w in n.GetNodes("WARP"))
            s.warps.Add((Num(w, "from", 0f), Num(w, "to", 0f), Num(w, "rate", 1f)));
        // The clock and warp are set before the world is built; from here on the clock moves only
        // in Frame and every Move recomputes the warp rate.
        Planetarium.SetUniversalTime(s.startUT);
        TimeWarp.CurrentRate = s.warp;
        // Without a sun key the sun stands at 0,1e9,0, straight above the origin.
        Planetarium.fetch = new Planetarium { Sun = new CelestialBody { bodyName = "Sun", position = V3(n.GetValue("sun") ?? "0,1e9,0") } };
        FlightGlobals.currentMainBody = new CelestialBody { bodyName = n.GetValue("body") ?? "body", GeeASL = Num(n, "gravity", 0.19f) };

        // the terrain sphere and its quads
        GameObject sphereGo = new GameObject(FlightGlobals.currentMainBody.bodyName);
        // The sphere centre defaults to 200000 below the origin. Quad centres are given in world
        // space and made sphere-local by subtracting it: a quad centred at 0,0,0 gets local
        // 0,200000,0, which puts it back at the origin because the sphere is neither rotated nor
        // scaled.
        Vector3 centre = V3(n.GetValue("sphere") ?? "0,-200000,0");
        sphereGo.transform.localPosition = centre;
        PQS pqs = sphereGo.AddComponent<PQS>();
        pqs.maxLevel = (int)Num(n, "maxLevel", 6);
        // A missing or empty value gives an empty array, since empty entries are dropped before
        // parsing.
        pqs.subdivisionThresholds = (n.GetValue("subdivisionThresholds") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

        var scatters = new List<Scatter>();
        var active = new List<Dictionary<int, GameObject>>();
        // q only names the quads; key counts every scatter object across all quads and scatters,
        // so keys never repeat between dictionaries.
        int q = 0, key = 0;
        foreach (ConfigNode qn in n.GetNodes("QUAD"))
        {
            GameObject quadGo = new GameObject("quad" + q++);
            quadGo.transform.SetParent(sphereGo.transform, false);
            quadGo.transform.localPosition = V3(qn.GetValue("center") ?? "0,0,0") - centre;
            PQ pq = quadGo.AddComponent<PQ>();
            pq.sphereRoot = pqs;
            // Defaults to the sphere's maxLevel.
            pq.subdivision = (int)Num(qn, "subdivision", pqs.maxLevel);
            pq.meshRenderer = quadGo.AddComponent<MeshRenderer>();
            // Width defaults to 400: half is then 200, the corners lie 200 from the centre along x
            // and z, and sqrQuadWidth below is 40000.
            float half = Num(qn, "width", 400f) / 2f;
            // flat terrain, tipped by slope degrees about x
            Quaternion tip = Quaternion.Euler(Num(qn, "slope", 0f), 0f, 0f);
            // The square's four corners in quad-local space, turned by the slope; the two
            // triangles 0-2-1 and 0-3-2 share the diagonal from corner 0 to corner 2.
            Vector3[] verts = { tip * new Vector3(-half, 0, -half), tip * new Vector3(half, 0, -half), tip * new Vector3(half, 0, half), tip * new Vector3(-half, 0, half) };
            int[] tris = { 0, 2, 1, 0, 3, 2 };

            foreach (ConfigNode sn in qn.GetNodes("SCATTER"))
            {
                string name = sn.GetValue("name");
                // Scatters are matched by name: the first quad that names one appends it to
                // scatters, and a new dictionary to active, at the same index, and later quads
                // reuse that index. So alignToTerrainNormal is read only from the first SCATTER
                // node with that name, and only the exact text "true" sets it.
                int si = scatters.FindIndex(x => x.scatterName == name);
                if (si < 0)
                {
                    si = scatters.Count;
                    scatters.Add(new Scatter { scatterName = name, distributionParams = { alignToTerrainNormal = sn.GetValue("alignToTerrainNormal") == "true" } });
                    active.Add(new Dictionary<int, GameObject>());
                }
                var placed = new List<PositionData>();
                foreach (string inst in sn.GetValues("instance"))
                {
                    // x, y, z (quad-local), scale, rotation in degrees
                    float[] p = Floats(inst);
                    // Each instance needs five numbers; the scale is uniform, taken from the
                    // fourth, and index is always 0.
                    PositionData pd = new PositionData { localPos = new Vector3(p[0], p[1], p[2]), localScale = Vector3.one * p[3], rotation = p[4], index = 0 };
                    placed.Add(pd);
                    GameObject go = new GameObject(name);
                    go.transform.SetParent(quadGo.transform, false);
                    go.transform.localPosition = pd.localPos;
                    // The object turns about the quad's up axis only, by the same degrees as
                    // pd.rotation, and sits at the same quad-local place as pd.
                    go.transform.localRotation = Quaternion.AngleAxis(pd.rotation, Vector3.up);
                    go.transform.localScale = pd.localScale;
                    active[si][key++] = go;
                }
                // Persistent allocation, so the array stays valid across frames for the whole run
                // rather than for one frame.
                var data = new ScatterColliderData
                {
                    scatterSystemQuad = new ScatterSystemQuadData { quad = pq, vertices = verts, triangles = tris, sqrQuadWidth = half * half },
                    quadLocalData = new NativeArray<PositionData>(placed.ToArray(), Allocator.Persistent),
                    collideableScattersIndex = si
                };
                // Registered per scatter per quad, so a quad with two SCATTER nodes gives two
                // entries that share its vertices.
                CollisionManager.collisionData.Add(data);
                s.quadData.Add((pq, data));
            }
        }
        // Stored once all quads are read, so each si kept in the data above indexes both arrays.
        CollisionManager.collideableScatters = scatters.ToArray();
        CollisionManager.activeObjects = active.ToArray();

        foreach (ConfigNode vn in n.GetNodes("VESSEL"))
        {
            // 'from' is required, since V3 of a missing value fails; 'to' defaults to 'from',
            // which leaves the vessel still.
            Mover m = new Mover { from = V3(vn.GetValue("from")) };
            m.to = vn.GetValue("to") != null ? V3(vn.GetValue("to")) : m.from;
            // Arrival defaults to the run length, so the vessel reaches 'to' at the end of the
            // run.
            m.arrive = Num(vn, "arrive", s.seconds);
            m.activeFrom = Num(vn, "activeFrom", -1f);
            GameObject vg = new GameObject(vn.GetValue("name"));
            m.vessel = vg.AddComponent<Vessel>();
            m.vessel.vesselName = vn.GetValue("name");
            // Only the exact text "true" makes an EVA, whose one part is then named kerbalEVA.
            m.vessel.isEVA = vn.GetValue("eva") == "true";
            vg.AddComponent<CommNetVessel>();
            GameObject pg = new GameObject(m.vessel.isEVA ? "kerbalEVA" : "part");
            pg.transform.SetParent(vg.transform, false);
            m.part = pg.AddComponent<Part>();
            m.part.vessel = m.vessel;
            m.part.maxTemp = Num(vn, "maxTemp", 2000f);
            m.vessel.parts.Add(m.part);
            string tx = vn.GetValue("transmitter");
            // A missing value or "none" gives no transmitter, "busy" gives a busy one, and any
            // other value an idle one.
            if (tx != null && tx != "none")
            {
                m.transmitter = pg.AddComponent<ModuleDataTransmitter>();
                m.transmitter.part = m.part;
                m.transmitter.busy = tx == "busy";
                m.part.Modules.Add(m.transmitter);
            }
            FlightGlobals.VesselsLoaded.Add(m.vessel);
            s.vessels.Add(m);
        }
        s.camera = new GameObject("camera");
        s.camera.AddComponent<Camera>();
        // Move(0) places the vessels at their start, picks the active vessel, moves the camera and
        // sets the warp rate for time 0, all before the first frame; a WARP window starting at 0
        // overrides the warp set above.
        s.Move(0f);
        return s;
    }

    // One frame: the world moves on by a step, the clock by the step at the warp rate, then the
    // addons run.
    public void Frame(AddonLoader loader)
    {
        // Move runs first, so TimeWarp.CurrentRate is the rate for the new time when the clock
        // advance reads it, and the addons then see positions and universal time already updated:
        // with step 0.1 and rate 50, each frame adds 5 s of universal time.
        time += step;
        Move(time);
        Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + step * TimeWarp.CurrentRate);
        loader.Frame(step);
    }

    // Each vessel moves from its start to its end by its arrival time; the active one is the last
    // switched to (activeFrom), and the camera follows it.
    public void Move(float t)
    {
        Mover a = null;
        foreach (Mover m in vessels)
        {
            // The fraction travelled is t / arrive held to 0..1, and an arrive of 0 or less puts
            // the vessel at 'to' at once: from 0,0,0 to 100,0,0 with arrive 10, t 2.5 gives
            // 25,0,0, and any t from 10 on gives 100,0,0.
            m.vessel.transform.localPosition = m.from + (m.to - m.from) * (m.arrive > 0 ? Mathf.Clamp01(t / m.arrive) : 1f);
            // Vessels whose activeFrom lies ahead are skipped, and on equal activeFrom the later
            // one in the list wins: with activeFrom 0 and 5, the first is active until t reaches
            // 5, then the second.
            if (m.activeFrom >= 0 && m.activeFrom <= t && (a == null || m.activeFrom >= a.activeFrom)) a = m;
        }
        // With no vessel eligible, ActiveVessel is null and the camera stays where it last was.
        FlightGlobals.ActiveVessel = a == null ? null : a.vessel;
        if (a != null) camera.transform.localPosition = a.vessel.transform.position;
        // Set on every Move, so it follows the camera even when no vessel is active.
        RuntimeOperations.vectorCameraPos = camera.transform.position;
        float rate = warp;
        // Later windows in the list override earlier ones that overlap; outside every window the
        // scene's warp applies.
        foreach (var w in warps) if (t >= w.from && t < w.to) rate = w.rate;
        TimeWarp.CurrentRate = rate;
    }
}
