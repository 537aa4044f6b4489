/*
 * Reads scatter names from config once the main menu loads, finds the Parallax and Harmony types
 * by reflection across all loaded assemblies, and installs a postfix on the eligibility check with
 * no compile-time reference to either library. Start fills the shared name set and caches the two
 * FieldInfo objects the postfix reads. The hook is installed only after all of these are set. The
 * patched flag prevents a second install, and the broken flag turns the postfix into a no-op after
 * its first exception. The logged set limits the per-sphere diagnostic to one line per sphere
 * root.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PelreBex
{
    /*
     * Pins the scatters listed in NORLETRA_PINNED_SCATTERS nodes to the
     * maximum terrain subdivision level: they are only eligible on quads
     * that have reached their sphere's maxLevel.
     *
     * Hooks Parallax's ScatterSystemQuadData.ScatterEligible with a Harmony
     * postfix (forces false below max level) once the main menu is reached.
     * Logs a warning and does nothing if Parallax or Harmony are not
     * installed, or if this Parallax version has different internals.
     */
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ScatterPinning : MonoBehaviour
    {
        private const string LOG = "[PelreBex] [pinning] ";

        /// <summary>
        /// Lookups use the default string comparer, so names must match the Parallax scatter name
        /// exactly, including case.
        /// </summary>
        private static readonly HashSet<string> names = new HashSet<string>();
        private static FieldInfo fQuad;
        private static FieldInfo fName;
        /// <summary>
        /// Sphere roots already reported, so the diagnostic in the postfix prints once per root.
        /// </summary>
        private static readonly HashSet<object> logged = new HashSet<object>();
        private static bool patched;
        private static bool broken;

        /// <summary>
        /// Strips an inline "//" comment and surrounding whitespace; e.g. "rocks // big" becomes
        /// "rocks", and a value that is only a comment becomes empty and is skipped by the caller.
        /// </summary>
        private static string Clean(string v)
        {
            return v == null ? null : v.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
        }

        void Start()
        {
            // Only a successful patch sets this flag, so the early return happens just when the
            // hook is already installed.
            if (patched) return;
            try
            {
                foreach (ConfigNode cfg in GameDatabase.Instance.GetConfigNodes("NORLETRA_PINNED_SCATTERS"))
                    foreach (string v in cfg.GetValues("scatter"))
                    {
                        string s = Clean(v);
                        if (!string.IsNullOrEmpty(s)) names.Add(s);
                    }
                // With no configured names the hook is never installed, so Parallax runs
                // unchanged.
                if (names.Count == 0) return;

                Type tSsqd = null, tScatter = null, tHarmony = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // An exception from one assembly is ignored so the search continues; the first
                    // assembly that supplies each type wins.
                    try
                    {
                        if (tSsqd == null) tSsqd = a.GetType("Parallax.ScatterSystemQuadData", false);
                        if (tScatter == null) tScatter = a.GetType("Parallax.Scatter", false);
                        if (tHarmony == null) tHarmony = a.GetType("HarmonyLib.Harmony", false);
                    }
                    catch { }
                }
                if (tSsqd == null || tScatter == null)
                {
                    Debug.LogWarning(LOG + "Parallax not found - pinning disabled");
                    return;
                }
                if (tHarmony == null)
                {
                    Debug.LogWarning(LOG + "Harmony not found - pinning disabled");
                    return;
                }

                MethodInfo mEligible = tSsqd.GetMethod("ScatterEligible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                fQuad = tSsqd.GetField("quad", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                fName = tScatter.GetField("scatterName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mEligible == null || fQuad == null || fName == null)
                {
                    Debug.LogWarning(LOG + "this Parallax version has no ScatterEligible/quad/scatterName - pinning disabled");
                    return;
                }

                Type tHarmonyMethod = tHarmony.Assembly.GetType("HarmonyLib.HarmonyMethod");
                object harmony = Activator.CreateInstance(tHarmony, new object[] { "norletra.hazards.pinning" });
                MethodInfo patch = null;
                // Takes the first public Patch overload whose first parameter is a MethodBase and
                // that has at least three parameters; its third parameter is used as the postfix
                // slot.
                foreach (MethodInfo m in tHarmony.GetMethods())
                    if (m.Name == "Patch" && m.GetParameters().Length >= 3 && m.GetParameters()[0].ParameterType == typeof(MethodBase)) { patch = m; break; }
                if (patch == null || tHarmonyMethod == null)
                {
                    Debug.LogWarning(LOG + "unsupported Harmony version - pinning disabled");
                    return;
                }
                MethodInfo post = typeof(ScatterPinning).GetMethod("EligiblePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                object hm = Activator.CreateInstance(tHarmonyMethod, new object[] { post });
                // Slots other than the target and the postfix stay null, so no prefix or other
                // patch kind is added.
                object[] pArgs = new object[patch.GetParameters().Length];
                pArgs[0] = mEligible;
                pArgs[2] = hm;
                patch.Invoke(harmony, pArgs);

                patched = true;
                Debug.Log(LOG + "max-level terrain only for: " + string.Join(", ", names));
            }
            catch (Exception e)
            {
                Debug.LogError(LOG + "patch failed: " + e);
            }
        }

        private static object Get(object o, string name)
        {
            if (o == null) return null;
            Type t = o.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return p != null ? p.GetValue(o, null) : null;
        }

        /// <summary>
        /// Harmony binds __instance and __result by their special names and scatter by matching the
        /// patched method's parameter name. The postfix can only turn true into false, never grant
        /// eligibility.
        /// </summary>
        private static void EligiblePostfix(object __instance, object scatter, ref bool __result)
        {
            // Results that are already false are left alone, and after a failure the results are
            // no longer touched.
            if (!__result || broken) return;
            try
            {
                string sn = fName.GetValue(scatter) as string;
                if (sn == null || !names.Contains(sn)) return;

                object quad = fQuad.GetValue(__instance);
                object root = Get(quad, "sphereRoot");
                object subdiv = Get(quad, "subdivision");
                object maxLevel = Get(root, "maxLevel");
                // If the quad has no subdivision or its root has no maxLevel, the original result
                // stands.
                if (subdiv == null || maxLevel == null) return;

                // Example: subdivision 5 with maxLevel 7 gives false; at subdivision 7 the
                // original true is kept.
                if (Convert.ToInt32(subdiv) < Convert.ToInt32(maxLevel)) __result = false;

                if (!logged.Contains(root))
                {
                    logged.Add(root);
                    double[] th = Get(root, "subdivisionThresholds") as double[];
                    int ml = Convert.ToInt32(maxLevel);
                    Component c = root as Component;
                    string n = c != null ? c.gameObject.name : "?";
                    string info = "";
                    // Reads the threshold at index maxLevel-1, so maxLevel 7 reads th[6]. The
                    // check drops the distance text when the array is missing or too short.
                    if (th != null && ml >= 1 && th.Length > ml - 1)
                        info = ", max-level terrain (and pinned scatters) appear within roughly " + Mathf.RoundToInt((float)th[ml - 1]) + " m of the camera";
                    Debug.Log(LOG + n + ": maxLevel " + ml + info);
                }
            }
            catch (Exception e)
            {
                // One exception disables the filter for all later calls, leaving Parallax's own
                // results in place.
                broken = true;
                Debug.LogError(LOG + "postfix failed, pinning off: " + e);
            }
        }
    }
}
