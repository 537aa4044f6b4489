/*
 * Runs in each flight scene: it reads the lava and spinning-ring definitions from the game
 * database once, then attaches overlays to the scatter objects that Parallax currently holds as
 * colliders, found by reflection on its collision manager. Each frame Update mirrors those scatter
 * objects into lava instances (glow meshes and point lights) or spin instances (tilted, rotating
 * ring layers) and animates the shared lava materials. When lights are on, it also keeps only the
 * nearest lights lit. FixedUpdate then measures loaded parts against the lava shapes of the live
 * instances, heats craft parts or EVA Kerbals, and can explode them at contact or lethal heat.
 * Config, materials and reflection handles are static and outlive the scene, while instance
 * objects are destroyed with the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PelreBex
{
    // Lava features named in the NORLETRA_LAVA config get lava hazards on top
    // of their Parallax scatters: the pools and the molten falls glow and flow,
    // cast light into the valleys, roast craft over them, and kill Kerbals who
    // come too close or fall in. Nothing is lava unless the config says so.
    //
    // POOL and FALL nodes give the shapes the heat is measured against;
    // poolsModel and fallsModel give the glowing meshes laid over the scatter.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class LavaHazards : MonoBehaviour
    {
        /// <summary>
        /// Prefix put on each log message written here, so they are easy to find in the game log.
        /// </summary>
        internal const string LOG = "[PelreBex] ";
        public const string VERSION = "v7.5 (lava + springs + spinning rings + crystal glow + CommNet interference + arc corona + pinned scatters + cryovent eruptions)";

        /// <summary>
        /// Parts already sent to explode by Kill. It stops a Kerbal that stays in range from being
        /// killed, announced and logged again on later physics steps.
        /// </summary>
        readonly HashSet<Part> killed = new HashSet<Part>();

        // ----- lava ----- (features/S below; materials are static)
        readonly Dictionary<GameObject, LavaInstance> instances = new Dictionary<GameObject, LavaInstance>();
        /// <summary>
        /// Loaded only while still null, so later flight scenes reuse the first scene's parse. A
        /// scatter named in two LAVA_FEATURE blocks keeps the last one read.
        /// </summary>
        static Dictionary<string, LavaFeature> features;  // by scatter name
        /// <summary>
        /// Global lava settings, also static. Each NORLETRA_LAVA_SETTINGS node overrides only the
        /// keys it sets, in database order.
        /// </summary>
        static LavaSettings S;

        /// <summary>
        /// Cached GameData folder path found by GameDataDir, so the directory walk runs once.
        /// </summary>
        static string gameData;
        /// <summary>
        /// Shared by every lava instance, so the per-frame offset and emission changes in Update
        /// move all pools or all falls together.
        /// </summary>
        static Material poolMat, fallMat;
        /// <summary>
        /// Set when BuildMaterials gives up, so later scenes do not try again.
        /// </summary>
        static bool glowFailed;
        static bool parallaxSearched;
        /// <summary>
        /// Reflection handles into Parallax's collision manager: the static active-object array,
        /// the parallel array of collideable scatters, and the name field on those scatters.
        /// </summary>
        static FieldInfo fActiveObjects, fCollideable, fScatterName;
        /// <summary>
        /// Time.time thresholds that throttle light culling and heat messages.
        /// </summary>
        float nextLightCull, nextMessage;
        /// <summary>
        /// Texture scroll accumulated in Update and wrapped there by the modulo, so its size stays
        /// below one.
        /// </summary>
        Vector2 poolOffset, fallOffset;

        // ----- spinning rings ---- (on collidable Parallax scatters)
        static Dictionary<string, SpinFeature> spinFeatures;  // by scatter name
        /// <summary>
        /// Ring overlays keyed by the Parallax scatter object they mirror.
        /// </summary>
        readonly Dictionary<GameObject, SpinInstance> spinInstances = new Dictionary<GameObject, SpinInstance>();
        /// <summary>
        /// Materials cached by RingMaterial under a key of texture, shader, opacity, brightness and
        /// colour. They are shared by all instances and kept across scenes.
        /// </summary>
        static readonly Dictionary<string, Material> ringMats = new Dictionary<string, Material>();
        /// <summary>
        /// Loaded ring textures by path. A failed load is stored as null and not retried.
        /// </summary>
        static readonly Dictionary<string, Texture2D> ringTex = new Dictionary<string, Texture2D>();
        static bool camSearched;
        /// <summary>
        /// Parallax's camera position as either a static field or a static property; CameraPosition
        /// looks for both, once.
        /// </summary>
        static FieldInfo fCamField;
        static PropertyInfo fCamProp;

        /// <summary>
        /// With once set to false, KSPAddon creates a new component for each flight scene, but the
        /// static config and materials are only built in the first.
        /// </summary>
        void Start()
        {
            Debug.Log(LOG + "version " + VERSION);
            try
            {
                // features doubles as the has-loaded flag for both configs.
                if (features == null)
                {
                    LoadConfig();
                    LoadSpinConfig();
                }
                FindParallax();
                // Materials are built at most once. A failure sets glowFailed or turns S.glow off,
                // so later scenes skip this step.
                if (S.glow && poolMat == null && !glowFailed)
                    BuildMaterials();
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "start failed: " + e);
                // Any exception here leaves the component disabled for this scene, so Update and
                // FixedUpdate stop running.
                enabled = false;
            }
        }

        /// <summary>
        /// Reads a float that may carry a trailing // note, e.g. "1.5 // metres" gives 1.5. A
        /// missing or unparseable value returns def, so callers pass the current value to keep it.
        /// Parsing is culture-invariant, so a decimal point works in any locale.
        /// </summary>
        internal static float F(ConfigNode n, string key, float def)
        {
            string v = n.GetValue(key);
            float r;
            return v != null && float.TryParse(v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def;
        }
        /// <summary>
        /// Same as F, for booleans; bool.TryParse accepts true or false in any letter case.
        /// </summary>
        static bool B(ConfigNode n, string key, bool def)
        {
            string v = n.GetValue(key);
            bool r;
            return v != null && bool.TryParse(v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim(), out r) ? r : def;
        }
        /// <summary>
        /// Parses "x, y, z" with invariant culture and ignores any parts past the third. Fewer than
        /// three parts, a bad number or a null string throws; callers inside a try turn that into
        /// dropping the whole feature.
        /// </summary>
        internal static Vector3 V3(string s)
        {
            string[] p = s.Split(',');
            return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Fills S and features from the database. Some settings are clamped where a bad value
        /// would break the heat maths: lethalSeconds is at least 0.1 because it is a divisor, and
        /// craftHeatSeconds is at least 0.5 because it is the heating time constant. warmFraction
        /// stays within 0.1 to 0.98, so the lethal zone always has headroom above the warm cap.
        /// </summary>
        static void LoadConfig()
        {
            features = new Dictionary<string, LavaFeature>();
            S = new LavaSettings();

            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("NORLETRA_LAVA_SETTINGS"))
            {
                S.glow = B(n, "glow", S.glow);
                S.lights = B(n, "lights", S.lights);
                S.heat = B(n, "heat", S.heat);
                S.killKerbals = B(n, "killKerbals", S.killKerbals);
                S.affectCraft = B(n, "affectCraft", S.affectCraft);
                S.messages = B(n, "messages", S.messages);
                S.emissionStrength = F(n, "emissionStrength", S.emissionStrength);
                S.flowSpeed = F(n, "flowSpeed", S.flowSpeed);
                S.poolDrift = F(n, "poolDrift", S.poolDrift);
                S.lightStrength = F(n, "lightStrength", S.lightStrength);
                S.lightDistance = F(n, "lightDistance", S.lightDistance);
                // maxLights goes through F and is truncated, so 4.9 becomes 4.
                S.maxLights = (int)F(n, "maxLights", S.maxLights);
                S.lethalSeconds = Mathf.Max(0.1f, F(n, "lethalSeconds", S.lethalSeconds));
                S.contactDistance = F(n, "contactDistance", S.contactDistance);
                S.lavaTemperature = F(n, "lavaTemperature", S.lavaTemperature);
                S.craftHeatSeconds = Mathf.Max(0.5f, F(n, "craftHeatSeconds", S.craftHeatSeconds));
                S.warmFraction = Mathf.Clamp(F(n, "warmFraction", S.warmFraction), 0.1f, 0.98f);
                S.overlayLift = F(n, "overlayLift", S.overlayLift);
            }

            // Each LAVA_FEATURE is parsed inside its own try, so one malformed block is logged and
            // skipped without losing the others.
            foreach (ConfigNode file in GameDatabase.Instance.GetConfigNodes("NORLETRA_LAVA"))
            {
                foreach (ConfigNode n in file.GetNodes("LAVA_FEATURE"))
                {
                    try
                    {
                        LavaFeature f = new LavaFeature();
                        f.scatter = n.GetValue("scatter");
                        f.poolsModel = n.GetValue("poolsModel");
                        f.fallsModel = n.GetValue("fallsModel");
                        f.heatRadius = F(n, "heatRadius", f.heatRadius);
                        f.unsafeDistance = F(n, "unsafeDistance", f.unsafeDistance);
                        f.glow = B(n, "glow", f.glow);
                        f.useLights = B(n, "lights", f.useLights);
                        // what names the hazard in screen messages; a trailing // note is cut off.
                        if (n.GetValue("what") != null) f.what = n.GetValue("what").Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();

                        foreach (ConfigNode pn in n.GetNodes("POOL"))
                        {
                            LavaPool pool = new LavaPool();
                            // level is the local height of the lava surface. Pool points are read
                            // as x, y, z, but only x and z are kept, forming a flat outline.
                            pool.level = F(pn, "level", 0f);
                            string[] ps = pn.GetValues("p");
                            pool.poly = new Vector2[ps.Length];
                            // Starts inverted at the float extremes, so the first point sets both
                            // corners of the pool's bounding box.
                            pool.min = new Vector2(float.MaxValue, float.MaxValue);
                            pool.max = -pool.min;
                            for (int i = 0; i < ps.Length; i++)
                            {
                                Vector3 v = V3(ps[i]);
                                pool.poly[i] = new Vector2(v.x, v.z);
                                pool.min = Vector2.Min(pool.min, pool.poly[i]);
                                pool.max = Vector2.Max(pool.max, pool.poly[i]);
                                // boundRadius is the farthest horizontal reach of any lava shape
                                // from the scatter's local origin. LavaDistance uses it to skip
                                // far instances cheaply.
                                f.boundRadius = Mathf.Max(f.boundRadius, pool.poly[i].magnitude);
                            }
                            f.pools.Add(pool);
                        }
                        foreach (ConfigNode fn in n.GetNodes("FALL"))
                        {
                            LavaFall fall = new LavaFall();
                            // A fall is a polyline of 3D points with a thickness; width defaults
                            // to 1.5.
                            fall.width = F(fn, "width", 1.5f);
                            string[] ps = fn.GetValues("p");
                            fall.pts = new Vector3[ps.Length];
                            for (int i = 0; i < ps.Length; i++)
                            {
                                fall.pts[i] = V3(ps[i]);
                                // Falls add their full width to the reach, e.g. a point at x 3, z
                                // 4 with width 1.5 pushes boundRadius to at least 6.5.
                                f.boundRadius = Mathf.Max(f.boundRadius, new Vector2(fall.pts[i].x, fall.pts[i].z).magnitude + fall.width);
                            }
                            f.falls.Add(fall);
                        }
                        foreach (ConfigNode ln in n.GetNodes("LIGHT"))
                        {
                            LavaLight l = new LavaLight();
                            // pos is required: a LIGHT without it throws and drops the whole
                            // feature.
                            l.pos = V3(ln.GetValue("pos"));
                            l.range = F(ln, "range", 15f);
                            l.intensity = F(ln, "intensity", 1.5f);
                            f.lights.Add(l);
                        }

                        // Meshes are resolved now, at load. They are null when the model name is
                        // empty or not found, which leaves that overlay out.
                        f.poolsMesh = GetMesh(f.poolsModel);
                        f.fallsMesh = GetMesh(f.fallsModel);

                        // A feature with no scatter name is logged but never stored, so it has no
                        // effect; a repeated name replaces the earlier entry.
                        if (!string.IsNullOrEmpty(f.scatter)) features[f.scatter] = f;
                        Debug.Log(LOG + "lava feature " + f.scatter + ": " + f.pools.Count + " pools, " + f.falls.Count + " falls, "
                            + (!f.glow ? "no glow" : f.poolsMesh != null ? "glow meshes ok" : "glow mesh missing"));
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(LOG + "bad LAVA_FEATURE: " + e.Message);
                    }
                }
            }
        }

        // ---------------- spin config ----------------
        // SPIN_FEATURE blocks in the NORLETRA_SPIN config: which collidable scatters
        // get spinning debris rings, within what distance they are shown, and how
        // brightly the ring textures are tinted.
        static void LoadSpinConfig()
        {
            // Same load-once pattern as LoadConfig, and called alongside it from Start.
            spinFeatures = new Dictionary<string, SpinFeature>();
            foreach (ConfigNode file in GameDatabase.Instance.GetConfigNodes("NORLETRA_SPIN"))
            {
                foreach (ConfigNode n in file.GetNodes("SPIN_FEATURE"))
                {
                    try
                    {
                        SpinFeature f = new SpinFeature();
                        f.scatter = n.GetValue("scatter");
                        f.texture = n.GetValue("texture");
                        f.brightness = F(n, "brightness", 1f);
                        // showWithin keeps its default when absent; brightness defaults to 1.
                        f.showWithin = F(n, "showWithin", f.showWithin);
                        foreach (ConfigNode rn in n.GetNodes("RING"))
                        {
                            SpinRing r = new SpinRing();
                            r.model = rn.GetValue("model");
                            r.mesh = GetMesh(r.model);
                            // center and tilt are required. tilt is Euler angles in degrees,
                            // applied by Quaternion.Euler in z, x, y order.
                            r.center = V3(rn.GetValue("center"));
                            Vector3 t = V3(rn.GetValue("tilt"));
                            r.tilt = Quaternion.Euler(t.x, t.y, t.z);
                            // speed is in degrees per second about the tilted ring's local up
                            // axis; the default of 5 means one turn every 72 seconds.
                            r.speed = F(rn, "speed", 5f);
                            // layer controls (all optional): per-layer DDS texture,
                            // shader class, tint, opacity
                            if (rn.GetValue("texture") != null) r.texture = rn.GetValue("texture").Trim();
                            // Shader names are lower-cased, so Additive and additive take the same
                            // branch in RingMaterial.
                            if (rn.GetValue("shader") != null) r.shader = rn.GetValue("shader").Split(new[] { "//" }, StringSplitOptions.None)[0].Trim().ToLowerInvariant();
                            r.opacity = Mathf.Clamp01(F(rn, "opacity", 1f));
                            // color holds three 0..1 channels; alpha comes from opacity later.
                            if (rn.GetValue("color") != null) { Vector3 c = V3(rn.GetValue("color").Split(new[] { "//" }, StringSplitOptions.None)[0]); r.color = new Color(c.x, c.y, c.z, 1f); }
                            // A ring whose model has no mesh is dropped here. This keeps rings and
                            // the spinner list later built from them in the same order and count.
                            if (r.mesh != null) f.rings.Add(r);
                        }
                        if (!string.IsNullOrEmpty(f.scatter)) spinFeatures[f.scatter] = f;
                        Debug.Log(LOG + "spinning rings for " + f.scatter + ": " + f.rings.Count);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(LOG + "bad SPIN_FEATURE: " + e.Message);
                    }
                }
            }
        }

        // additive layers draw a copy of the ring mesh with every vertex colour
        // set to white (copied once, cached per ring; the original mesh if the copy fails)
        static Mesh GlowMesh(SpinRing r)
        {
            // The copy is cached on the ring, so every instance of the feature reuses one glow
            // mesh.
            if (r.glowMesh != null)
                return r.glowMesh;
            try
            {
                // Instantiate makes a separate mesh, so the white colours do not change the shared
                // model used by non-additive layers.
                Mesh copy = UnityEngine.Object.Instantiate(r.mesh);
                Color[] colors = new Color[copy.vertexCount];
                for (int i = 0; i < colors.Length; ++i)
                    colors[i] = Color.white;
                copy.colors = colors;
                copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                r.glowMesh = copy;
            }
            catch (Exception e)
            {
                Debug.LogWarning(LOG + "glow mesh copy failed: " + e.Message);
                // The shared mesh is cached as the fallback, so a failed copy is not retried.
                r.glowMesh = r.mesh;
            }
            return r.glowMesh;
        }
        /// <summary>
        /// Returns the first shader Unity can find from a list of names, or null. The lists run
        /// from the game's own shaders to stock fallbacks.
        /// </summary>
        internal static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Builds or reuses the material for one ring layer, and the layer's own texture wins over
        /// the feature's. Two layers share a material only when path, shader, opacity, brightness
        /// and colour all match, since those are what the material holds.
        /// </summary>
        static Material RingMaterial(SpinRing r, SpinFeature f)
        {
            string path = string.IsNullOrEmpty(r.texture) ? f.texture : r.texture;
            string key = path + "|" + r.shader + "|" + r.opacity.ToString(CultureInfo.InvariantCulture) + "|"
                + f.brightness.ToString(CultureInfo.InvariantCulture) + "|" + r.color.r.ToString(CultureInfo.InvariantCulture) + ","
                + r.color.g.ToString(CultureInfo.InvariantCulture) + "," + r.color.b.ToString(CultureInfo.InvariantCulture);
            Material m;
            // A cached material that Unity destroyed compares equal to null, so it is rebuilt.
            if (ringMats.TryGetValue(key, out m) && m != null)
                return m;

            // layered shader pick: additive, translucent or cutout where the
            // layer asks for it, plain diffuse otherwise.
            Shader shader = r.shader == "additive"
                ? FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive")
                : r.shader == "translucent"
                    ? FindShader("KSP/Alpha/Translucent", "KSP/Alpha/Unlit Transparent", "Legacy Shaders/Transparent/Diffuse", "Transparent/Diffuse")
                    : r.shader == "cutout"
                        ? FindShader("KSP/Alpha/Cutoff", "Legacy Shaders/Transparent/Cutout/Diffuse", "Transparent/Cutout/Diffuse")
                        : FindShader("KSP/Diffuse", "Legacy Shaders/Diffuse", "Diffuse");
            if (shader == null)
            {
                Debug.LogWarning(LOG + "no shader for ring layer '" + r.shader + "'");
                // The null goes straight to the ring's renderer. Nothing is cached, so the shader
                // lookup repeats for each ring built.
                return null;
            }

            m = new Material(shader);
            Texture2D tex = null;
            // A path tried before reuses its cached result, even a failed null one.
            if (!string.IsNullOrEmpty(path) && !ringTex.TryGetValue(path, out tex))
            {
                tex = LoadTexture(path);
                ringTex[path] = tex;
            }
            if (tex != null)
                m.SetTexture("_MainTex", tex);
            // _Color scales the colour by brightness and carries opacity as alpha. _TintColor,
            // used by the particle shaders, folds opacity into the colour at half strength, e.g.
            // colour 1, 0.5, 0.2 with opacity 0.8 gives 0.4, 0.2, 0.08. A shader ignores whichever
            // property it lacks.
            Color tint = new Color(r.color.r * f.brightness, r.color.g * f.brightness, r.color.b * f.brightness, r.opacity);
            m.SetColor("_Color", tint);
            m.SetColor("_TintColor", new Color(r.color.r * r.opacity * 0.5f, r.color.g * r.opacity * 0.5f, r.color.b * r.opacity * 0.5f, 1f));
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ringMats[key] = m;
            Debug.Log(LOG + "ring layer material: " + shader.name + " (" + path + ")");
            return m;
        }

        // where the user's primary camera is this frame: Parallax's camera position
        // field when present (same source its rendering uses), Camera.main otherwise
        internal static Vector3 CameraPosition()
        {
            // The reflection scan over all loaded assemblies runs once. A type named
            // RuntimeOperations in any namespace qualifies, and a static Vector3 field is tried
            // before a property.
            if (!camSearched)
            {
                camSearched = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // GetTypes can throw for assemblies with missing dependencies; those
                    // assemblies are skipped.
                    try { types = asm.GetTypes(); } catch { continue; }
                    foreach (Type t in types)
                    {
                        if (t.Name != "RuntimeOperations")
                            continue;
                        FieldInfo fi = t.GetField("vectorCameraPos", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fi != null && fi.FieldType == typeof(Vector3)) { fCamField = fi; break; }
                        PropertyInfo pi = t.GetProperty("vectorCameraPos", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (pi != null && pi.PropertyType == typeof(Vector3)) { fCamProp = pi; break; }
                    }
                    if (fCamField != null || fCamProp != null)
                        break;
                }
                Debug.Log(LOG + (fCamField != null || fCamProp != null
                    ? "using Parallax's camera position for ring LODs"
                    : "using Camera.main for ring LODs"));
            }
            // Read failures fall through to Camera.main; with no main camera the origin is
            // returned.
            try
            {
                if (fCamField != null) return (Vector3)fCamField.GetValue(null);
                if (fCamProp != null) return (Vector3)fCamProp.GetValue(null, null);
            }
            catch { }
            Camera c = Camera.main;
            return c != null ? c.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Returns the model's shared mesh, not a copy, from a MeshFilter on the root or else the
        /// first one found among its children, inactive ones included. It returns null on an empty
        /// URL, a missing model or no MeshFilter.
        /// </summary>
        internal static Mesh GetMesh(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            GameObject go = GameDatabase.Instance.GetModel(url);
            if (go == null)
            {
                Debug.LogWarning(LOG + "model not found: " + url);
                return null;
            }
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf == null) mf = go.GetComponentInChildren<MeshFilter>(true);
            return mf != null ? mf.sharedMesh : null;
        }

        static void FindParallax()
        {
            if (parallaxSearched) return;
            parallaxSearched = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // GetType with throwOnError false returns null for the wrong assembly; the catch
                // covers assemblies that throw anyway.
                try { t = asm.GetType("Parallax.CollisionManager", false); } catch { }
                if (t == null) continue;
                fActiveObjects = t.GetField("activeObjects", BindingFlags.Static | BindingFlags.Public);
                fCollideable = t.GetField("collideableScatters", BindingFlags.Static | BindingFlags.Public);
                // The scatter name lives on the element type of the collideable array, so a field
                // that is not an array leaves fScatterName unset.
                if (fCollideable == null || !fCollideable.FieldType.IsArray) break;
                fScatterName = fCollideable.FieldType.GetElementType().GetField("scatterName", BindingFlags.Instance | BindingFlags.Public);
                break;
            }
            // A warning is logged when any of the three handles is missing.
            if (fActiveObjects == null || fCollideable == null || fScatterName == null)
            {
                Debug.LogWarning(LOG + "Parallax collision manager not found - lava hazards and glow are disabled");
                return;
            }
            Debug.Log(LOG + "hooked into Parallax colliders");
        }

        static string GameDataDir()
        {
            if (gameData != null) return gameData;
            // Walks up from this DLL's folder to the nearest ancestor named exactly GameData.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            while (dir != null && Path.GetFileName(dir) != "GameData")
                dir = Path.GetDirectoryName(dir);
            gameData = dir ?? "";
            return gameData;
        }

        static void BuildMaterials()
        {
            glowFailed = true;  // cleared only on success
            // Shaders are tried in order, each one a fallback for the one before.
            Shader shader = Shader.Find("KSP/Emissive/Diffuse");
            if (shader == null) shader = Shader.Find("KSP/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                Debug.LogWarning(LOG + "no emissive shader found - glow disabled");
                // Turns glow off in the static settings, so CreateInstance adds no overlays in
                // this or any later scene.
                S.glow = false;
                return;
            }

            // Both textures are optional: a missing one leaves the shader's default in that slot.
            Texture2D col = LoadTexture("000_Norletra/PluginData/Aristoole/Scatters/arisLava.dds");
            Texture2D em = LoadTexture("000_Norletra/PluginData/Aristoole/Scatters/arisLavaEmit.dds");

            poolMat = new Material(shader);
            if (col != null) poolMat.SetTexture("_MainTex", col);
            if (em != null) poolMat.SetTexture("_Emissive", em);
            poolMat.SetColor("_Color", Color.white);
            // Starting emission only; Update overwrites it each frame with the throbbing value.
            poolMat.SetColor("_EmissiveColor", new Color(S.emissionStrength, S.emissionStrength, S.emissionStrength, 1f));

            // A copy of the pool material, so falls can scroll and pulse on their own while
            // sharing the same textures.
            fallMat = new Material(poolMat);
            poolMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            fallMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            glowFailed = false;
            Debug.Log(LOG + "glow material: " + shader.name + (col == null ? " (lava texture missing!)" : ""));
        }

        /// <summary>
        /// Paths are relative to GameData. A missing file or a DDS error is logged and gives null
        /// instead of throwing.
        /// </summary>
        internal static Texture2D LoadTexture(string rel)
        {
            string path = Path.Combine(GameDataDir(), rel);
            if (!File.Exists(path))
            {
                Debug.LogWarning(LOG + "texture not found: " + path);
                return null;
            }
            try
            {
                return LoadDDS(path);
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "could not load " + path + ": " + e.Message);
                return null;
            }
        }

        // DDS: 128 byte header (plus a 20 byte DX10 extension) then one surface per
        // mipmap level. Unity copies BC7 and DXT data straight across.
        static Texture2D LoadDDS(string path)
        {
            // The fields read below come from the standard DDS header: height, width, mip count,
            // pixel-format flags, four-character code, RGB bit count and red mask.
            byte[] b = File.ReadAllBytes(path);
            // The file must open with the 'DDS ' magic and hold a complete header.
            if (b.Length < 128 || b[0] != 'D' || b[1] != 'D' || b[2] != 'S' || b[3] != ' ')
                throw new Exception("not a DDS file");
            int height = BitConverter.ToInt32(b, 12);
            int width = BitConverter.ToInt32(b, 16);
            int mips = Math.Max(1, BitConverter.ToInt32(b, 28));
            int pfFlags = BitConverter.ToInt32(b, 80);
            string fourcc = Encoding.ASCII.GetString(b, 84, 4);
            int rgbBits = BitConverter.ToInt32(b, 88);
            uint rMask = BitConverter.ToUInt32(b, 92);

            // offset is where the pixel data starts. blockBytes is the size of one 4x4 block for
            // compressed formats and stays 0 for the uncompressed 32-bit case.
            int offset = 128;
            int blockBytes = 0;
            TextureFormat format;
            if (fourcc == "DXT1") { format = TextureFormat.DXT1; blockBytes = 8; }
            else if (fourcc == "DXT5") { format = TextureFormat.DXT5; blockBytes = 16; }
            else if (fourcc == "DX10")
            {
                // The DX10 extension follows the standard header, so data starts 20 bytes later;
                // each pair of DXGI codes maps to one Unity format.
                int dxgi = BitConverter.ToInt32(b, 128);
                offset = 148;
                if (dxgi == 98 || dxgi == 99) { format = TextureFormat.BC7; blockBytes = 16; }
                else if (dxgi == 71 || dxgi == 72) { format = TextureFormat.DXT1; blockBytes = 8; }
                else if (dxgi == 77 || dxgi == 78) { format = TextureFormat.DXT5; blockBytes = 16; }
                else throw new Exception("unsupported DXGI format " + dxgi + " (save as DXT1, DXT5 or BC7)");
            }
            else if ((pfFlags & 0x40) != 0 && rgbBits == 32)
                format = rMask == 0xFF ? TextureFormat.RGBA32 : TextureFormat.BGRA32;  // RGBA / BGRA layouts
            else
                throw new Exception("unsupported pixel format '" + fourcc + "' (save as DXT1, DXT5 or BC7)");

            // Counts the levels in a full mip chain down to 1x1; 1024x512 gives 11. A file is
            // loaded with mipmaps only if its chain is complete, because a texture created with
            // mipmaps takes the whole chain. With fewer levels, only the top surface is used.
            int available = 1, w = width, h = height;
            while (h > 1 || w > 1) { h = Math.Max(1, h / 2); w = Math.Max(1, w / 2); available++; }
            bool mipmap = mips >= available;
            int levels = mipmap ? available : 1;

            long total = 0;
            w = width; h = height;
            // Byte size of the levels to copy, in 4x4 blocks rounded up. For example, a 1024x512
            // DXT1 top level is 256 by 128 blocks of 8 bytes, or 262144 bytes. Uncompressed levels
            // take 4 bytes per pixel.
            for (int i = 0; i < levels; ++i)
            {
                total += blockBytes > 0
                    ? (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * blockBytes
                    : (long)w * h * 4;
                w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
            }
            // A file shorter than the levels it claims is rejected instead of being read past its
            // end.
            if (offset + total > b.Length)
                throw new Exception("file is truncated");

            byte[] data = new byte[total];
            // Only the needed levels are copied, so any trailing bytes are ignored.
            Buffer.BlockCopy(b, offset, data, 0, (int)total);
            // linear false marks the texture as sRGB colour data.
            Texture2D t = new Texture2D(width, height, format, mipmap, false);
            t.LoadRawTextureData(data);
            t.wrapMode = TextureWrapMode.Repeat;
            // Applies without regenerating mipmaps and drops the CPU copy, so scripts can no
            // longer read the texture.
            t.Apply(false, true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>
        /// Does nothing while Parallax was not found. Sync runs first, so the animation and light
        /// pass act on this frame's set of instances.
        /// </summary>
        void Update()
        {
            if (fActiveObjects == null)
                return;
            try { SyncInstances(); }
            catch (Exception e)
            {
                Debug.LogError(LOG + "sync failed: " + e);
                // A sync error disables the component for the rest of the scene, which stops the
                // heat checks too.
                enabled = false;
                return;
            }

            // flow the lava
            if (poolMat != null)
            {
                float dt = Time.deltaTime;
                // Scroll speed is the config value divided by 8, per second; e.g. flowSpeed 2
                // moves falls 0.25 UV per second. Pools drift diagonally, with y at 0.6 of x.
                fallOffset.y += S.flowSpeed / 8f * dt;
                poolOffset.x += S.poolDrift / 8f * dt;
                poolOffset.y += S.poolDrift * 0.6f / 8f * dt;
                // Wrapping keeps the offsets small, so float precision does not degrade in long
                // sessions. The textures repeat, so the jump does not show.
                fallOffset.y %= 1f; poolOffset.x %= 1f; poolOffset.y %= 1f;
                poolMat.SetTextureOffset("_MainTex", poolOffset);
                poolMat.SetTextureOffset("_Emissive", poolOffset);
                fallMat.SetTextureOffset("_MainTex", fallOffset);
                fallMat.SetTextureOffset("_Emissive", fallOffset);

                // throb
                float t = Time.time;
                // Pools pulse slowly between about 0.88 and 1.12 times emissionStrength. Falls run
                // 15 percent brighter and pulse faster, between about 0.9 and 1.1 of that.
                float p = S.emissionStrength * (0.88f + 0.24f * Mathf.PerlinNoise(t * 0.35f, 0.5f));
                poolMat.SetColor("_EmissiveColor", new Color(p, p, p, 1f));
                float f = S.emissionStrength * 1.15f * (0.9f + 0.2f * Mathf.PerlinNoise(t * 0.8f, 3.5f));
                fallMat.SetColor("_EmissiveColor", new Color(f, f, f, 1f));
            }

            // Lights are updated even when glow is off or no material was built.
            if (S.lights)
                UpdateLights();
        }

        // -------------------------------------------------------------------
        // keep one lava copy alive for every hazard scatter that is loaded
        // -------------------------------------------------------------------
        readonly HashSet<GameObject> seen = new HashSet<GameObject>();
        /// <summary>
        /// Reused list of keys to remove, since a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly List<GameObject> stale = new List<GameObject>();

        /// <summary>
        /// Walks Parallax's two static arrays in parallel, up to the shorter length: index i of the
        /// collideable array names the scatter whose live objects are the values of the dictionary
        /// at index i of the active array. Every active object of a configured scatter is marked in
        /// seen and gets an instance. Anything not seen this frame loses its instance.
        /// </summary>
        void SyncInstances()
        {
            seen.Clear();
            Array active = fActiveObjects.GetValue(null) as Array;
            Array colls = fCollideable.GetValue(null) as Array;
            if (active != null && colls != null)
            {
                int n = Math.Min(active.Length, colls.Length);
                for (int i = 0; i < n; i++)
                {
                    object coll = colls.GetValue(i);
                    if (coll == null) continue;
                    string sname = fScatterName.GetValue(coll) as string;
                    if (sname == null) continue;
                    IDictionary dict = active.GetValue(i) as IDictionary;
                    if (dict == null) continue;

                    SpinFeature sf;
                    // Spin config is checked first, so a scatter listed for both rings and lava
                    // only gets rings.
                    if (spinFeatures.TryGetValue(sname, out sf)) { SyncSpin(dict, sf); continue; }

                    LavaFeature f;
                    if (!features.TryGetValue(sname, out f)) continue;
                    foreach (object o in dict.Values)
                    {
                        GameObject go = o as GameObject;
                        // Inactive objects are not marked seen, so their overlays are destroyed
                        // now and rebuilt when the objects come back.
                        if (go == null || !go.activeInHierarchy) continue;
                        seen.Add(go);
                        LavaInstance inst;
                        // The overlay is rebuilt when the object is new, when its feature changed,
                        // or when Unity destroyed the overlay root.
                        if (!instances.TryGetValue(go, out inst) || inst.feature != f || inst.root == null)
                        {
                            if (inst != null) DestroyInstance(inst);
                            inst = CreateInstance(go, f);
                            instances[go] = inst;
                        }
                        Follow(inst);
                    }
                }
            }
            stale.Clear();
            // kv.Key == null also catches scatter objects Unity destroyed, through Unity's
            // overloaded equality.
            foreach (KeyValuePair<GameObject, SpinInstance> kv in spinInstances)
                if (kv.Key == null || !seen.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (GameObject go in stale)
            {
                SpinInstance inst = spinInstances[go];
                if (inst.root != null) UnityEngine.Object.Destroy(inst.root);
                spinInstances.Remove(go);
            }
            stale.Clear();
            foreach (KeyValuePair<GameObject, LavaInstance> kv in instances)
                if (kv.Key == null || !seen.Contains(kv.Key))
                    stale.Add(kv.Key);
            foreach (GameObject go in stale)
            {
                DestroyInstance(instances[go]);
                instances.Remove(go);
            }
        }

        // one parent per ring scatter object holds all of its debris layers,
        // each layer spinning on its own child under a tilt node
        void SyncSpin(IDictionary dict, SpinFeature f)
        {
            // Builds a spin instance the first time an active ring object is seen. Then, each
            // frame, it copies the host's transform, shows or hides the rings by camera distance,
            // and sets each layer's rotation from the time since creation.
            foreach (object o in dict.Values)
            {
                GameObject go = o as GameObject;
                if (go == null || !go.activeInHierarchy) continue;
                seen.Add(go);

                SpinInstance inst;
                if (!spinInstances.TryGetValue(go, out inst) || inst.feature != f || inst.root == null)
                {
                    // Only the old root is destroyed; its materials are cached and shared, so they
                    // survive.
                    if (inst != null && inst.root != null) UnityEngine.Object.Destroy(inst.root);
                    inst = new SpinInstance();
                    inst.collider = go;
                    inst.feature = f;
                    inst.start = Time.time;
                    inst.root = new GameObject("NorletraSpin_" + f.scatter);
                    // Same layer 15 as the lava overlays.
                    inst.root.layer = 15;
                    foreach (SpinRing r in f.rings)
                    {
                        // shared per texture+shader, never destroyed with the instance
                        Material mat = RingMaterial(r, f);
                        GameObject tilt = new GameObject("ring");
                        tilt.layer = 15;
                        tilt.transform.SetParent(inst.root.transform, false);
                        // The tilt node holds the ring's fixed offset and tilt. Only the debris
                        // child under it turns, so the spin axis is the tilted up axis.
                        tilt.transform.localPosition = r.center;
                        tilt.transform.localRotation = r.tilt;
                        GameObject deb = new GameObject("debris");
                        deb.layer = 15;
                        deb.transform.SetParent(tilt.transform, false);
                        // Additive layers use the white vertex-colour copy; other layers use the
                        // model's own mesh.
                        deb.AddComponent<MeshFilter>().sharedMesh = r.shader == "additive" ? GlowMesh(r) : r.mesh;
                        MeshRenderer r2 = deb.AddComponent<MeshRenderer>();
                        r2.sharedMaterial = mat;
                        inst.spinners.Add(deb.transform);
                        inst.renderers.Add(r2);
                    }
                    spinInstances[go] = inst;
                }

                Transform host = go.transform;
                Transform root = inst.root.transform;
                // The root is a sibling of the scatter object, not its child. It copies the host's
                // local position, rotation and scale, so it lines up with the host under the same
                // parent.
                if (root.parent != host.parent) root.SetParent(host.parent, false);
                root.localPosition = host.localPosition;
                root.localRotation = host.localRotation;
                root.localScale = host.localScale;

                // hide (not destroy) when comfortably outside rendering range
                bool show = (CameraPosition() - root.position).sqrMagnitude <= f.showWithin * f.showWithin;
                for (int i = 0; i < inst.renderers.Count; ++i)
                    if (inst.renderers[i] != null && inst.renderers[i].enabled != show)
                        inst.renderers[i].enabled = show;

                // Angles come from elapsed time rather than being added up per frame, so a ring's
                // pose depends only on when its instance was built. Spinner i belongs to ring i.
                float t = Time.time - inst.start;
                for (int i = 0; i < inst.spinners.Count; i++)
                    inst.spinners[i].localRotation = Quaternion.AngleAxis(t * f.rings[i].speed, Vector3.up);
            }
        }

        // ---------------- instances ----------------
        LavaInstance CreateInstance(GameObject go, LavaFeature f)
        {
            // Builds the overlay for one lava scatter object. It adds glow meshes when glow is on
            // globally, on for the feature, and the materials exist. It adds one point light per
            // LIGHT node when lights are on.
            LavaInstance inst = new LavaInstance();
            inst.collider = go;
            inst.feature = f;
            // Random seed in 0..100, so instances of the same feature flicker out of step.
            inst.seed = UnityEngine.Random.value * 100f;
            inst.root = new GameObject("NorletraLava_" + f.scatter);
            inst.root.layer = 15;  // Local Scenery

            if (S.glow && f.glow && poolMat != null)
            {
                AddMeshChild(inst.root, f.poolsMesh, poolMat, "pools");
                AddMeshChild(inst.root, f.fallsMesh, fallMat, "falls");
            }

            if (S.lights && f.useLights)
            {
                foreach (LavaLight l in f.lights)
                {
                    GameObject lo = new GameObject("lavaLight");
                    lo.transform.SetParent(inst.root.transform, false);
                    lo.transform.localPosition = l.pos;
                    Light lt = lo.AddComponent<Light>();
                    lt.type = LightType.Point;
                    lt.color = new Color(1f, 0.42f, 0.12f);
                    lt.range = l.range;
                    lt.intensity = l.intensity * S.lightStrength;
                    lt.shadows = LightShadows.None;
                    // Lights start off; UpdateLights turns on only the nearest ones at its next
                    // cull.
                    lt.enabled = false;
                    inst.lights.Add(lt);
                    // Unflickered intensity for each light, index-matched to lights for
                    // UpdateLights.
                    inst.baseIntensity.Add(l.intensity * S.lightStrength);
                }
            }
            return inst;
        }

        /// <summary>
        /// A null mesh adds nothing. The child is raised by overlayLift above the scatter surface
        /// and neither casts nor receives shadows.
        /// </summary>
        void AddMeshChild(GameObject root, Mesh mesh, Material mat, string name)
        {
            if (mesh == null) return;
            GameObject o = new GameObject(name);
            o.layer = 15;
            o.transform.SetParent(root.transform, false);
            o.transform.localPosition = new Vector3(0f, S.overlayLift, 0f);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Same sibling-and-copy placement that SyncSpin uses for rings.
        /// </summary>
        static void Follow(LavaInstance inst)
        {
            Transform host = inst.collider.transform;
            Transform root = inst.root.transform;
            if (root.parent != host.parent) root.SetParent(host.parent, false);
            root.localPosition = host.localPosition;
            root.localRotation = host.localRotation;
            root.localScale = host.localScale;
        }

        /// <summary>
        /// Children, lights included, go with the root; shared meshes and materials are kept.
        /// </summary>
        static void DestroyInstance(LavaInstance inst)
        {
            if (inst != null && inst.root != null)
                UnityEngine.Object.Destroy(inst.root);
        }

        void UpdateLights()
        {
            float now = Time.time;
            Vessel active = FlightGlobals.ActiveVessel;

            // flicker every light, cull the ones too far away for anyone to see
            foreach (LavaInstance inst in instances.Values)
            {
                for (int i = 0; i < inst.lights.Count; i++)
                {
                    Light l = inst.lights[i];
                    if (l == null) continue;
                    // Each light varies between 0.8 and 1.2 times its base. The i * 7.1 term
                    // samples a different stretch of noise for each light.
                    l.intensity = inst.baseIntensity[i] * (0.8f + 0.4f * Mathf.PerlinNoise(now * 1.6f + i * 7.1f, inst.seed));
                }
            }

            // The cull and sort run at most twice a second; lights keep their on or off state in
            // between.
            if (Time.time < nextLightCull) return;
            nextLightCull = Time.time + 0.5f;
            // With no active vessel, the lights keep their last state.
            if (active == null) return;
            Vector3 cp = active.transform.position;

            lightSort.Clear();
            foreach (LavaInstance inst in instances.Values)
                foreach (Light l in inst.lights)
                {
                    if (l == null) continue;
                    // Every light is switched off first, so lights out of range or past the limit
                    // end up off.
                    l.enabled = false;
                    if ((l.transform.position - cp).sqrMagnitude < S.lightDistance * S.lightDistance)
                        lightSort.Add(l);
                }
            lightSort.Sort((a, b) =>
            {
                Vector3 da = a.transform.position - cp;
                Vector3 db = b.transform.position - cp;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            // Only the maxLights nearest within lightDistance of the active vessel are lit; e.g.
            // with maxLights 4 and ten in range, the four closest.
            for (int i = 0; i < lightSort.Count && i < S.maxLights; i++)
                lightSort[i].enabled = true;
        }

        /// <summary>
        /// Reused across culls, so no list is allocated each time.
        /// </summary>
        readonly List<Light> lightSort = new List<Light>();

        // -------------------------------------------------------------------
        // heat and death
        // -------------------------------------------------------------------
        void FixedUpdate()
        {
            // Heat runs on the physics step. Packed vessels are skipped, and ordinary craft are
            // checked only when affectCraft is on.
            if (!S.heat || instances.Count == 0) return;
            float dt = Time.fixedDeltaTime;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            if (vessels == null) return;
            // Iterating backwards means a removal at the current index does not skip the next
            // item.
            for (int v = vessels.Count - 1; v >= 0; v--)
            {
                Vessel vessel = vessels[v];
                if (vessel == null || vessel.packed) continue;
                if (!vessel.isEVA && !S.affectCraft) continue;
                for (int i = vessel.parts.Count - 1; i >= 0; i--)
                {
                    Part p = vessel.parts[i];
                    if (p == null) continue;
                    LavaFeature f;
                    float d = LavaDistance(p.transform.position, out f);
                    // Parts farther than the nearest feature's heatRadius are left alone; f is
                    // null when no instance is close enough.
                    if (f == null || d > f.heatRadius) continue;
                    if (vessel.isEVA)
                        HeatKerbal(vessel, p, d, f, dt);
                    else
                        HeatPart(p, d, f, dt);
                }
            }
        }

        /// <summary>
        /// Three zones by the distance d to the lava. At or inside contactDistance the Kerbal dies
        /// at once. Between unsafeDistance and heatRadius it warms toward a capped target. Inside
        /// unsafeDistance it heats past that cap to maxTemp and dies.
        /// </summary>
        void HeatKerbal(Vessel v, Part p, float d, LavaFeature f, float dt)
        {
            double kerbTemp = p.maxTemp;
            bool active = v == FlightGlobals.ActiveVessel;

            // fell in: the Kerbal is the hazard now
            if (d <= S.contactDistance)
            {
                Kill(v, p, active, "fell into " + f.what);
                return;
            }

            double temp = p.temperature;
            if (d > f.unsafeDistance)
            {
                // w runs from 0 at heatRadius to 1 at unsafeDistance, and target = 290 + (maxTemp
                // * warmFraction - 290) * w². For example, heatRadius 30, unsafeDistance 10 and d
                // 20 give w 0.5; with maxTemp 800 and warmFraction 0.8, the target is 290 + 350 *
                // 0.25 = 377.5 K.
                float w = Mathf.Clamp01((f.heatRadius - d) / Mathf.Max(0.1f, f.heatRadius - f.unsafeDistance));
                double target = 290.0 + (kerbTemp * S.warmFraction - 290.0) * (w * w);
                // Each step closes a fraction of the gap, with a 2.5 second time constant. This
                // code only ever raises the temperature.
                if (temp < target)
                    temp += (target - temp) * (1.0 - Math.Exp(-dt / 2.5));
                SetTemp(p, temp);

                // Messages go only to the active Kerbal, at most every half second, and only once
                // w passes 0.15.
                if (active && S.messages && Time.time > nextMessage && w > 0.15f)
                {
                    nextMessage = Time.time + 0.5f;
                    ScreenMessages.PostScreenMessage(string.Format("Heat: {0:F0} K of {1:F0} K - {2:F0} m to {4}, unsafe inside {3:F0} m",
                        p.temperature, kerbTemp, d, f.unsafeDistance, f.what), 0.6f, ScreenMessageStyle.UPPER_CENTER);
                }
                return;
            }

            // uh oh
            float e = 1f - Mathf.Clamp01((d - S.contactDistance) / Mathf.Max(0.1f, f.unsafeDistance - S.contactDistance));
            // The rate makes the climb from the warm cap to maxTemp shorter than lethalSeconds.
            // For example, maxTemp 800, warmFraction 0.8 and lethalSeconds 10 give 800 * 0.25 / 10
            // = 20 K/s at e 0, so the 160 K climb takes 8 s, or 2 s at e 1.
            double rate = kerbTemp * (1.0 - S.warmFraction + 0.05) / S.lethalSeconds * (1.0 + 3.0 * e);
            // Entering the unsafe zone jumps straight to the warm cap before this step's heat is
            // added.
            temp = Math.Max(temp, kerbTemp * S.warmFraction) + rate * dt;
            SetTemp(p, temp);

            if (active && S.messages && Time.time > nextMessage)
            {
                nextMessage = Time.time + 0.3f;
                ScreenMessages.PostScreenMessage(string.Format("LETHAL HEAT! {0:F0} K of {1:F0} K - get away from {2}!",
                    p.temperature, kerbTemp, f.what), 0.4f, ScreenMessageStyle.UPPER_CENTER);
            }
            // The 0.999 factor lets the kill fire without the temperature landing exactly on
            // maxTemp.
            if (temp >= kerbTemp * 0.999)
                Kill(v, p, active, "was killed by the heat of " + f.what);
        }

        // a craft part only explodes when it touches the lava at full heat
        void HeatPart(Part p, float d, LavaFeature f, float dt)
        {
            // Inside unsafeDistance the target is the full lavaTemperature. Outside, it rises
            // along the same w² curve used for Kerbals, up to 0.6 of lavaTemperature.
            double target;
            if (d <= f.unsafeDistance)
            {
                target = S.lavaTemperature;
            }
            else
            {
                float w = Mathf.Clamp01((f.heatRadius - d) / Mathf.Max(0.1f, f.heatRadius - f.unsafeDistance));
                target = 290.0 + (S.lavaTemperature * 0.6 - 290.0) * (w * w);
            }
            double temp = p.temperature;
            // Approaches the target with time constant craftHeatSeconds and never cools. With 5 s,
            // each 0.02 s physics step closes 1 - e^(-0.02/5) of the gap, about 0.4 percent.
            if (temp < target)
                SetTemp(p, temp + (target - temp) * (1.0 - Math.Exp(-dt / S.craftHeatSeconds)));
            // An explosion needs both contact and maxTemp; heat alone, away from contact, only
            // raises the temperature.
            if (d <= S.contactDistance && p.temperature >= p.maxTemp)
                p.explode();
        }

        /// <summary>
        /// Raises both core and skin temperature to at least T and never lowers either.
        /// </summary>
        static void SetTemp(Part p, double T)
        {
            if (p.temperature < T) p.temperature = T;
            if (p.skinTemperature < T) p.skinTemperature = T;
        }

        /// <summary>
        /// With killKerbals off, the Kerbal is held at 98 percent of maxTemp, below the 0.999 kill
        /// threshold. It is not added to killed, so this repeats on every call.
        /// </summary>
        void Kill(Vessel v, Part p, bool active, string how)
        {
            if (killed.Contains(p)) return;
            if (!S.killKerbals)
            {
                p.temperature = p.skinTemperature = p.maxTemp * 0.98;
                return;
            }
            ScreenMessages.PostScreenMessage(v.vesselName + " " + how + ".", 6f, ScreenMessageStyle.UPPER_CENTER);
            Debug.Log(LOG + v.vesselName + " " + how);
            killed.Add(p);
            p.explode();
        }

        // distance from a point to the nearest lava: pools are flat polygons at
        // their level, falls are thick segments, measured in each hazard's local
        // space and scaled back to world size.
        float LavaDistance(Vector3 world, out LavaFeature nearest)
        {
            // Returns the smallest world-space distance over all live instances, along with the
            // feature it belongs to, or float.MaxValue and null when none is in reach. Only the x
            // component of lossyScale converts local distances back to world size.
            float best = float.MaxValue;
            nearest = null;
            foreach (LavaInstance inst in instances.Values)
            {
                if (inst.collider == null) continue;
                Transform h = inst.collider.transform;
                LavaFeature f = inst.feature;
                float s = Mathf.Max(0.01f, h.lossyScale.x);
                Vector3 l = h.InverseTransformPoint(world);
                // A cheap rejection: the point's horizontal local distance beyond boundRadius, in
                // world units, already exceeds heatRadius. For example, local x 20, boundRadius
                // 6.5 and scale 2 give 27, which is skipped when heatRadius is 20.
                if ((new Vector2(l.x, l.z).magnitude - f.boundRadius) * s > f.heatRadius)
                    continue;
                float d = FeatureDistance(f, l) * s;
                if (d < best)
                {
                    best = d;
                    nearest = f;
                }
            }
            return best;
        }

        /// <summary>
        /// Distance in the feature's local space. Over a pool it is the height above the pool's
        /// level, negative below it. Off a pool it combines edge distance with height above level,
        /// so 3 horizontally and 4 above gives 5. Falls subtract half their width from the distance
        /// to each segment, so a point inside the stream is negative. No shapes gives
        /// float.MaxValue.
        /// </summary>
        static float FeatureDistance(LavaFeature f, Vector3 l)
        {
            float best = float.MaxValue;
            Vector2 p2 = new Vector2(l.x, l.z);
            foreach (LavaPool pool in f.pools)
            {
                float dy = l.y - pool.level;
                float d;
                if (Inside(pool.poly, p2))
                    d = dy;
                else
                {
                    float e = EdgeDistance(pool.poly, p2);
                    d = Mathf.Sqrt(e * e + Mathf.Max(0f, dy) * Mathf.Max(0f, dy));
                }
                if (d < best) best = d;
            }
            foreach (LavaFall fall in f.falls)
                for (int i = 0; i < fall.pts.Length - 1; i++)
                {
                    float d = SegDistance(l, fall.pts[i], fall.pts[i + 1]) - fall.width * 0.5f;
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// Even-odd ray test on the x, z outline: each edge that straddles p.y and is crossed to
        /// the right of p flips the result. The straddle check also keeps the division away from
        /// horizontal edges.
        /// </summary>
        static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Finds the nearest point on each closed edge, including the one from the last point back
        /// to the first, by clamped projection. The 1e-6 floor keeps repeated points from dividing
        /// by zero.
        /// </summary>
        static float EdgeDistance(Vector2[] poly, Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j];
                Vector2 ab = poly[i] - poly[j];
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                float d = (a + ab * t - p).magnitude;
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Distance to the nearest point of segment ab, clamped to its ends.
        /// </summary>
        static float SegDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (a + ab * t - p).magnitude;
        }

        // ----------------- cleanup -----------------
        void OnDestroy()
        {
            // Destroys only the per-scene roots; static config, materials and textures stay for
            // the next flight scene.
            foreach (SpinInstance inst in spinInstances.Values)
                if (inst.root != null) UnityEngine.Object.Destroy(inst.root);
            spinInstances.Clear();
            foreach (LavaInstance inst in instances.Values)
                DestroyInstance(inst);
            instances.Clear();
        }
    }
}
