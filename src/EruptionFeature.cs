using System.Collections.Generic;
using UnityEngine;

namespace PelreBex
{
    // Eruption: steam + dust jets rising from vents on a scatter.
    public class EruptionFeature
    {
        // Volcanic eruption
        public string scatter;            // cloud whose scatter transform the vents are local to
        public Vector3 vent = Vector3.zero;   // legacy: single vent
        /// <summary>
        /// Positions are in the scatter's local space; w holds each vent's own radius.
        /// </summary>
        public List<Vector4> vents = new List<Vector4>(); // xyz vent centre (local to scatter), w = radius
        public float ventRadius = 2f;     // default radius for vents without their own (m)
        public float height = 200f;       // mean plume height at start (m)
        public float interval = 900f;     // mean seconds between eruptions
        /// <summary>
        /// Used with interval: the mean gap between eruptions, and this probability of venting
        /// again within it.
        /// </summary>
        public float chance = 0.35f;      // probability a venting disc vents again within `interval`
        public float duration = 60f;      // visual duration (s)
        public float durationJitter = 0.3f;
        public float rampUp = 4f;         // s height builds
        public float rampDown = 15f;      // s it dies away
        public float coneAngle = 9f;      // degrees off vertical, initial
        public float steamRate = 16f;     // rate at full height
        public float dustRate = 7f;
        public float steamSize = 0.06f;   // initial particle size (m)
        public float dustSize = 0.035f;
        public float steamGrow = 4f;      // by end (m)
        public float dustGrow = 2.5f;
        /// <summary>
        /// Alpha sets opacity. Idle wisps use the same tint at 0.25.
        /// </summary>
        public Color steamColor = new Color(0.86f, 0.90f, 0.98f, 0.55f);
        public Color dustColor = new Color(0.40f, 0.20f, 0.15f, 0.7f);
        public float turbulence = 0.05f;
        /// <summary>
        /// With the default of 1500, dust is capped at 500.
        /// </summary>
        public int maxParticles = 1500;   // steam cap; dust is a third of it

        // Idle plume: faint wisps between eruptions.
        public float idleRate = 0.4f;     // particles/s
        public float idleHeight = 25f;    // rise (m)
        public float idleRange = 2500f;   // only close to the camera (m)
        public Color idleColor = new Color(0.86f, 0.90f, 0.98f, 0.25f);

        public GlowFeature placer = new GlowFeature(); // base / slope / side over the terrain
    }
}
