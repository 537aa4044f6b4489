/*
 * Lowers CommNet signal strength and forces short transmitter drop-outs for loaded vessels near
 * scatter emitters named in config. Start loads config once per game session, checks
 * CrystalGlow.FindParallax, and uses Harmony, found by reflection, to add a postfix to
 * CommNetVessel.GetSignalStrengthModifier and a prefix to ModuleDataTransmitter.CanTransmit.
 * Update runs Refresh every `refresh` seconds; Refresh caches emitter positions per collision-data
 * object and writes a VesselJam for each affected vessel into the static `jam` dictionary. The
 * patches read `jam` to scale the signal or block transmission, and FlareNear lets other code ask
 * whether a drop-out source lies near a point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using CommNet;
using UnityEngine;

namespace PelreBex
{
    // Electromagnetic interference: regions where CommNet signal strength drops and antennas
    // occasionally drop out. Configured per scatter in NORLETRA_COMMNET / INTERFERENCE nodes.
    public class Interferer
    {
        /// <summary>
        /// Key into `interferers`, matched against each scatter's name; LoadConfig skips entries
        /// whose scatter is null or empty.
        /// </summary>
        public string scatter;
        /// <summary>
        /// LoadConfig floors this at 1 m, so the falloff in Refresh never divides by zero.
        /// </summary>
        public float radius = 500;            // metres, reach from each emitter
        public float strength = 0.6f;         // peak signal reduction at the centre
        /// <summary>
        /// Refresh turns this into a per-refresh chance; at full strength with refresh 0.5 s, 3 per
        /// minute gives 3 / 60 * 0.5 = 0.025 per pass.
        /// </summary>
        public float dropoutsPerMinute = 3f;  // transmitter drop-outs in the full field
        public float dropoutMin = 1.5f;       // s
        /// <summary>
        /// LoadConfig raises this to at least dropoutMin, whose own floor is 0.1 s.
        /// </summary>
        public float dropoutMax = 4f;         // s
        /// <summary>
        /// Shown in screen messages as the cause of the interference.
        /// </summary>
        public string what = "electrical interference";
    }

    // One per vessel inside an interference region.
    public class VesselJam
    {
        /// <summary>
        /// Strongest emitter contribution found in the last Refresh, strength * t^1.5 with t = 1 -
        /// distance / radius.
        /// </summary>
        public float level;       // signal reduction, 0..1
        public float dropoutUntil;// Time.time
        /// <summary>
        /// While true, SignalPostfix zeroes the signal and CanTransmitPrefix refuses transmission.
        /// </summary>
        public bool Dropout { get { return Time.time < dropoutUntil; } }
        public string source;     // what is interfering, for the message
        /// <summary>
        /// srcQuad and srcLocal let FlareNear recompute the emitter's world position as the quad
        /// moves.
        /// </summary>
        public Transform srcQuad; // the emitting quad
        public Vector3 srcLocal;  // the emitting position, in that quad's local space
        /// <summary>
        /// Set after the warning message; Effects clears it only once the level falls below 0.02,
        /// so the message is not repeated while hovering near 0.05.
        /// </summary>
        public bool warned;
        /// <summary>
        /// Time of the last "Signal lost" message, used to post it at most once every 6 s.
        /// </summary>
        public float lastMessage;
    }

    /// <summary>
    /// Created each time the flight scene loads; the static fields below outlive the instance, so
    /// config and patch state carry over between scenes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class CommInterference : MonoBehaviour
    {
        private const string LOG = "[PelreBex] [comms] ";

        /// <summary>
        /// Keyed by scatter name; a later INTERFERENCE node for the same scatter replaces an
        /// earlier one.
        /// </summary>
        private static Dictionary<string, Interferer> interferers;
        private static bool configLoaded;
        /// <summary>
        /// patched and patchFailed are static because Harmony patches stay applied for the session;
        /// patchFailed stops Patch from being retried every flight scene.
        /// </summary>
        private static bool patched;
        private static bool patchFailed;
        private static bool messages = true;
        /// <summary>
        /// Seconds between Refresh passes; it also scales the drop-out chance so the rate per
        /// minute does not depend on it.
        /// </summary>
        private static float refresh = 0.5f;
        /// <summary>
        /// Shared with the static Harmony patch methods and FlareNear, which have no component
        /// instance.
        /// </summary>
        internal static readonly Dictionary<Guid, VesselJam> jam = new Dictionary<Guid, VesselJam>();

        /// <summary>
        /// Cached emitter positions for one collision-data object, stored in the quad's local
        /// space; `seen` holds the Refresh pass that last found the object, for pruning.
        /// </summary>
        private class QuadPos
        {
            public Transform quad;
            public Vector3[] pos;
            public Interferer f;
            /// <summary>
            /// Square root of the quad's squared width, used in Refresh as a coarse size bound when
            /// culling distant quads.
            /// </summary>
            public float half;
            public int seen;
        }

        /// <summary>
        /// Keyed by collision-data object reference, so positions are read once per object and
        /// reused until it disappears.
        /// </summary>
        private readonly Dictionary<object, QuadPos> quads = new Dictionary<object, QuadPos>();
        private readonly List<object> stale = new List<object>();
        /// <summary>
        /// Maps scatter index to its Interferer, or null for unconfigured scatters; rebuilt every
        /// Refresh.
        /// </summary>
        private Interferer[] byIndex = new Interferer[0];
        private float next;
        private int frame;

        /// <summary>
        /// Each check can disable the component, which keeps Update from running: no configured
        /// interferers, FindParallax failing, or the Harmony patch not applied.
        /// </summary>
        private void Start()
        {
            try
            {
                if (!configLoaded)
                {
                    configLoaded = true;
                    LoadConfig();
                }
                if (interferers.Count == 0)
                {
                    enabled = false;
                    return;
                }
                if (!CrystalGlow.FindParallax())
                {
                    enabled = false;
                    return;
                }
                if (!patched && !patchFailed)
                    Patch();
                if (!patched)
                    enabled = false;
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "start failed: " + e);
                enabled = false;
            }
        }

        /// <summary>
        /// Strips a trailing // comment and whitespace, e.g. "false // off" becomes "false".
        /// </summary>
        private static string Clean(string v)
        {
            if (v == null) return null;
            return v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
        }

        /// <summary>
        /// A NORLETRA_COMMNET node with enabled = false is skipped whole; when several nodes set
        /// `messages`, the last one read wins.
        /// </summary>
        private static void LoadConfig()
        {
            interferers = new Dictionary<string, Interferer>();
            foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("NORLETRA_COMMNET"))
            {
                string on = Clean(root.GetValue("enabled"));
                if (on != null && on.ToLowerInvariant() == "false")
                    continue;

                string msg = Clean(root.GetValue("messages"));
                if (msg != null)
                    messages = msg.ToLowerInvariant() != "false";

                foreach (ConfigNode node in root.GetNodes("INTERFERENCE"))
                {
                    Interferer f = new Interferer();
                    f.scatter = Clean(node.GetValue("scatter"));
                    f.radius = Mathf.Max(1f, LavaHazards.F(node, "radius", f.radius));
                    f.strength = Mathf.Clamp01(LavaHazards.F(node, "strength", f.strength));
                    f.dropoutsPerMinute = Mathf.Max(0f, LavaHazards.F(node, "dropoutsPerMinute", f.dropoutsPerMinute));
                    f.dropoutMin = Mathf.Max(0.1f, LavaHazards.F(node, "dropoutMin", f.dropoutMin));
                    // Clamped against dropoutMin after it, so Random.Range in Refresh always gets
                    // min <= max.
                    f.dropoutMax = Mathf.Max(f.dropoutMin, LavaHazards.F(node, "dropoutMax", f.dropoutMax));
                    if (node.GetValue("what") != null)
                        f.what = Clean(node.GetValue("what"));
                    if (string.IsNullOrEmpty(f.scatter))
                        continue;
                    interferers[f.scatter] = f;
                    Debug.Log(LOG + "CommNet interference from " + f.scatter + ": "
                        + Mathf.RoundToInt(f.strength * 100f).ToString() + "% within " + f.radius.ToString() + " m");
                }
            }
        }

        /// <summary>
        /// Locates HarmonyLib.Harmony by name across loaded assemblies, so no compile-time
        /// reference is needed, then uses the first Patch overload whose first parameter is
        /// MethodBase and which has at least three parameters; slot 1 takes the prefix and slot 2
        /// the postfix.
        /// </summary>
        private static void Patch()
        {
            try
            {
                Type harmonyType = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // GetType can throw for some assemblies; those are skipped.
                    try { harmonyType = asm.GetType("HarmonyLib.Harmony", false); }
                    catch { }
                    if (harmonyType != null) break;
                }
                if (harmonyType == null)
                {
                    patchFailed = true;
                    Debug.LogWarning(LOG + "Harmony not found - CommNet interference disabled");
                    return;
                }

                Type harmonyMethodType = harmonyType.Assembly.GetType("HarmonyLib.HarmonyMethod");
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "norletra.hazards.comms" });
                MethodInfo patchMethod = null;
                foreach (MethodInfo m in harmonyType.GetMethods())
                {
                    if (m.Name == "Patch" && m.GetParameters().Length >= 3
                        && m.GetParameters()[0].ParameterType == typeof(MethodBase))
                    {
                        patchMethod = m;
                        break;
                    }
                }
                if (patchMethod == null || harmonyMethodType == null)
                {
                    patchFailed = true;
                    Debug.LogWarning(LOG + "unsupported Harmony version - CommNet interference disabled");
                    return;
                }

                MethodInfo signalTarget = typeof(CommNetVessel).GetMethod("GetSignalStrengthModifier",
                    BindingFlags.Instance | BindingFlags.Public);
                MethodInfo transmitTarget = typeof(ModuleDataTransmitter).GetMethod("CanTransmit",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                object postfix = Activator.CreateInstance(harmonyMethodType, new object[] {
                    typeof(CommInterference).GetMethod("SignalPostfix", BindingFlags.Static | BindingFlags.NonPublic) });
                object prefix = Activator.CreateInstance(harmonyMethodType, new object[] {
                    typeof(CommInterference).GetMethod("CanTransmitPrefix", BindingFlags.Static | BindingFlags.NonPublic) });

                // Unused parameter slots stay null, so only the given prefix or postfix is
                // applied.
                object[] args = new object[patchMethod.GetParameters().Length];
                if (signalTarget != null)
                {
                    args[0] = signalTarget;
                    args[2] = postfix;
                    patchMethod.Invoke(harmony, args);
                }
                if (transmitTarget != null)
                {
                    // A fresh array keeps the postfix from the first call out of the transmitter
                    // patch.
                    args = new object[patchMethod.GetParameters().Length];
                    args[0] = transmitTarget;
                    args[1] = prefix;
                    patchMethod.Invoke(harmony, args);
                }
                // Success depends only on the signal patch; the transmitter patch is optional.
                patched = signalTarget != null;
                Debug.Log(LOG + (patched ? "patched CommNet signal" : "CommNetVessel.GetSignalStrengthModifier not found")
                    + (transmitTarget != null ? " + transmitter" : ""));
            }
            catch (Exception e)
            {
                patchFailed = true;
                Debug.LogError(LOG + "Harmony patch failed: " + e);
            }
        }

        /// <summary>
        /// Multiplies the modifier by 1 - level, or by 0 during a drop-out; level 0.3 on a result
        /// of 0.8 gives 0.56. Vessels without a `jam` entry are untouched, and exceptions are
        /// swallowed so CommNet keeps working.
        /// </summary>
        private static void SignalPostfix(CommNetVessel __instance, ref double __result)
        {
            try
            {
                Vessel v = __instance != null ? __instance.Vessel : null;
                VesselJam j;
                if (v == null || !jam.TryGetValue(v.id, out j))
                    return;
                __result = __result * (j.Dropout ? 0d : 1d - j.level);
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the original CanTransmit and leaves __result false; returning true
        /// lets the original run as normal.
        /// </summary>
        private static bool CanTransmitPrefix(ModuleDataTransmitter __instance, ref bool __result)
        {
            try
            {
                Vessel v = __instance != null && __instance.part != null ? __instance.part.vessel : null;
                VesselJam j;
                if (v != null && jam.TryGetValue(v.id, out j) && j.Dropout)
                {
                    __result = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Refresh is throttled while Effects runs every frame; on any exception `jam` is cleared,
        /// so both patches stop affecting vessels after the component disables itself.
        /// </summary>
        private void Update()
        {
            if (CrystalGlow.fCollisionData == null)
                return;
            try
            {
                if (Time.time >= next)
                {
                    next = Time.time + refresh;
                    Refresh();
                }
                Effects();
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "update failed, CommNet interference off: " + e);
                jam.Clear();
                enabled = false;
            }
        }

        /// <summary>
        /// Maps scatter indices to interferers, syncs the quad cache, then finds the strongest
        /// emitter within range of each loaded vessel and updates its VesselJam and drop-out roll.
        /// </summary>
        private void Refresh()
        {
            // Stamp for this pass; cached quads not stamped with it are removed below.
            frame++;
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            if (loaded == null || loaded.Count == 0)
            {
                jam.Clear();
                return;
            }

            Array scatters = CrystalGlow.fCollideable.GetValue(null) as Array;
            int count = scatters == null ? 0 : scatters.Length;
            // Reallocated only when the scatter count changes.
            if (byIndex.Length != count)
                byIndex = new Interferer[count];
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                object sc = scatters.GetValue(i);
                string name = sc == null ? null : CrystalGlow.fScatterName.GetValue(sc) as string;
                Interferer f = null;
                if (name != null)
                    interferers.TryGetValue(name, out f);
                byIndex[i] = f;
                if (f != null) any = true;
            }
            // No configured scatter is present, so all cached state is dropped.
            if (!any)
            {
                jam.Clear();
                quads.Clear();
                return;
            }

            IEnumerable datas = CrystalGlow.fCollisionData.GetValue(null) as IEnumerable;
            if (datas != null)
            {
                foreach (object data in datas)
                {
                    if (data == null) continue;
                    if (CrystalGlow.fDisposed != null && (bool)CrystalGlow.fDisposed.GetValue(data)) continue;
                    int index = (int)CrystalGlow.fScatterIndex.GetValue(data);
                    // Skips indices outside the scatter array and scatters with no interferer.
                    if (index < 0 || index >= count || byIndex[index] == null) continue;

                    QuadPos qp;
                    // A cached object keeps its positions; it is only marked as still present.
                    if (quads.TryGetValue(data, out qp))
                    {
                        qp.seen = frame;
                        continue;
                    }
                    object sysQuad = CrystalGlow.fSysQuad.GetValue(data);
                    Component pq = sysQuad == null ? null : CrystalGlow.fPQ.GetValue(sysQuad) as Component;
                    if (pq == null) continue;
                    qp = new QuadPos();
                    qp.quad = pq.transform;
                    qp.f = byIndex[index];
                    qp.seen = frame;
                    qp.half = CrystalGlow.fSqrWidth != null
                        ? Mathf.Sqrt(Mathf.Max(0f, (float)CrystalGlow.fSqrWidth.GetValue(sysQuad)))
                        : 0f;
                    qp.pos = ReadPositions(data);
                    // Objects whose positions can't be read are not cached and are tried again
                    // next pass.
                    if (qp.pos != null)
                        quads[data] = qp;
                }
            }

            // Removal is collected first because a Dictionary can't be changed while it is
            // enumerated.
            stale.Clear();
            foreach (KeyValuePair<object, QuadPos> kv in quads)
                if (kv.Value.seen != frame)
                    stale.Add(kv.Key);
            foreach (object key in stale)
                quads.Remove(key);

            HashSet<Guid> present = new HashSet<Guid>();
            foreach (Vessel v in loaded)
            {
                if (v == null) continue;
                present.Add(v.id);
                Vector3 vp = v.transform.position;
                float best = 0f;
                Interferer bestF = null;
                Transform bestQuad = null;
                Vector3 bestLocal = Vector3.zero;

                foreach (QuadPos qp in quads.Values)
                {
                    if (qp.quad == null) continue;
                    // Coarse cull: if even the nearest edge of the quad, its centre distance minus
                    // `half`, is beyond the radius, none of its emitters can reach.
                    if ((qp.quad.position - vp).magnitude - qp.half > qp.f.radius) continue;
                    for (int i = 0; i < qp.pos.Length; i++)
                    {
                        float d = (qp.quad.TransformPoint(qp.pos[i]) - vp).magnitude;
                        if (d >= qp.f.radius) continue;
                        // Falloff example: radius 500 and d = 250 give t = 0.5, t * sqrt(t) about
                        // 0.354, and with strength 0.6 a level of about 0.212.
                        float t = 1f - d / qp.f.radius;
                        float level = qp.f.strength * t * Mathf.Sqrt(t);
                        if (level > best)
                        {
                            best = level;
                            bestF = qp.f;
                            bestQuad = qp.quad;
                            bestLocal = qp.pos[i];
                        }
                    }
                }

                VesselJam j;
                if (!jam.TryGetValue(v.id, out j))
                {
                    // No entry is created for a vessel outside every field.
                    if (best <= 0f) continue;
                    j = new VesselJam();
                    jam[v.id] = j;
                }
                j.level = best;
                j.source = bestF != null ? bestF.what : null;
                j.srcQuad = bestQuad;
                j.srcLocal = bestLocal;

                // A running drop-out is never restarted or extended by another roll.
                if (bestF != null && !j.Dropout && bestF.dropoutsPerMinute > 0f)
                {
                    // Quadratic in relative level: at 0.212 of 0.6, rel² is about 0.125, so chance
                    // = 3 / 60 * 0.5 * 0.125, about 0.003 per pass.
                    float rel = best / Mathf.Max(0.01f, bestF.strength);
                    float chance = bestF.dropoutsPerMinute / 60f * refresh * rel * rel;
                    if (UnityEngine.Random.value < chance)
                        StartDropout(v, j, UnityEngine.Random.Range(bestF.dropoutMin, bestF.dropoutMax));
                }
                // An entry with no level is kept until its drop-out ends, so transmission stays
                // blocked for the full drop-out.
                if (best <= 0f && !j.Dropout)
                    jam.Remove(v.id);
            }

            // Drops entries for vessels that are no longer loaded.
            List<Guid> gone = new List<Guid>();
            foreach (Guid id in jam.Keys)
                if (!present.Contains(id))
                    gone.Add(id);
            foreach (Guid id in gone)
                jam.Remove(id);
        }

        /// <summary>
        /// Sets the drop-out end time, stops each busy transmitter on the vessel, and tells the
        /// player if this is the active vessel.
        /// </summary>
        private void StartDropout(Vessel v, VesselJam j, float seconds)
        {
            j.dropoutUntil = Time.time + seconds;
            foreach (Part part in v.parts)
            {
                foreach (PartModule module in part.Modules)
                {
                    ModuleDataTransmitter tx = module as ModuleDataTransmitter;
                    if (tx == null || !tx.IsBusy()) continue;
                    try { tx.StopTransmission(); }
                    catch { }
                    // Posted once per interrupted transmitter.
                    if (messages && v == FlightGlobals.ActiveVessel)
                        ScreenMessages.PostScreenMessage("Transmission interrupted: " + j.source, 4f, ScreenMessageStyle.UPPER_LEFT);
                }
            }
            // The "Signal lost" message is throttled to once every 6 s per vessel and shown for at
            // most 3 s.
            if (messages && v == FlightGlobals.ActiveVessel && Time.time - j.lastMessage > 6f)
            {
                j.lastMessage = Time.time;
                ScreenMessages.PostScreenMessage("Signal lost - " + j.source, Mathf.Min(seconds, 3f), ScreenMessageStyle.UPPER_LEFT);
            }
        }

        private void Effects()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            VesselJam j;
            if (!messages || v == null || !jam.TryGetValue(v.id, out j))
                return;
            // Thresholds 0.05 and 0.02 form a hysteresis band, so the warning repeats only after
            // the level has clearly dropped and risen again.
            if (!j.warned && j.level > 0.05f)
            {
                j.warned = true;
                ScreenMessages.PostScreenMessage("CommNet: " + j.source + " (signal -"
                    + Mathf.RoundToInt(j.level * 100f).ToString() + "%)", 5f, ScreenMessageStyle.UPPER_LEFT);
            }
            if (j.level < 0.02f)
                j.warned = false;
        }

        /// <summary>
        /// Reads the object in fLocalData through its IsCreated and ToArray members, copies the
        /// array's bytes into floats through a pinned handle, and takes three floats per element at
        /// the position offset; CrystalGlow.stride and offPos are byte counts, divided by 4 to
        /// index floats.
        /// </summary>
        private static Vector3[] ReadPositions(object data)
        {
            object local = CrystalGlow.fLocalData.GetValue(data);
            if (local == null) return null;
            Type t = local.GetType();
            PropertyInfo created = t.GetProperty("IsCreated");
            if (created != null && !(bool)created.GetValue(local, null)) return null;
            Array arr = t.GetMethod("ToArray", Type.EmptyTypes).Invoke(local, null) as Array;
            if (arr == null || arr.Length == 0) return null;

            int n = arr.Length;
            int stride = CrystalGlow.stride / 4;
            int off = CrystalGlow.offPos / 4;
            // The copy length assumes each array element is exactly CrystalGlow.stride bytes.
            float[] raw = new float[n * stride];
            GCHandle h = GCHandle.Alloc(arr, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject(), raw, 0, raw.Length); }
            finally { h.Free(); }

            Vector3[] pos = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                int o = i * stride + off;
                pos[i] = new Vector3(raw[o], raw[o + 1], raw[o + 2]);
            }
            return pos;
        }

        /// <summary>
        /// True when any vessel in a drop-out has its recorded source within `radius` of `world`;
        /// squared distances avoid a square root.
        /// </summary>
        internal static bool FlareNear(Vector3 world, float radius)
        {
            foreach (VesselJam j in jam.Values)
            {
                if (!j.Dropout || j.srcQuad == null) continue;
                if ((j.srcQuad.TransformPoint(j.srcLocal) - world).sqrMagnitude <= radius * radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// `jam` is static, so it is cleared here to keep the patched methods from using entries
        /// from a previous flight scene.
        /// </summary>
        private void OnDestroy()
        {
            jam.Clear();
        }
    }
}
