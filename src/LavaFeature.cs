/*
 * Plain data types for two kinds of feature, lava (pools, falls and lights) and spinning rings,
 * plus records for placed instances and one set of lava settings. They hold fields and default
 * values only, with no methods or checks, so they keep no rules between fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PelreBex
{
    public class LavaPool
    {
        public float level;
        /// <summary>
        /// Nothing in this class computes min or max from poly, so the three fields only agree if
        /// whoever fills them keeps them in step.
        /// </summary>
        public Vector2[] poly;
        public Vector2 min;
        public Vector2 max;
    }

    public class LavaFall
    {
        public float width;
        public Vector3[] pts;
    }

    public class LavaLight
    {
        public Vector3 pos;
        public float range;
        public float intensity;
    }

    public class LavaFeature
    {
        /// <summary>
        /// Field initialisers give each new LavaFeature these defaults, while scatter, the model
        /// names and both meshes start null.
        /// </summary>
        public float heatRadius = 20f;
        public float unsafeDistance = 3f;
        public bool glow = true;
        public bool useLights = true;
        public string what = "the lava";
        public string scatter;
        public string poolsModel;
        public string fallsModel;
        public float boundRadius;
        public Mesh poolsMesh, fallsMesh;

        /// <summary>
        /// The three lists start empty rather than null, so a new feature can be iterated or
        /// appended to at once.
        /// </summary>
        public List<LavaPool> pools = new List<LavaPool>();
        public List<LavaFall> falls = new List<LavaFall>();
        public List<LavaLight> lights = new List<LavaLight>();
    }

    // ---- spinning rings -------------------------------------------------

    public class SpinRing
    {
        public string model;
        public string shader = "diffuse";
        public float opacity = 1f;
        public string texture;
        public Color color = Color.white;
        public Vector3 center;
        public Quaternion tilt;
        public float speed;
        public Mesh mesh;
        public Mesh glowMesh;
    }

    public class SpinFeature
    {
        public float brightness = 1f;
        public float showWithin = 90f;
        public string scatter;
        public string texture;
        public Material mat;
        public List<SpinRing> rings = new List<SpinRing>();
    }

    public class SpinInstance
    {
        public GameObject collider;
        public GameObject root;
        public SpinFeature feature;
        /// <summary>
        /// Each list starts empty, and nothing here ties the count of spinners to the count of
        /// renderers.
        /// </summary>
        public List<Transform> spinners = new List<Transform>();
        public List<MeshRenderer> renderers = new List<MeshRenderer>();
        public float start;
    }

    public class LavaInstance
    {
        public GameObject collider;
        public LavaFeature feature;
        public GameObject root;
        /// <summary>
        /// Lights and baseIntensity are separate lists, and this class does not keep their lengths
        /// equal.
        /// </summary>
        public List<Light> lights = new List<Light>();
        public List<float> baseIntensity = new List<float>();
        public float seed;
    }

    public class LavaSettings
    {
        public bool glow = true;
        public bool lights = true;
        public bool heat = true;
        public bool killKerbals = true;
        public bool affectCraft = true;
        public bool messages = true;

        /// <summary>
        /// Each new LavaSettings starts with these values, and any field can be reassigned
        /// afterwards.
        /// </summary>
        public float emissionStrength = 2.2f;
        public float flowSpeed = 0.35f;
        public float poolDrift = 0.02f;
        public float lightStrength = 1f;
        public float lightDistance = 450f;
        public int maxLights = 10;
        public float lethalSeconds = 3f;
        public float contactDistance = 0.35f;
        public float lavaTemperature = 1400f;
        public float craftHeatSeconds = 10f;
        public float warmFraction = 0.75f;
        public float overlayLift = 0.04f;
    }
}
