/*
 * Drives vent eruption effects on scatter instances during flight, reading the scatter data
 * through reflection handles held by CrystalGlow. Start loads the NORLETRA_ERUPTIONS config once
 * per game session into static tables and builds one shared particle material. After that,
 * LateUpdate runs Refresh every refreshInterval seconds rather than every frame. Each Refresh
 * builds or reuses a GlowQuad per nearby scatter data object, gives every instance a
 * position-derived vent id, scores every vent with Strength from universal time, and sorts the
 * eligible vents into a capped list. Plumes are keyed by vent id, so a vent keeps its particle
 * objects between refreshes; plumes that are not picked stop emitting and are destroyed later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PelreBex
{
    /// <summary>
    /// Cold gas and dust eruptions at vents on configured surface scatters.
    ///
    /// Each vent runs on its own deterministic random clock. Eruptions are rare,
    /// and each has a ramp up, a steady phase and a ramp down, so the plume
    /// visibly grows and fades. Calm vents close to the camera give off small
    /// idle wisps instead.
    ///
    /// Only the nearest vents get particle systems, erupting ones first, up to a
    /// fixed cap. Everything is off while time warp runs above the configured rate.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class CryoEruptions : MonoBehaviour
    {
        const string LOG = "[PelreBex] [eruptions] ";

        /// <summary>
        /// Settings per scatter name, filled by LoadConfig. It is static, so it outlives the flight
        /// scene. It is null until the first Start has run LoadConfig.
        /// </summary>
        static Dictionary<string, EruptionFeature> features;
        /// <summary>
        /// Maps each feature's placer back to its settings, because Refresh only has
        /// GlowQuad.feature to find a quad's EruptionFeature.
        /// </summary>
        static readonly Dictionary<GlowFeature, EruptionFeature> byPlacer = new Dictionary<GlowFeature, EruptionFeature>();
        /// <summary>
        /// configLoaded makes LoadConfig run once per session. testMode makes Strength report every
        /// vent as fully erupting.
        /// </summary>
        static bool configLoaded, testMode;
        /// <summary>
        /// One material is shared by every particle renderer and reused across scenes. Create
        /// returns no plume while it is null.
        /// </summary>
        static Material mat;
        /// <summary>
        /// Defaults, which LoadConfig can override. range (metres) limits quad builds, vent
        /// candidates and placer range. Refresh runs every refreshInterval seconds. Above maxWarp,
        /// emission is forced off. maxActive caps plumes. maxQuadBuilds caps new quads per refresh.
        /// </summary>
        static float range = 12000f;
        static float refreshInterval = 0.5f;
        static float maxWarp = 10f;
        static int maxActive = 6;
        static int maxQuadBuilds = 6;
        static string texturePath = "000_Norletra/PluginData/Dorrozo/Scatters/whPlume.dds";

        /// <summary>
        /// Keyed by the scatter collision data object. lastSeen holds the refresh count in which
        /// the object was last enumerated.
        /// </summary>
        readonly Dictionary<object, GlowQuad> quads = new Dictionary<object, GlowQuad>();
        /// <summary>
        /// Reused buffers; keys are gathered first because a dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        readonly List<object> staleQuads = new List<object>();
        /// <summary>
        /// Keyed by vent id, so a vent resolves to the same plume on every refresh.
        /// </summary>
        readonly Dictionary<long, Plume> plumes = new Dictionary<long, Plume>();
        readonly List<Cand> cands = new List<Cand>();
        readonly List<long> dead = new List<long>();
        float nextRefresh;
        /// <summary>
        /// Counts Refresh calls, not rendered frames, and serves as the lastSeen stamp.
        /// </summary>
        int frame;
        /// <summary>
        /// For each position in the collideable scatter array, the matching feature, or null when
        /// that scatter has no eruption config.
        /// </summary>
        EruptionFeature[] byIndex = new EruptionFeature[0];

        /// <summary>
        /// The order matters: config first, then bail when no feature exists, then the position
        /// check, then the material. Any exception disables the component.
        /// </summary>
        void Start()
        {
            try
            {
                if (!configLoaded) { configLoaded = true; LoadConfig(); }
                if (features.Count == 0) { enabled = false; return; }
                if (!CrystalGlow.FindParallax()) { Debug.LogWarning(LOG + "Parallax positions not available - eruptions disabled"); enabled = false; return; }
                if (mat == null) mat = BuildMaterial();
                if (mat == null) enabled = false;
            }
            catch (Exception e) { Debug.LogError(LOG + "start failed: " + e); enabled = false; }
        }

        /// <summary>
        /// Cuts a trailing "//" comment and trims, so "1, 2 // note" becomes "1, 2". Null passes
        /// through as null.
        /// </summary>
        static string Clean(string v) { return v == null ? null : v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim(); }
        /// <summary>
        /// Parses "r,g,b" or "r,g,b,a" with invariant culture. Without a fourth part, alpha is
        /// taken from def: "0.8,0.9,1" with def alpha 0.5 gives (0.8, 0.9, 1, 0.5). A bad number or
        /// fewer than three parts falls back to def and logs a warning.
        /// </summary>
        static Color C4(ConfigNode n, string key, Color def)
        {
            string v = Clean(n.GetValue(key));
            if (v == null) return def;
            try
            {
                string[] f = v.Split(',');
                float a = f.Length > 3 ? float.Parse(f[3], CultureInfo.InvariantCulture) : def.a;
                return new Color(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture),
                    float.Parse(f[2], CultureInfo.InvariantCulture), a);
            }
            catch { Debug.LogWarning(LOG + "bad colour '" + v + "' for " + key); return def; }
        }

        /// <summary>
        /// Reads every NORLETRA_ERUPTIONS node. testMode, maxWarp and texture take the last value
        /// given, while range and maxActive keep the largest. Each ERUPTION child becomes one
        /// feature keyed by scatter, and a later one for the same scatter replaces the earlier
        /// entry in features.
        /// </summary>
        static void LoadConfig()
        {
            features = new Dictionary<string, EruptionFeature>();
            byPlacer.Clear();
            // The largest values set so far; -1 until a node sets one, so the defaults don't join in.
            float cfgRange = -1f;
            int cfgActive = -1;
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("NORLETRA_ERUPTIONS"))
            {
                string en = Clean(n.GetValue("enabled"));
                // enabled = false skips the whole node, including its ERUPTION children.
                if (en != null && en.ToLowerInvariant() == "false") continue;
                string t = Clean(n.GetValue("testMode"));
                if (t != null) testMode = t.ToLowerInvariant() == "true";
                // Across several config nodes, range and maxActive only ever rise, so the largest
                // value set wins; range is at least 100 m.
                if (n.GetValue("range") != null) range = cfgRange = Mathf.Max(cfgRange, Mathf.Max(100f, LavaHazards.F(n, "range", range)));
                if (n.GetValue("maxActive") != null) maxActive = cfgActive = Math.Max(cfgActive, (int)LavaHazards.F(n, "maxActive", maxActive));
                // No clamp is applied; the last node that sets maxWarp wins.
                maxWarp = LavaHazards.F(n, "maxWarp", maxWarp);
                string tex = Clean(n.GetValue("texture"));
                if (!string.IsNullOrEmpty(tex)) texturePath = tex;

                foreach (ConfigNode e in n.GetNodes("ERUPTION"))
                {
                    try
                    {
                        // Each F call gets the field's current value as its fallback, so keys left
                        // out keep the feature's defaults.
                        EruptionFeature f = new EruptionFeature();
                        f.scatter = Clean(e.GetValue("scatter"));
                        // An ERUPTION without a scatter is skipped, because scatter is the lookup
                        // key.
                        if (string.IsNullOrEmpty(f.scatter)) continue;
                        // Repeated vent lines describe multi-vent fields. The first
                        // vent doubles as the single-vent point.
                        foreach (string vv in e.GetValues("vent"))
                        {
                            // Each vent line is "x,y,z" plus an optional weight w, which defaults
                            // to 1 and later scales plume height. Lines with fewer than three
                            // parts are ignored. A bad number throws and drops the whole ERUPTION
                            // with an error.
                            string[] vp = Clean(vv).Split(',');
                            if (vp.Length < 3) continue;
                            Vector4 vent = new Vector4(float.Parse(vp[0], CultureInfo.InvariantCulture), float.Parse(vp[1], CultureInfo.InvariantCulture),
                                float.Parse(vp[2], CultureInfo.InvariantCulture), vp.Length > 3 ? float.Parse(vp[3], CultureInfo.InvariantCulture) : 1f);
                            f.vents.Add(vent);
                        }
                        // With no vent lines, the feature's existing vent value is used with
                        // weight 1.
                        if (f.vents.Count == 0) f.vents.Add(new Vector4(f.vent.x, f.vent.y, f.vent.z, 1f));
                        f.vent = new Vector3(f.vents[0].x, f.vents[0].y, f.vents[0].z);
                        f.ventRadius = LavaHazards.F(e, "ventRadius", f.ventRadius);
                        // The clamps below keep the later arithmetic sound. A height of at least 5
                        // m gives a positive launch speed. An interval of at least 30 s keeps
                        // slots wide. Ramps of at least 0.5 s avoid dividing by zero in Strength.
                        f.height = Mathf.Max(5f, LavaHazards.F(e, "height", f.height));
                        f.interval = Mathf.Max(30f, LavaHazards.F(e, "interval", f.interval));
                        f.chance = Mathf.Clamp01(LavaHazards.F(e, "chance", f.chance));
                        f.duration = Mathf.Max(1f, LavaHazards.F(e, "duration", f.duration));
                        // Clamping to 0..1 keeps the jittered duration between 0 and twice
                        // duration, so it never goes negative.
                        f.durationJitter = Mathf.Clamp01(LavaHazards.F(e, "durationJitter", f.durationJitter));
                        f.rampUp = Mathf.Max(0.5f, LavaHazards.F(e, "rampUp", f.rampUp));
                        f.rampDown = Mathf.Max(0.5f, LavaHazards.F(e, "rampDown", f.rampDown));
                        // Cone half-angle in degrees, passed to the particle shape; dust uses 0.8
                        // of it.
                        f.coneAngle = Mathf.Clamp(LavaHazards.F(e, "coneAngle", f.coneAngle), 0f, 60f);
                        f.steamRate = Mathf.Max(0f, LavaHazards.F(e, "steamRate", f.steamRate));
                        f.dustRate = Mathf.Max(0f, LavaHazards.F(e, "dustRate", f.dustRate));
                        f.steamSize = LavaHazards.F(e, "steamSize", f.steamSize);
                        f.dustSize = LavaHazards.F(e, "dustSize", f.dustSize);
                        f.steamGrow = Mathf.Max(1f, LavaHazards.F(e, "steamGrow", f.steamGrow));
                        f.dustGrow = Mathf.Max(1f, LavaHazards.F(e, "dustGrow", f.dustGrow));
                        f.steamColor = C4(e, "steamColor", f.steamColor);
                        f.dustColor = C4(e, "dustColor", f.dustColor);
                        f.turbulence = Mathf.Max(0f, LavaHazards.F(e, "turbulence", f.turbulence));
                        // At least 50 here; dust gets a third of this value, and MakePS raises any
                        // cap below 16.
                        f.maxParticles = Math.Max(50, (int)LavaHazards.F(e, "maxParticles", f.maxParticles));
                        // Resting idle puff.
                        f.idleRate = Mathf.Max(0f, LavaHazards.F(e, "idleRate", f.idleRate));
                        f.idleHeight = Mathf.Max(2f, LavaHazards.F(e, "idleHeight", f.idleHeight));
                        // Not clamped. It is compared with camera distance, so zero or a negative
                        // value means idle wisps never show.
                        f.idleRange = LavaHazards.F(e, "idleRange", f.idleRange);
                        f.idleColor = C4(e, "idleColor", f.idleColor);
                        f.placer.scatter = f.scatter;
                        // This takes range as it stands when the ERUPTION is read, so a larger
                        // range in a later node does not reach features read earlier.
                        f.placer.range = range;
                        string al = Clean(e.GetValue("alignToTerrain"));
                        // Set only when given. Otherwise Refresh reads it from the scatter while
                        // it is still below zero.
                        if (al != null) f.placer.align = al.ToLowerInvariant() == "true" ? 1 : 0;
                        features[f.scatter] = f;
                        byPlacer[f.placer] = f;
                        Debug.Log(LOG + f.scatter + ": " + f.vents.Count + " vent(s), " + f.height + " m plumes, "
                            + (f.chance * 100f).ToString("0", CultureInfo.InvariantCulture) + " % chance every " + f.interval + " s" + (testMode ? " (TEST MODE: always erupting)" : ""));
                    }
                    catch (Exception ex) { Debug.LogError(LOG + "bad ERUPTION: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// FindShader is given several alpha-blended particle shader names. With no shader,
        /// eruptions are disabled; a missing texture only leaves the particles square.
        /// </summary>
        static Material BuildMaterial()
        {
            Shader sh = LavaHazards.FindShader(
                "KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended");
            if (sh == null) { Debug.LogWarning(LOG + "no alpha-blended particle shader - eruptions disabled"); return null; }
            Material m = new Material(sh);
            Texture2D tex = LavaHazards.LoadTexture(texturePath);
            if (tex != null) m.SetTexture("_MainTex", tex);
            else Debug.LogWarning(LOG + "plume texture missing (" + texturePath + ") - particles will be square");
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.SetColor("_Color", Color.white);
            // DontSave keeps the static material from being saved or unloaded with the scene, so
            // later flight scenes can reuse it.
            m.hideFlags = HideFlags.DontSave;
            Debug.Log(LOG + "plume material: " + sh.name);
            return m;
        }

        /// <summary>Deterministic 0..1 value for (vent, index).</summary>
        static double Hash01(long id, long k)
        {
            // The id and k are mixed through multiplication and xor-shifts, so neighbouring k
            // values, such as consecutive slots, give unrelated results. Strength uses k = 7 for
            // the offset and slot*4+1, +2 and +3 for chance, duration and start, so each draw is
            // independent.
            long h = id * -7046029254386353131L + k * -3335678366873096957L + 7146057691288625177L;
            h = (h ^ (long)((ulong)h >> 30)) * unchecked((long)0xBF58476D1CE4E5B9L);
            h = (h ^ (long)((ulong)h >> 27)) * unchecked((long)0x94D049BB133111EBL);
            h = h ^ (long)((ulong)h >> 31);
            // Shifting right by 11 keeps 53 bits, and dividing by 2^53 maps them into [0, 1),
            // never reaching 1.
            return ((ulong)h >> 11) * (1.0 / 9007199254740992.0);
        }

        /// <summary>0..1 eruption strength for the given vent at this time.</summary>
        static float Strength(EruptionFeature f, long id, double ut, float life, out float elapsed, out bool active)
        {
            // Universal time is cut into slots of one interval, shifted by a per-vent offset so
            // vents are out of step. Each slot erupts with probability chance, starting at a
            // random point that still fits the eruption inside the slot when it is shorter than
            // the interval. Example: interval 600 s and offset 100 s at ut 1000 give slot 1, which
            // starts at 500 s; with total 90 s, the start falls between 500 and 1010 s.
            elapsed = 0f; active = false;
            // Elapsed 600 makes freshly created plumes fast-forward through their full particle
            // life.
            if (testMode) { elapsed = 600f; active = true; return 1f; }
            double iv = f.interval;
            double offset = Hash01(id, 7) * iv;
            double slot = Math.Floor((ut + offset) / iv);
            float s = 0f;
            // The previous slot is also checked, because an eruption that started there can still
            // be running, or its particles still falling, in the current one.
            for (int k = 0; k < 2; k++)
            {
                long slotK = (long)(slot - k);
                if (Hash01(id, slotK * 4 + 1) >= f.chance) continue;
                // Example: duration 60 s with jitter 0.25 gives 45 to 75 s.
                double jdur = f.duration * (1.0 + f.durationJitter * (2 * Hash01(id, slotK * 4 + 2) - 1));
                double total = f.rampUp + jdur + f.rampDown;
                double start = slotK * iv - offset + Hash01(id, slotK * 4 + 3) * Math.Max(0.0, iv - total);
                double e = ut - start;
                // The window runs for one particle life past the end, so the vent stays active at
                // strength 0 while its particles land.
                if (e < 0 || e > total + life) continue;
                active = true;
                // Example: rampUp 10 s, jdur 60 s, rampDown 20 s. At e = 5 the strength is 0.5, at
                // e = 40 it is 1, and at e = 80 it is 0.5.
                float str = e < f.rampUp ? (float)(e / f.rampUp) : e < f.rampUp + jdur ? 1f
                    : (e < total ? (float)(1 - (e - f.rampUp - jdur) / f.rampDown) : 0f);
                // The stronger slot wins. With >=, a tie goes to the older slot, and its elapsed
                // time is reported.
                if (str >= s) { s = str; elapsed = (float)e; }
            }
            return s;
        }

        /// <summary>
        /// Multiplies and xors each character into 64 bits with wrap-around, so a given scatter
        /// name always gives the same value.
        /// </summary>
        static long StableHash(string s)
        {
            unchecked
            {
                long h = 1469598103934665603L;
                foreach (char c in s) { h ^= c; h *= 1099511628211L; }
                return h;
            }
        }

        /// <summary>
        /// Takes the instance position in the root's space (world space when there is no root) and
        /// rounds it to a 4 m grid. Example: (10.1, -3.9, 204) becomes cells (3, -1, 51). The three
        /// cells and the scatter-name hash are xored together, so a rebuilt quad gives its
        /// instances the same ids and the same eruption schedule. Points in the same cell share an
        /// id.
        /// </summary>
        static long VentId(GlowQuad q, int i, EruptionFeature f)
        {
            Vector3 local = q.pos[i];
            Vector3 world = q.quad.TransformPoint(local);
            Vector3 root = q.root == null ? world : q.root.InverseTransformPoint(world);
            long ix = (long)Math.Round(root.x / 4.0), iy = (long)Math.Round(root.y / 4.0), iz = (long)Math.Round(root.z / 4.0);
            return (ix * 73856093L) ^ (iy * 19349663L) ^ (iz * 83492791L) ^ StableHash(f.scatter);
        }

        void LateUpdate()
        {
            try
            {
                // Only nextRefresh throttles the work, so Refresh runs about twice a second at the
                // default interval.
                if (Time.time < nextRefresh) return;
                nextRefresh = Time.time + refreshInterval;
                Refresh();
            }
            catch (Exception e)
            {
                // After any failure, plumes are destroyed and the component stays off for the rest
                // of the scene.
                Debug.LogError(LOG + "update failed, eruptions off: " + e);
                Clear(); enabled = false;
            }
        }

        void Refresh()
        {
            frame++;
            Vector3 camPos = LavaHazards.CameraPosition();

            // Sync: quads for our scatters, deterministic vent ids, candidate scan.
            Array cols = CrystalGlow.fCollideable.GetValue(null) as Array;
            // The collideable scatter array is read from a static field through reflection; if it
            // is missing, the count is zero and the no-feature path runs.
            int nc = cols == null ? 0 : cols.Length;
            // The array is reallocated only when the count changes; the loop below overwrites
            // every entry anyway.
            if (byIndex.Length != nc) byIndex = new EruptionFeature[nc];
            bool any = false;
            for (int ci = 0; ci < nc; ci++)
            {
                object sc = cols.GetValue(ci);
                string scn = sc == null ? null : CrystalGlow.fScatterName.GetValue(sc) as string;
                EruptionFeature f = null;
                // Alignment is read from the scatter only while the config left it negative, so
                // this happens once per feature.
                if (scn != null && features.TryGetValue(scn, out f) && f.placer.align < 0)
                    f.placer.align = CrystalGlow.ReadAlign(sc, scn);
                byIndex[ci] = f;
                if (f != null) any = true;
            }
            // With no configured scatter present, plumes and quads are dropped at once.
            if (!any)
            {
                if (plumes.Count > 0) Clear();
                return;
            }
            // Counts build attempts, failed ones included, so maxQuadBuilds limits the work per
            // refresh.
            int built = 0;
            IEnumerable quadData = CrystalGlow.fCollisionData.GetValue(null) as IEnumerable;
            if (quadData != null)
            {
                foreach (object md in quadData)
                {
                    if (md == null) continue;
                    if (CrystalGlow.fDisposed != null && (bool)CrystalGlow.fDisposed.GetValue(md)) continue;
                    int idx = (int)CrystalGlow.fScatterIndex.GetValue(md);
                    if (idx < 0 || idx >= nc) continue;
                    EruptionFeature f = byIndex[idx];
                    if (f == null) continue;
                    GlowQuad q;
                    // A known quad is only stamped as seen; its positions and ids are never
                    // rebuilt while it lives.
                    if (quads.TryGetValue(md, out q)) { q.lastSeen = frame; continue; }
                    if (built >= maxQuadBuilds) continue;
                    object data = CrystalGlow.fSysQuad.GetValue(md);
                    Component sq = data == null ? null : CrystalGlow.fPQ.GetValue(data) as Component;
                    if (sq == null) continue;
                    // Width comes from the squared-width field (0 if the field is absent). It is
                    // subtracted so distance is measured to the quad's edge. Example: centre 12500
                    // m away, width 1000 gives 11500, which is within the default 12000.
                    float sw = CrystalGlow.fSqrWidth != null ? Mathf.Sqrt(Mathf.Max(0f, (float)CrystalGlow.fSqrWidth.GetValue(data))) : 0f;
                    if ((sq.transform.position - camPos).magnitude - sw > range) continue; // near the player only
                    q = CrystalGlow.BuildQuad(md, data, sq, f.placer, sw);
                    built++;
                    if (q == null) continue;
                    q.scatter = f.scatter;
                    q.ids = new long[q.pos.Length];
                    // Ids are computed once per quad, from instance positions.
                    for (int i = 0; i < q.pos.Length; i++) q.ids[i] = VentId(q, i, f);
                    q.lastSeen = frame;
                    quads[md] = q;
                }
            }
            staleQuads.Clear();
            foreach (KeyValuePair<object, GlowQuad> kv in quads)
                if (kv.Value.lastSeen != frame || kv.Value.quad == null) staleQuads.Add(kv.Key);
            foreach (object md in staleQuads) quads.Remove(md);

            double now = Planetarium.GetUniversalTime();
            CelestialBody body = FlightGlobals.currentMainBody;
            // Surface gravity in m/s² from GeeASL. The 0.05 floor keeps the life calculation
            // 2·v0/g away from division by zero.
            float g = body != null ? (float)(body.GeeASL * 9.80665) : 1.86f;
            if (g < 0.05f) g = 0.05f;
            // During fast warp, strength is zeroed and idle turned off. Erupting vents still
            // become candidates, so their plumes stay but emit nothing.
            bool inWarp = TimeWarp.CurrentRate > maxWarp;
            cands.Clear();
            foreach (GlowQuad q in quads.Values)
            {
                EruptionFeature f;
                if (!byPlacer.TryGetValue(q.feature, out f)) continue;
                for (int i = 0; i < q.pos.Length; i++)
                {
                    for (int v = 0; v < f.vents.Count; v++)
                    {
                        Vector4 vs = f.vents[v];
                        // The vent offset is scaled by the instance scale, rotated, added to the
                        // instance position in quad space, and taken to world space; Create uses
                        // the same formula locally.
                        Vector3 wp = q.quad.TransformPoint(q.pos[i] + q.rot[i] * Vector3.Scale(new Vector3(vs.x, vs.y, vs.z), q.scale[i]));
                        float d = (wp - camPos).magnitude;
                        if (d > range) continue;
                        Cand c;
                        c.q = q; c.i = i; c.v = v; c.f = f; c.d = d;
                        // Extra vents of a field xor the instance id with a multiple of their
                        // index, so each vent follows its own schedule.
                        c.id = v == 0 ? q.ids[i] : q.ids[i] ^ ((v + 1) * 0x5bd1e9955bd1e995L);
                        // Example: height 200 m, vent weight 0.5 and y-scale 1.2 give a 120 m
                        // plume.
                        c.H = f.height * Mathf.Max(0.05f, vs.w) * Mathf.Max(0.1f, q.scale[i].y); // scales the whole plume form
                        // Ballistic launch: v0 = √(2gH) reaches H straight up, and life is the
                        // time to go up and back. At g 1.86 and H 120, v0 is about 21.1 m/s and
                        // life about 22.7 s.
                        c.v0 = Mathf.Sqrt(2f * g * c.H);
                        c.life = 2f * c.v0 / g;
                        c.strength = Strength(f, c.id, now, c.life, out c.elapsed, out c.erupting);
                        if (inWarp) c.strength = 0f;
                        c.idle = f.idleRate > 0f && d < f.idleRange && !inWarp;
                        // Vents that are neither erupting nor idle never take a slot.
                        if (c.erupting || c.idle) cands.Add(c);
                    }
                }
            }
            // Erupting vents first, then nearest first, up to the cap.
            cands.Sort((a, b) => a.erupting != b.erupting ? (a.erupting ? -1 : 1) : a.d.CompareTo(b.d));
            // Flags are reset so that plumes missing from the quota fall to the fade-out pass
            // below.
            foreach (Plume p in plumes.Values) p.wanted = false;
            int quota = Math.Min(maxActive, cands.Count);
            for (int ei = 0; ei < quota; ei++)
            {
                Cand c = cands[ei];
                Plume p;
                bool created = false;
                // A plume is rebuilt when its GameObject is gone, for example after its parent
                // quad was destroyed.
                if (!plumes.TryGetValue(c.id, out p) || p.go == null)
                {
                    p = Create(c, g);
                    // Create only fails when no material exists; the quota slot is then left
                    // unused.
                    if (p == null) continue;
                    plumes[c.id] = p;
                    created = true;
                }
                p.wanted = true; p.lastWanted = Time.time;
                // Idle wisps only run while eruption strength is under 0.05, so an eruption takes
                // over from them.
                SetRates(p, c.strength, c.idle && c.strength < 0.05f, now);
                if (created)
                {
                    // Fresh emitters join mid-plume at their proper stage.
                    float back = Mathf.Min(c.elapsed, p.life);
                    // The catch-up is capped at one particle life and skipped below 1 s; Simulate
                    // runs before Play so the plume shows its current stage.
                    if (c.erupting && back > 1f) { p.steam.Simulate(back, true, true); p.dust.Simulate(back, true, true); }
                    p.steam.Play(true); p.dust.Play(true); p.idle.Play(true);
                    if (c.erupting && c.strength > 0) Debug.Log(LOG + c.f.scatter + " erupting " + c.d.ToString("0", CultureInfo.InvariantCulture)
                        + " m away, plume " + c.H.ToString("0", CultureInfo.InvariantCulture) + " m");
                }
            }
            dead.Clear();
            foreach (KeyValuePair<long, Plume> kv in plumes)
            {
                Plume p = kv.Value;
                if (p.go == null) { dead.Add(kv.Key); continue; }
                if (p.wanted) continue;
                SetRates(p, 0f, false, now);
                // An unwanted plume has its emission set to zero and is destroyed life + 5 s after
                // it was last wanted, so its particles can finish falling.
                if (Time.time - p.lastWanted > p.life + 5f) { Destroy(p.go); dead.Add(kv.Key); }
            }
            foreach (long id in dead) plumes.Remove(id);
        }

        /// <summary>
        /// Builds the plume object under the quad transform at the vent position, kept inactive
        /// while its steam, dust and idle systems are set up.
        /// </summary>
        Plume Create(Cand c, float g)
        {
            if (mat == null) return null;
            EruptionFeature f = c.f;
            GlowQuad q = c.q;
            Plume p = new Plume();
            p.f = f; p.id = c.id; p.H = c.H; p.v0 = c.v0; p.life = c.life;
            p.go = new GameObject("NorletraEruption");
            p.go.layer = 15;
            p.go.SetActive(false);
            Transform t = p.go.transform;
            t.SetParent(q.quad, false);
            Vector4 vtx = f.vents[c.v];
            // This is the candidate placement formula in quad-local space, which matches because
            // the parent is set without keeping world position.
            t.localPosition = q.pos[c.i] + q.rot[c.i] * Vector3.Scale(new Vector3(vtx.x, vtx.y, vtx.z), q.scale[c.i]);
            t.localRotation = q.rot[c.i];
            t.localScale = Vector3.one;

            // Vent radius is scaled by the instance's x-scale, with a minimum of 0.2.
            float radius = Mathf.Max(0.2f, f.ventRadius * q.scale[c.i].x);
            float V = c.v0;
            // gas billowing up and out
            p.steam = MakePS(t, "vapour", c.life, 0.62f * V, V, f.steamSize * c.H, f.steamGrow, f.coneAngle, radius,
                g, f.turbulence * V, f.maxParticles);
            p.dust = MakePS(t, "particulate", c.life * 0.9f, 0.45f * V, 0.88f * V, f.dustSize * c.H, f.dustGrow, f.coneAngle * 0.8f, radius * 0.7f,
                g, f.turbulence * 0.5f * V, f.maxParticles / 3);
            // resting puff: small wisps a short way up
            float ih = f.idleHeight * Mathf.Clamp(vtx.w, 0.3f, 1f);
            float iv = Mathf.Sqrt(2f * g * ih);
            float ilife = 2f * iv / g;
            p.idle = MakePS(t, "wisps", ilife, 0.4f * iv, iv, 0.3f * ih, 3f, 20f, radius, g, 0.1f * iv, 200);
            p.go.SetActive(true);
            return p;
        }

        /// <summary>
        /// Builds a child ParticleSystem with zero emission; SetRates supplies the rates later.
        /// Local simulation space makes the particles move with the quad.
        /// </summary>
        static ParticleSystem MakePS(Transform parent, string name, float life, float vMin, float vMax, float size, float grow,
            float angle, float radius, float g, float turb, int max)
        {
            GameObject o = new GameObject(name);
            o.layer = 15;
            o.transform.SetParent(parent, false);
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // A freshly added system is stopped and cleared so nothing spawns before it is
            // configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // No rotation-over-lifetime: only a random start rotation.
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.9f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(vMin, vMax);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2 * Mathf.PI);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // A cap below 16 is raised to 16.
            main.maxParticles = Math.Max(16, max);

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angle;
            sh.radius = Mathf.Max(0.1f, radius);
            sh.rotation = new Vector3(-90, 0, 0); // cone opens along the plume (+y) axis

            // gravity pulls the plume back down
            ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.Local;
            force.x = new ParticleSystem.MinMaxCurve(0f);
            // Pulls with -g on local y, the same gravity used for v0 and life, so a particle fired
            // straight up peaks near the plume height.
            force.y = new ParticleSystem.MinMaxCurve(-g);
            force.z = new ParticleSystem.MinMaxCurve(0f);

            // billow out as it rises: fast early, then easing off up top
            ParticleSystem.SizeOverLifetimeModule sizeCurve = ps.sizeOverLifetime;
            sizeCurve.enabled = true;
            // The multiplier is grow and the curve runs from 1/grow to 1, so size goes from ×1 to
            // ×grow. Example grow 4: ×1, then ×2.8 at 30 % of life, then ×4.
            sizeCurve.size = new ParticleSystem.MinMaxCurve(grow,
                new AnimationCurve(new Keyframe(0f, 1f / grow), new Keyframe(0.3f, (1f + (grow - 1f) * 0.6f) / grow), new Keyframe(1f, 1f)));

            // White over lifetime, the start colour carries the tint.
            // Quick fade-in at the vent and a long gentle fade at the end.
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha is 0 at birth, full by 6 % of life, 0.75 at 60 %, and 0 at death.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.06f), new GradientAlphaKey(0.75f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // lateral turbulence stops it being a solid cone
            ParticleSystem.NoiseModule noise = ps.noise;
            // Noise is turned off when turbulence is zero.
            noise.enabled = turb > 0f;
            noise.strength = new ParticleSystem.MinMaxCurve(turb);
            noise.frequency = 0.08f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.15f);
            noise.damping = false;
            noise.quality = ParticleSystemNoiseQuality.Low;

            ParticleSystemRenderer r = o.GetComponent<ParticleSystemRenderer>();
            // Every renderer shares the static material.
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.maxParticleSize = 2.0f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <param name="idle">Calm patch wisps, allowed even at zero strength.</param>
        void SetRates(Plume p, float strength, bool idle, double ut)
        {
            if (p.go == null) return;
            EruptionFeature f = p.f;
            // the source wavers like a flame while it works
            float flicker = strength > 0 ? 0.8f + 0.2f * Mathf.Sin((float)(ut * 0.7 + (p.id & 1023))) : 0f;
            // Example: a 100 m plume emits at half the configured rate.
            float scale = p.H / 200f; // rates are quoted for a 200 m plume
            ParticleSystem.EmissionModule steamEm = p.steam.emission;
            steamEm.rateOverTime = new ParticleSystem.MinMaxCurve(f.steamRate * scale * strength * flicker);
            ParticleSystem.EmissionModule dustEm = p.dust.emission;
            dustEm.rateOverTime = new ParticleSystem.MinMaxCurve(f.dustRate * scale * strength * flicker);
            ParticleSystem.EmissionModule idleEm = p.idle.emission;
            // The idle rate is not scaled by height or strength.
            idleEm.rateOverTime = new ParticleSystem.MinMaxCurve(idle ? f.idleRate : 0f);

            // Sun lighting: the plume gets brighter the more its axis
            // points towards the sun.
            float light = 1f;
            try
            {
                CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
                if (sun != null)
                {
                    Vector3 o = p.go.transform.position;
                    Vector3 dir = (sun.position - new Vector3d(o.x, o.y, o.z)).normalized;
                    // Light is 0.1 + 1.3 × cos(angle between the plume axis and the sun
                    // direction), clamped to 0..1. Pointing at the sun gives 1, horizontal gives
                    // 0.1, and pointing away gives 0. Any failure leaves full brightness.
                    light = Mathf.Clamp01(0.1f + 1.3f * Vector3.Dot(p.go.transform.up, dir));
                }
            }
            catch { }
            // The start colour only affects new particles, so the lighting catches up one refresh
            // at a time.
            ParticleSystem.MainModule steamMain = p.steam.main;
            steamMain.startColor = new ParticleSystem.MinMaxGradient(Lit(f.steamColor, light));
            ParticleSystem.MainModule dustMain = p.dust.main;
            dustMain.startColor = new ParticleSystem.MinMaxGradient(Lit(f.dustColor, light));
            ParticleSystem.MainModule idleMain = p.idle.main;
            idleMain.startColor = new ParticleSystem.MinMaxGradient(Lit(f.idleColor, light));
        }

        /// <summary>
        /// Scales RGB and keeps alpha, so dimming does not change transparency.
        /// </summary>
        static Color Lit(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, c.a); }

        /// <summary>
        /// One vent of one instance for one refresh: the quad, the instance index i, the vent index
        /// v, the camera distance d, the plume height H, the launch speed v0, life, and Strength's
        /// results.
        /// </summary>
        struct Cand { public float d, strength, elapsed, H, v0, life; public bool erupting, idle; public GlowQuad q; public int i, v; public long id; public EruptionFeature f; }

        /// <summary>
        /// Destroys all plume objects and forgets the quads, which are then rebuilt at most
        /// maxQuadBuilds per refresh. Config and material stay.
        /// </summary>
        void Clear()
        {
            foreach (Plume p in plumes.Values) if (p.go != null) Destroy(p.go);
            plumes.Clear();
            quads.Clear();
            cands.Clear();
        }

        void OnDestroy() { Clear(); }
    }
}
