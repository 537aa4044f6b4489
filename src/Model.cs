/*
 * Holds the data for a glow effect. A GlowFeature stores tunable settings with default values and
 * owns a list of GlowSlot objects. Each slot can point at a GlowQuad, and each GlowQuad points
 * back to a GlowFeature. None of the classes define methods; they only hold values and references.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PelreBex {
    // ==================== Glow feature ====================
    public class GlowFeature {
        public string scatter;
        public string texture;
        public float cut;
        public int frames;
        public float lightRange;
        public float lightIntensity;
        /// <summary>
        /// Both models and meshes start as three null entries.
        /// </summary>
        public string[] models = new string[3];
        public Mesh[] meshes = new Mesh[3];
        /// <summary>
        /// The defaults keep lod1Range below lod2Range, at 120 and 220.
        /// </summary>
        public float lod1Range = 120f;
        public float lod2Range = 220f;
        public Material mat;
        public Color color = new Color(0.25f, 0.55f, 1f, 1f);
        public float opacity = 0.5f;
        public float shell = 1f;
        public float range = 200f;
        /// <summary>
        /// The default fadeStart of 130 is below the default range of 200.
        /// </summary>
        public float fadeStart = 130f;
        public float pulse = 0.15f;
        public float pulseSpeed = 0.6f;
        public float inflate = 0.05f;
        public int maxCount = 200;
        public int align = -1;
        public Vector3 pivot = Vector3.zero;
        public Color lightColor = new Color(0.7f, 0.55f, 1f, 1f);
        public float flareBoost = 2.5f;
        public float flareRadius = 40f;
        public float scalePulse = 0.15f;
        // Animation
        public float fps = 12f;
        public float idleLevel = 0.4f;
        public float flicker = 0.6f;
        /// <summary>
        /// readonly fixes only the list reference; slots can still be added or removed.
        /// </summary>
        public readonly List<GlowSlot> slots = new List<GlowSlot>();
    }

    public class GlowSlot {
        public GameObject go;
        public MeshRenderer mr;
        public MeshFilter mf;
        public GlowQuad quad;
        /// <summary>
        /// The default of -1 for lod and index is never a valid array index.
        /// </summary>
        public int lod = -1;
        public float fade;
        public float phase;
        public Vector3 baseScale;
        public Transform pivot;
        public int index = -1;
        public Light light;
    }

    public class GlowQuad {
        public object data;
        public Transform quad;
        public Transform root;
        public long[] ids;
        public GlowFeature feature;
        public string scatter;
        /// <summary>
        /// Nothing here ties the lengths of pos, scale, rot and ids together.
        /// </summary>
        public Vector3[] pos, scale;
        public Quaternion[] rot;
        public float halfWidth;
        public int lastSeen;
    }
}
