/*
 * Per-instance state for one eruption plume: its EruptionFeature settings, scatter instance id,
 * GameObject with steam, dust and idle particle systems, and timing values.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PelreBex
{
    internal class Plume
    {
        public EruptionFeature f;
        public long id;                   // scatter instance id
        public GameObject go;
        public ParticleSystem steam, dust, idle;
        public float H;                    // plume height
        public float v0;                   // initial outward speed
        public float life = 0;             // seconds alive
        public float lastWanted;
        public bool wanted;
    }
}
