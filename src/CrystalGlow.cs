/*
 * Draws glowing shells or flickering arc sprites on top of scatter objects placed by the Parallax
 * mod during flight. Start reads GLOW_FEATURE settings into the static features table once per
 * game session and binds Parallax's internal types by reflection; if either step yields nothing,
 * the component turns itself off. LateUpdate calls Refresh every refreshInterval seconds. Refresh
 * copies position, scale and rotation of each scatter instance out of nearby Parallax data blocks
 * into cached GlowQuad records, then hands the nearest instances of each feature to a reusable
 * pool of GlowSlot objects. Animate then runs every frame to update LOD, fade and the pulsing or
 * arc tint through one shared MaterialPropertyBlock, and any exception there tears all slots down
 * through Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PelreBex
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class CrystalGlow : MonoBehaviour
    {
        const string LOG = "[PelreBex] [glow] ";

        /// <summary>
        /// Keyed by scatter name, with "#2", "#3" and so on added for later features on the same
        /// scatter. Static, so the parsed config and built materials carry over to every later
        /// flight scene.
        /// </summary>
        static Dictionary<string, GlowFeature> features;
        /// <summary>
        /// Seconds between Refresh passes. LoadConfig never lets a config set it below 0.02.
        /// </summary>
        static float refreshInterval = 0.1f;
        /// <summary>
        /// Limits how many new GlowQuad records one Refresh builds, spreading the reflection and
        /// copy cost of newly loaded blocks over several refreshes.
        /// </summary>
        static int maxQuadBuildsPerRefresh = 4;
        /// <summary>
        /// Set before LoadConfig runs, so the config is parsed at most once per game session.
        /// </summary>
        static bool configLoaded;
        /// <summary>
        /// Marks a lookup in progress or failed. FindParallax treats a non-null fCollisionData as
        /// success and returns false at once while this is true.
        /// </summary>
        static bool failed;

        internal static FieldInfo fCollisionData, fCollideable, fScatterName;
        internal static FieldInfo fSysQuad, fLocalData, fScatterIndex, fDisposed;
        internal static FieldInfo fPQ, fVerts, fTris, fSqrWidth, fMeshRenderer, fSphereRoot;

        /// <summary>
        /// Byte offsets of PositionData fields and the struct size, from Marshal. BuildQuad divides
        /// each by 4 to index 4-byte words.
        /// </summary>
        internal static int offPos = -1, offScale, offRot, offIndex, stride;
        internal static Type posDataType;

        /// <summary>
        /// GlowQuad records keyed by the Parallax data block they were built from. An entry not
        /// seen during a Refresh is dropped at the end of that Refresh.
        /// </summary>
        readonly Dictionary<object, GlowQuad> quads = new Dictionary<object, GlowQuad>();
        /// <summary>
        /// Scratch list, so stale keys are removed after the dictionary has been iterated rather
        /// than during iteration.
        /// </summary>
        readonly List<object> staleQuads = new List<object>();
        readonly List<Cand> cands = new List<Cand>();
        /// <summary>
        /// Maps Parallax's collideable scatter index to the feature that draws it, or null. Rebuilt
        /// on every Refresh and resized only when the scatter count changes.
        /// </summary>
        GlowFeature[] byScatterIndex = new GlowFeature[0];
        /// <summary>
        /// One block is reused for every renderer, so each caller must set every property it relies
        /// on before SetPropertyBlock.
        /// </summary>
        readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        float nextRefresh;
        /// <summary>
        /// Counts Refresh passes, not rendered frames. It serves as the lastSeen stamp for
        /// detecting stale quads.
        /// </summary>
        int frame;

        /// <summary>
        /// One scatter instance within range of a feature: its squared distance to the camera, the
        /// quad that holds it, and its index into that quad's arrays.
        /// </summary>
        struct Cand
        {
            public float d2;
            public GlowQuad q;
            public int i;
        }

        void Start()
        {
            try
            {
                // The flag is static, so the second and later flight scenes skip parsing.
                if (!configLoaded)
                {
                    configLoaded = true;
                    LoadConfig();
                }
                if (features.Count == 0) { enabled = false; return; }
                // Parallax binding is also tried only once; after a failure, every later Start
                // disables itself here.
                if (!FindParallax()) { enabled = false; return; }
                // Materials survive between scenes in the static features, so a material is built
                // only when missing.
                foreach (GlowFeature f in features.Values)
                    if (f.mat == null) f.mat = BuildMaterial(f);
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "start failed: " + e);
                enabled = false;
            }
        }

        static void LoadConfig()
        {
            features = new Dictionary<string, GlowFeature>();
            foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("NORLETRA_GLOW"))
            {
                // The value may carry a trailing // comment, which is cut off before comparing.
                // Only an explicit "false" skips the node.
                string en = root.GetValue("enabled");
                if (en != null && en.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim().ToLowerInvariant() == "false") continue;
                // Global setting: when several enabled NORLETRA_GLOW nodes set it, the last one
                // read wins. Each setting is passed its current value as the default argument.
                refreshInterval = Mathf.Max(0.02f, LavaHazards.F(root, "refreshInterval", refreshInterval));
                foreach (ConfigNode n in root.GetNodes("GLOW_FEATURE"))
                {
                    try
                    {
                        GlowFeature f = new GlowFeature();
                        f.scatter = Clean(n.GetValue("scatter"));
                        f.models[0] = Clean(n.GetValue("model"));
                        // Missing LOD models fall back down the chain. With only "model" given,
                        // all three slots hold the same name.
                        f.models[1] = Clean(n.GetValue("modelLOD1")) ?? f.models[0];
                        f.models[2] = Clean(n.GetValue("modelLOD2")) ?? f.models[1];
                        f.texture = Clean(n.GetValue("texture"));
                        f.inflate = LavaHazards.F(n, "inflate", f.inflate);
                        f.lod1Range = LavaHazards.F(n, "lod1Range", f.lod1Range);
                        f.lod2Range = LavaHazards.F(n, "lod2Range", f.lod2Range);
                        // A slot whose model name equals the previous slot's reuses that shell
                        // mesh, so one inflated copy serves repeated names.
                        for (int i = 0; i < 3; i++)
                            f.meshes[i] = i > 0 && f.models[i] == f.models[i - 1]
                                ? f.meshes[i - 1] : ShellMesh(LavaHazards.GetMesh(f.models[i]), f.inflate);
                        if (n.GetValue("color") != null)
                        {
                            Vector3 c = LavaHazards.V3(Clean(n.GetValue("color")));
                            f.color = new Color(c.x, c.y, c.z, 1f);
                        }
                        f.opacity = Mathf.Clamp01(LavaHazards.F(n, "opacity", f.opacity));
                        f.shell = LavaHazards.F(n, "shell", f.shell);
                        f.range = Mathf.Max(1f, LavaHazards.F(n, "range", f.range));
                        // fadeStart ends up within [0, range], and range is at least 1 m, so the
                        // fade divisor in UpdateLodAndFade stays positive.
                        f.fadeStart = Mathf.Clamp(LavaHazards.F(n, "fadeStart", f.fadeStart), 0f, f.range);
                        f.pulse = Mathf.Clamp01(LavaHazards.F(n, "pulse", f.pulse));
                        f.pulseSpeed = LavaHazards.F(n, "pulseSpeed", f.pulseSpeed);
                        // The float setting is truncated to an int. A result of 0 rejects the
                        // feature a few lines below.
                        f.maxCount = Math.Max(0, (int)LavaHazards.F(n, "maxCount", f.maxCount));
                        // A non-zero frame count switches the feature from pulsing glow to
                        // atlas-animated arcs in Animate and NewSlot.
                        f.frames = Math.Max(0, (int)LavaHazards.F(n, "frames", 0f));
        f.fps = LavaHazards.F(n, "fps", f.fps);
        f.idleLevel = LavaHazards.F(n, "idleLevel", f.idleLevel);
        f.flicker = Mathf.Clamp01(LavaHazards.F(n, "flicker", f.flicker));
        f.flareBoost = LavaHazards.F(n, "flareBoost", f.flareBoost);
        f.flareRadius = LavaHazards.F(n, "flareRadius", f.flareRadius);
        f.scalePulse = LavaHazards.F(n, "scalePulse", f.scalePulse);
        if (n.GetValue("pivot") != null) f.pivot = LavaHazards.V3(Clean(n.GetValue("pivot")));
        f.lightRange = LavaHazards.F(n, "lightRange", 0f);
        f.lightIntensity = LavaHazards.F(n, "lightIntensity", 0f);
        if (n.GetValue("lightColor") != null) { Vector3 lc = LavaHazards.V3(Clean(n.GetValue("lightColor"))); f.lightColor = new Color(lc.x, lc.y, lc.z, 1f); }
                        string av = Clean(n.GetValue("alignToTerrain"));
                        // Only written when the key exists. A negative align left in place is
                        // resolved later in Refresh from the live scatter through ReadAlign.
                        if (av != null) f.align = av.ToLowerInvariant() == "true" ? 1 : 0;
                        // A null mesh in any of the three LOD slots rejects the feature, because
                        // UpdateLodAndFade may select any of them.
                        if (string.IsNullOrEmpty(f.scatter) || f.meshes[0] == null || f.meshes[1] == null || f.meshes[2] == null || f.maxCount == 0)
                        {
                            Debug.LogWarning(LOG + "skipping glow for " + f.scatter + " (no scatter/model)");
                            continue;
                        }
                        string key = f.scatter;
                        // A duplicate scatter name gets a numbered key. The second feature for
                        // "crystal" becomes "crystal#2", the third "crystal#3".
                        for (int i = 1; features.ContainsKey(key); i++) key = f.scatter + "#" + (i + 1);
                        features[key] = f;
                        Debug.Log(LOG + (f.frames > 0 ? "animated arcs for " : "crystal glow for ") + f.scatter + ": up to " + f.maxCount + " within " + f.range + " m");
                    }
                    catch (Exception e) { Debug.LogError(LOG + "bad GLOW_FEATURE: " + e.Message); }
                }
            }
        }

        static string Clean(string v)
        {
            // Keeps only the text before the first // and trims it. Null stays null, so the ??
            // fallbacks above still apply.
            return v == null ? null : v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
        }

        /// <summary>
        /// Returns an inflated, white-coloured copy of the mesh. On any exception it returns the
        /// source mesh itself, uninflated.
        /// </summary>
        static Mesh ShellMesh(Mesh src, float inflate)
        {
            if (src == null) return null;
            try
            {
                Mesh m = UnityEngine.Object.Instantiate(src);
                Vector3[] v = m.vertices;
                Vector3[] nm = m.normals;
                // Inflation needs one normal per vertex; otherwise the copy is kept at its
                // original size.
                if (inflate != 0f && v != null && nm != null && nm.Length == v.Length)
                {
                    // Normals are summed per snapped position, so vertices split along hard edges
                    // move by the same amount and the shell stays closed.
                    Dictionary<Vector3, Vector3> avg = new Dictionary<Vector3, Vector3>();
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 k = Snap(v[i]);
                        Vector3 acc; avg[k] = avg.TryGetValue(k, out acc) ? acc + nm[i] : nm[i];
                    }
                    for (int i = 0; i < v.Length; i++)
                        v[i] += Vector3.Normalize(avg[Snap(v[i])]) * inflate;
                    m.vertices = v;
                    m.RecalculateBounds();
                }
                Color[] white = new Color[m.vertexCount];
                for (int i = 0; i < white.Length; i++) white[i] = Color.white;
                // Every vertex colour is set to white, so the tint from the material and property
                // block reaches the mesh unchanged.
                m.colors = white;
                // Keeps the copy alive while unused-asset unloading runs, since it lives in static
                // features across scenes.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
            catch (Exception e)
            {
                Debug.LogWarning(LOG + "mesh copy failed: " + e.Message);
                return src;
            }
        }

        static Vector3 Snap(Vector3 p)
        {
            // Rounds to a 1 mm grid so nearly equal positions share a dictionary key. For example,
            // x = 0.12345 becomes 0.123.
            return new Vector3(Mathf.Round(p.x * 1000f) / 1000f, Mathf.Round(p.y * 1000f) / 1000f, Mathf.Round(p.z * 1000f) / 1000f);
        }

        static Material BuildMaterial(GlowFeature f)
        {
            // The first shader found in this list is used. With none found, f.mat stays null and
            // Refresh leaves the feature out.
            Shader sh = LavaHazards.FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive",
                                               "Particles/Additive", "Mobile/Particles/Additive");
            if (sh == null)
            {
                Debug.LogWarning(LOG + "no additive shader - crystal glow disabled");
                return null;
            }
            Material m = new Material(sh);
            Texture2D tex = string.IsNullOrEmpty(f.texture) ? null : LavaHazards.LoadTexture(f.texture);
            if (tex != null) m.SetTexture("_MainTex", tex);
            // The tint is written under both colour property names.
            m.SetColor("_TintColor", Tint(f, 1f));
            m.SetColor("_Color", Tint(f, 1f));
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Debug.Log(LOG + "glow material: " + sh.name + " (" + f.texture + ")");
            return m;
        }

        static Color Tint(GlowFeature f, float k)
        {
            // Brightness goes into RGB with alpha fixed at 1, as the additive shader adds colour.
            // Opacity 0.8 and k = 1 give a = 0.4, so orange (1, 0.5, 0) becomes (0.4, 0.2, 0).
            float a = f.opacity * 0.5f * k;
            return new Color(f.color.r * a, f.color.g * a, f.color.b * a, 1f);
        }

        internal static bool FindParallax()
        {
            if (fCollisionData != null) return true;
            if (failed) return false;
            // Raised at the start and cleared only on full success, so every early return below
            // leaves it set and later calls return false immediately.
            failed = true;
            Type t = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Type lookup scans each loaded assembly, and an assembly that throws is skipped.
                try { t = a.GetType("Parallax.CollisionManager", false); } catch { }
                if (t != null) break;
            }
            if (t == null)
            {
                Debug.LogWarning(LOG + "Parallax not found - crystal glow disabled");
                return false;
            }
            BindingFlags st = BindingFlags.Static | BindingFlags.Public;
            BindingFlags pr = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            fCollisionData = t.GetField("collisionData", st);
            fCollideable = t.GetField("collideableScatters", st);
            if (fCollideable != null && fCollideable.FieldType.IsArray)
                fScatterName = fCollideable.FieldType.GetElementType().GetField("scatterName", BindingFlags.Public | BindingFlags.Instance);
            Type csd = t.Assembly.GetType("Parallax.ScatterColliderData", false);
            Type ssq = t.Assembly.GetType("Parallax.ScatterSystemQuadData", false);
            posDataType = t.Assembly.GetType("Parallax.PositionData", false);
            if (fCollisionData == null || fScatterName == null || csd == null || ssq == null || posDataType == null)
            {
                Debug.LogWarning(LOG + "this Parallax version is not supported (collision data not found) - crystal glow disabled");
                // fCollisionData may already hold a field here. It is cleared because its non-null
                // value means a working binding everywhere else.
                fCollisionData = null;
                return false;
            }
            fSysQuad = csd.GetField("scatterSystemQuad", pr);
            fLocalData = csd.GetField("quadLocalData", pr);
            fScatterIndex = csd.GetField("collideableScattersIndex", pr);
            fDisposed = csd.GetField("disposed", pr);
            fPQ = ssq.GetField("quad", pr);
            fVerts = ssq.GetField("vertices", pr);
            fTris = ssq.GetField("triangles", pr);
            fSqrWidth = ssq.GetField("sqrQuadWidth", pr);
            if (fSysQuad == null || fLocalData == null || fScatterIndex == null || fPQ == null || fVerts == null || fTris == null)
            {
                Debug.LogWarning(LOG + "this Parallax version is not supported (fields changed) - crystal glow disabled");
                fCollisionData = null;
                return false;
            }
            try
            {
                // The managed layout of PositionData gives the element size and field offsets used
                // to read its raw bytes.
                stride = System.Runtime.InteropServices.Marshal.SizeOf(posDataType);
                offPos = (int)System.Runtime.InteropServices.Marshal.OffsetOf(posDataType, "localPos");
                offScale = (int)System.Runtime.InteropServices.Marshal.OffsetOf(posDataType, "localScale");
                offRot = (int)System.Runtime.InteropServices.Marshal.OffsetOf(posDataType, "rotation");
                offIndex = (int)System.Runtime.InteropServices.Marshal.OffsetOf(posDataType, "index");
            }
            catch (Exception e)
            {
                Debug.LogWarning(LOG + "PositionData layout unknown (" + e.Message + ") - crystal glow disabled");
                fCollisionData = null;
                return false;
            }
            // BuildQuad reads each element as whole 4-byte words, so the size must divide evenly.
            if (stride % 4 != 0)
            {
                Debug.LogWarning(LOG + "unexpected PositionData size " + stride + " - crystal glow disabled");
                fCollisionData = null;
                return false;
            }
            failed = false;
            Debug.Log(LOG + "hooked into Parallax scatter positions (PositionData " + stride + " bytes)");
            return true;
        }

        void LateUpdate()
        {
            if (fCollisionData == null) return;
            try
            {
                // Refresh runs before Animate, so slots assigned this frame are animated in the
                // same frame.
                if (Time.time >= nextRefresh)
                {
                    nextRefresh = Time.time + refreshInterval;
                    Refresh();
                }
                Animate();
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "update failed, crystal glow off: " + e);
                // Destroys every slot object, so no glow is left frozen in place after the
                // component switches off.
                Clear();
                enabled = false;
            }
        }

        void Refresh()
        {
            frame++;
            Vector3 cam = LavaHazards.CameraPosition();

            // Collideable scatters are matched to features by name each pass, as the set can
            // change during flight.
            Array scatters = fCollideable.GetValue(null) as Array;
            int nSc = scatters == null ? 0 : scatters.Length;
            if (byScatterIndex.Length != nSc) byScatterIndex = new GlowFeature[nSc];
            bool any = false;
            for (int i = 0; i < nSc; i++)
            {
                object sc = scatters.GetValue(i);
                string nm = sc == null ? null : fScatterName.GetValue(sc) as string;
                GlowFeature f = null;
                if (nm != null)
                    foreach (GlowFeature g in features.Values)
                        if (g.scatter == nm && g.mat != null) { if (g.align < 0) g.align = ReadAlign(sc, nm); if (f == null) f = g; }
                byScatterIndex[i] = f;
                if (f != null) any = true;
            }
            if (!any)
            {
                // None of the configured scatters is present, so all pooled glow objects are
                // destroyed.
                if (quads.Count > 0 || cands.Count > 0) Clear();
                return;
            }

            int built = 0;
            IEnumerable datas = fCollisionData.GetValue(null) as IEnumerable;
            if (datas != null)
            {
                foreach (object d in datas)
                {
                    if (d == null) continue;
                    if (fDisposed != null && (bool)fDisposed.GetValue(d)) continue;
                    int si = (int)fScatterIndex.GetValue(d);
                    if (si < 0 || si >= nSc) continue;
                    GlowFeature f = byScatterIndex[si];
                    if (f == null) continue;

                    GlowQuad q;
                    // An existing quad is only stamped as seen. Its cached positions are never
                    // rebuilt while the block stays in the dictionary.
                    if (quads.TryGetValue(d, out q)) { q.lastSeen = frame; continue; }
                    if (built >= maxQuadBuildsPerRefresh) continue;     // pull the rest next refresh

                    object sq = fSysQuad.GetValue(d);
                    Component pq = sq == null ? null : fPQ.GetValue(sq) as Component;
                    if (pq == null) continue;
                    // half is the square root of Parallax's squared quad width, subtracted from
                    // the centre distance as a margin.
                    float half = fSqrWidth == null ? 0f : Mathf.Sqrt(Mathf.Max(0f, (float)fSqrWidth.GetValue(sq)));
                    // Blocks are built out to 1.5 times the draw range, so data is ready before
                    // instances come into view. With range 100, a centre 180 m away and half 40:
                    // 140 ≤ 150, so it is built.
                    if ((pq.transform.position - cam).magnitude - half > f.range * 1.5f) continue;

                    q = BuildQuad(d, sq, pq, f, half);
                    built++;
                    // The quad is tagged with the scatter name, so features are matched to it by
                    // name below.
                    if (q != null) q.scatter = f.scatter;
                    if (q != null) { q.lastSeen = frame; quads[d] = q; }
                }
            }

            staleQuads.Clear();
            foreach (KeyValuePair<object, GlowQuad> kv in quads)
                if (kv.Value.lastSeen != frame) staleQuads.Add(kv.Key);
            foreach (object d in staleQuads) quads.Remove(d);

            foreach (GlowFeature f in features.Values)
            {
                if (f.mat == null) continue;
                cands.Clear();
                float range2 = f.range * f.range;
                foreach (GlowQuad q in quads.Values)
                {
                    if (q.scatter != f.scatter || q.quad == null) continue;
                    if ((q.quad.position - cam).magnitude - q.halfWidth > f.range) continue;   // whole disc out of range
                    for (int i = 0; i < q.pos.Length; i++)
                    {
                        // Each instance is measured in world space through the quad transform, so
                        // moving quads need no rebuild.
                        float d2 = (q.quad.TransformPoint(q.pos[i]) - cam).sqrMagnitude;
                        if (d2 > range2) continue;
                        Cand c; c.d2 = d2; c.q = q; c.i = i;
                        cands.Add(c);
                    }
                }
                // Sorting happens only when the cap applies; otherwise candidates keep dictionary
                // order, since all of them are shown.
                if (cands.Count > f.maxCount)
                    cands.Sort(delegate(Cand a, Cand b) { return a.d2.CompareTo(b.d2); });
                int want = Math.Min(cands.Count, f.maxCount);
                // cut is the distance of the farthest kept instance when capped. Caps of 3 with
                // instances at 10, 20, 30, 40 and 50 m give want 3 and cut 30. Uncapped, cut sits
                // far enough beyond range that it never dims a slot.
                f.cut = cands.Count > f.maxCount ? Mathf.Sqrt(cands[want - 1].d2) : f.range * 10f;

                while (f.slots.Count < want) f.slots.Add(NewSlot(f));
                for (int i = 0; i < f.slots.Count; i++)
                {
                    GlowSlot s = f.slots[i];
                    // A destroyed slot object, for example one destroyed along with its parent
                    // quad, is replaced with a fresh slot.
                    if (s.go == null) f.slots[i] = s = NewSlot(f);
                    if (i >= want)
                    {
                        if (s.go.activeSelf) s.go.SetActive(false);
                        s.quad = null;
                        continue;
                    }
                    Cand c = cands[i];
                    // Slots are re-placed only when they move to another instance, so baseScale
                    // and phase stay stable for a slot that keeps its target.
                    if (s.quad != c.q || s.index != c.i)
                    {
                        Transform t = s.go.transform;
                        if (t.parent != c.q.quad) t.SetParent(c.q.quad, false);
                        t.localPosition = c.q.pos[c.i];
                        t.localRotation = c.q.rot[c.i];
                        // The instance's own scale times the feature's shell factor.
                        t.localScale = c.q.scale[c.i] * f.shell;
                        s.baseScale = t.localScale;
                        s.quad = c.q;
                        s.index = c.i;
                        // Index 1 gives about 3.88 rad and index 2 about 1.48 rad, so neighbouring
                        // shards pulse out of step.
                        s.phase = (c.i * 0.618034f % 1f) * 6.2832f;      // desync the pulse between shards
                    }
                    UpdateLodAndFade(f, s, Mathf.Sqrt(c.d2));
                    if (!s.go.activeSelf) s.go.SetActive(true);
                }
            }
        }

        static void UpdateLodAndFade(GlowFeature f, GlowSlot s, float d)
        {
            // LOD 0 up to lod1Range, LOD 1 up to lod2Range, LOD 2 beyond that.
            int lod = d <= f.lod1Range ? 0 : (d <= f.lod2Range ? 1 : 2);
            // sharedMesh is swapped only when the LOD actually changes.
            if (lod != s.lod) { s.mf.sharedMesh = f.meshes[lod]; s.lod = lod; }
            // near falls linearly from 1 at fadeStart to 0 at range. With range 100 and fadeStart
            // 60, an instance at 80 m gets 0.5.
            float near = d <= f.fadeStart ? 1f : Mathf.Clamp01((f.range - d) / Mathf.Max(1f, f.range - f.fadeStart));
            // keep reaches 0 at the cut distance and ramps over a quarter of it, at least 2 m.
            // With cut 40, an instance at 38 m gets 2 / 10 = 0.2.
            float keep = Mathf.Clamp01((f.cut - d) / Mathf.Max(2f, f.cut * 0.25f));   // fade to off as the slot is recycled
            s.fade = near * keep;
        }

        void Animate()
        {
            float t = Time.time;
            Vector3 cam = LavaHazards.CameraPosition();
            foreach (GlowFeature f in features.Values)
            {
                for (int i = 0; i < f.slots.Count; i++)
                {
                    GlowSlot s = f.slots[i];
                    // Skips slots that are unassigned, deactivated or destroyed.
                    if (s.go == null || s.quad == null || !s.go.activeSelf) continue;
                    UpdateLodAndFade(f, s, (s.go.transform.position - cam).magnitude);   // keeps the LOD pop live every frame
                    if (f.frames > 0) { AnimateArcs(f, s, t); continue; }
                    // Oscillates between 1 - pulse and 1. A pulse of 0.4 swings the brightness
                    // between 0.6 and 1.0.
                    float pulse = 1f - f.pulse * 0.5f + f.pulse * 0.5f * Mathf.Sin(t * f.pulseSpeed + s.phase);
                    // The block is shared with the arcs, so their atlas cell is cleared first.
                    mpb.Clear();
                    mpb.SetColor("_TintColor", Tint(f, s.fade * pulse));
                    s.mr.SetPropertyBlock(mpb);
                }
            }
        }

        // Flickering arcs picked from a square texture atlas.
        static float Hash(float a, float b) { float h = Mathf.Sin(a * 12.9898f + b * 78.233f) * 43758.5453f; return h - Mathf.Floor(h); }

        void AnimateArcs(GlowFeature f, GlowSlot s, float t)
        {
            // A shard counts as active while CommInterference.FlareNear returns true for its
            // position and flareRadius. Active arcs switch frames 2.2 times as fast and use
            // flareBoost for their brightness.
            bool active = CommInterference.FlareNear(s.go.transform.position, f.flareRadius);
            float rate = f.fps * (active ? 2.2f : 1f);
            // step is an integer that advances rate times per second, shifted per shard by its
            // phase. Each new step draws fresh hash values.
            float step = Mathf.Floor(t * rate + s.phase * 7f);
            float h = Hash(step, s.phase);                      // per-shard, per-frame randomness
            int cells = f.frames * f.frames;
            // Picks a cell index from 0 to frames² - 1.
            int fi = (int)(Hash(step + 3.1f, s.phase + 1.7f) * cells) % cells;
            float cell = 1f / f.frames;
            // Offsets the texture by the chosen cell's column and row. With 4 frames and cell 6,
            // that is column 2, row 1, for an offset of (0.5, 0.25).
            mpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, (fi % f.frames) * cell, (fi / f.frames) * cell));
            // When h falls below half the flicker setting, the arc drops to 0.08; otherwise it
            // ranges from 0.55 to 1.0.
            float flick = h < f.flicker * 0.5f ? 0.08f : 0.55f + 0.45f * h;       // occasional 'off' between arcs
            float level = active ? f.flareBoost * (0.75f + 0.25f * h) : f.idleLevel * flick;
            mpb.SetColor("_TintColor", Tint(f, s.fade * level));
            s.mr.SetPropertyBlock(mpb);
            // brighter arcs push further out, through the pivot parent
            float sc = 1f + f.scalePulse * (h - 0.5f) + (active ? f.scalePulse * 0.5f : 0f);
            // With scalePulse 0.4, idle arcs scale between 0.8 and 1.2 and active arcs between 1.0
            // and 1.4.
            if (s.pivot != null) s.pivot.localScale = new Vector3(sc, sc, sc);
            // optional point light at the rod, lit only while a flare is near it
            if (f.lightRange > 0f && f.lightIntensity > 0f)
            {
                // The light is created lazily on the first active frame. It is then kept and only
                // toggled.
                if (active && s.light == null)
                {
                    GameObject lg = new GameObject("arcLight");
                    lg.transform.SetParent(s.pivot != null ? s.pivot : s.go.transform, false);
                    lg.transform.localPosition = Vector3.zero;
                    s.light = lg.AddComponent<Light>();
                    s.light.type = LightType.Point;
                    s.light.shadows = LightShadows.None;
                    s.light.color = f.lightColor;
                    s.light.range = f.lightRange;
                }
                // Intensity also follows s.fade, so the light dims together with the arc as the
                // slot is faded out.
                if (s.light != null) { s.light.enabled = active; if (active) s.light.intensity = f.lightIntensity * (0.4f + 0.6f * h) * s.fade; }
            }
        }

        /// <summary>
        /// Arc features get a pivot child at f.pivot and a mesh holder offset by -pivot, so the
        /// mesh sits where it would without the pivot while scaling happens about that point. A
        /// pivot of (0, 1, 0) puts the pivot at y = 1 and the holder at y = -1 below it.
        /// </summary>
        GlowSlot NewSlot(GlowFeature f)
        {
            GlowSlot s = new GlowSlot();
            s.go = new GameObject("NorletraCrystalGlow");
            s.go.layer = 15;
            GameObject holder = s.go;
            if (f.frames > 0)
            {
                GameObject pv = new GameObject("arcPivot");
                pv.layer = 15;
                pv.transform.SetParent(s.go.transform, false);
                pv.transform.localPosition = f.pivot;
                s.pivot = pv.transform;
                holder = new GameObject("arcs");
                holder.layer = 15;
                holder.transform.SetParent(pv.transform, false);
                holder.transform.localPosition = new Vector3(-f.pivot.x, -f.pivot.y, -f.pivot.z);
            }
            s.mf = holder.AddComponent<MeshFilter>();
            s.mf.sharedMesh = f.meshes[0];
            s.lod = 0;
            s.mr = holder.AddComponent<MeshRenderer>();
            s.mr.sharedMaterial = f.mat;
            s.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.mr.receiveShadows = false;
            // Starts inactive; Refresh activates it once it is assigned to an instance.
            s.go.SetActive(false);
            return s;
        }

        // One Parallax scatter system owns one data block - build the glow quad from it. Every piece
        // comes straight from that same data block, so the model, its position and its orientation
        // agree.
        internal static GlowQuad BuildQuad(object data, object sq, Component pq, GlowFeature f, float half)
        {
            // A null or not-yet-created sample container returns null, and Refresh tries the block
            // again on a later pass.
            object samples = fLocalData.GetValue(data);
            if (samples == null) return null;
            Type st = samples.GetType();
            PropertyInfo created = st.GetProperty("IsCreated");
            if (created != null && !(bool)created.GetValue(samples, null)) return null;      // data job not finished
            // ToArray is called reflectively to get a managed array of PositionData structs.
            Array arr = st.GetMethod("ToArray", Type.EmptyTypes).Invoke(samples, null) as Array;
            if (arr == null || arr.Length == 0) return null;
            // fl is the number of 4-byte words per instance. A 40-byte stride gives fl = 10.
            int n = arr.Length, fl = stride / 4;
            float[] w = new float[n * fl];
            int[] wi = new int[n * fl];
            // The same bytes are copied twice, once as floats and once as ints, so each field can
            // be read at the same word index in whichever form it is stored.
            System.Runtime.InteropServices.GCHandle gh = System.Runtime.InteropServices.GCHandle.Alloc(arr, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                IntPtr pin = gh.AddrOfPinnedObject();
                System.Runtime.InteropServices.Marshal.Copy(pin, w, 0, w.Length);
                System.Runtime.InteropServices.Marshal.Copy(pin, wi, 0, wi.Length);
            }
            finally { gh.Free(); }

            // If either array is missing, the per-instance surface normal cannot be found and up
            // stays at the planet direction.
            Vector3[] verts = fVerts.GetValue(sq) as Vector3[];
            int[] tris = fTris.GetValue(sq) as int[];
            Transform qt = pq.transform;
            // world matrix of the scatter's own render mesh, as Parallax draws it
            Matrix4x4 lm = qt.localToWorldMatrix;
            // Resolved once from the first quad component's type, then reused for every later
            // quad.
            if (fMeshRenderer == null)
                fMeshRenderer = pq.GetType().GetField("meshRenderer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            MeshRenderer meshR = fMeshRenderer == null ? null : fMeshRenderer.GetValue(pq) as MeshRenderer;
            // The renderer's matrix is used when one is found; otherwise the quad transform's own
            // matrix is kept.
            if (meshR != null) lm = meshR.localToWorldMatrix;
            bool align = f.align != 0;
            Vector3 planet = Vector3.up;
            if (fSphereRoot == null)
                fSphereRoot = pq.GetType().GetField("sphereRoot", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            Component sphereRoot = fSphereRoot == null ? null : fSphereRoot.GetValue(pq) as Component;
            if (!align)
            {
                // Upright mode points up away from the planet centre, expressed in quad-local
                // space. Without a sphere root, it falls back to surface alignment.
                if (sphereRoot != null) planet = Vector3.Normalize(qt.InverseTransformDirection(Vector3.Normalize(qt.position - sphereRoot.transform.position)));
                else align = true;
            }
            GlowQuad q = new GlowQuad();
            q.data = data;
            q.quad = qt;
            q.feature = f;
            q.halfWidth = half;
            q.root = sphereRoot != null ? sphereRoot.transform : null;
            q.pos = new Vector3[n];
            q.rot = new Quaternion[n];
            q.scale = new Vector3[n];
            // Field offsets converted to word indices into w and wi.
            int oi = offPos / 4, os = offScale / 4, orr = offRot / 4, ox = offIndex / 4;
            for (int i = 0; i < n; i++)
            {
                int b = i * fl;
                q.pos[i] = new Vector3(w[b + oi], w[b + oi + 1], w[b + oi + 2]);
                q.scale[i] = new Vector3(w[b + os], w[b + os + 1], w[b + os + 2]);
                Vector3 up = planet;
                // The index word is read as an offset into the triangle list. The three entries
                // from fi onward name that triangle's vertices, and the check below keeps all
                // three in bounds.
                int fi = wi[b + ox];
                if (align && verts != null && tris != null && fi >= 0 && fi + 2 < tris.Length)
                {
                    // face normal in render space (quad-local + renderer matrix), then back into quad-local space
                    up = lm.MultiplyVector(Vector3.Normalize(Vector3.Cross(
                             verts[tris[fi + 1]] - verts[tris[fi]], verts[tris[fi + 2]] - verts[tris[fi]])));
                    // The normal is taken back into quad-local space, since slots are parented to
                    // the quad transform.
                    up = Vector3.Normalize(qt.InverseTransformDirection(up));
                }
                // Tilts up onto the chosen normal, then spins about that local up by the stored
                // rotation, which AngleAxis reads in degrees.
                q.rot[i] = RotationFromUp(up) * Quaternion.AngleAxis(w[b + orr], Vector3.up);
            }
            return q;
        }

        // Does this scatter lay its models flat on the surface or stand them upright? Read from the
        // live distribution parameters so the glow follows either setting.
        internal static int ReadAlign(object scatter, string name)
        {
            // Defaults to surface alignment when the fields are missing or the read throws.
            int align = 1;
            try
            {
                FieldInfo fDist = scatter.GetType().GetField("distributionParams", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object dist = fDist == null ? null : fDist.GetValue(scatter);
                FieldInfo fAl = dist == null ? null : dist.GetType().GetField("alignToTerrainNormal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Convert.ToInt32 accepts a bool or a numeric field alike; any non-zero value
                // means align.
                if (fAl != null) align = Convert.ToInt32(fAl.GetValue(dist)) != 0 ? 1 : 0;
            }
            catch (Exception e)
            {
                Debug.LogWarning(LOG + "could not read alignToTerrainNormal for " + name + ": " + e.Message);
            }
            Debug.Log(LOG + name + (align == 1 ? ": glow tilts with the ground" : ": glow stands upright"));
            return align;
        }

        // Smallest rotation mapping Vector3.up onto n (n is unit length).
        static Quaternion RotationFromUp(Vector3 n)
        {
            // Builds the quaternion (cross(up, n), 1 + dot) and normalises it, which halves the
            // angle between up and n. For n = (1, 0, 0), the axis is (0, 0, -1), w = 1, and the
            // result is a 90° turn about -z.
            Vector3 axis = Vector3.Cross(Vector3.up, n);
            float d = n.y;
            // For d < 0 it uses 1 + d = |axis|² / (1 - d), which holds for unit n and avoids
            // subtracting nearly equal numbers near the inverted case.
            float w = d >= 0f ? 1f + d : axis.sqrMagnitude / (1f - d);
            // For n = (0, -1, 0), the axis and w are both 0, so a 180° turn about x is returned.
            if (w <= 0f) return new Quaternion(1f, 0f, 0f, 0f);      // exactly inverted
            float len = Mathf.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z + w * w);
            return new Quaternion(axis.x / len, axis.y / len, axis.z / len, w / len);
        }

        void Clear()
        {
            // Only runtime objects are removed; parsed features and their meshes and materials
            // stay for the next scene.
            if (features != null)
                foreach (GlowFeature f in features.Values)
                {
                    foreach (GlowSlot s in f.slots)
                        if (s.go != null) Destroy(s.go);
                    f.slots.Clear();
                }
            quads.Clear();
            cands.Clear();
        }

        /// <summary>
        /// Slot objects are destroyed with the component, so their glow does not outlive the
        /// scene's driver.
        /// </summary>
        void OnDestroy() { Clear(); }
    }
}
