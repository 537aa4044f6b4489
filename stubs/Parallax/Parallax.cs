// Stand-in for the Parallax terrain mod: the scatters, their placed instances and the collision
// data that the plug-in reads by name. Filled by whoever places the scatters (the example, a test).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Parallax
{
    public struct DistributionParams
    {
        public bool alignToTerrainNormal;
    }

    public class Scatter
    {
        public string scatterName;
        public DistributionParams distributionParams;
    }

    // One placed instance, in its quad's local space; index is the first index of its terrain triangle.
    [StructLayout(LayoutKind.Sequential)]
    public struct PositionData
    {
        public Vector3 localPos;
        public Vector3 localScale;
        public float rotation;
        public int index;
    }

    public class ScatterSystemQuadData
    {
        public PQ quad;
        public Vector3[] vertices;
        public int[] triangles;
        public float sqrQuadWidth;

        // Scatters go only on quads that are shown.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ScatterEligible(Scatter scatter) => quad != null && quad.gameObject.activeInHierarchy;
    }

    public class ScatterColliderData
    {
        public ScatterSystemQuadData scatterSystemQuad;
        public NativeArray<PositionData> quadLocalData;
        public int collideableScattersIndex;
        public bool disposed;
    }

    public static class CollisionManager
    {
        // Per collideable scatter index: that scatter's instance objects.
        public static Dictionary<int, GameObject>[] activeObjects = new Dictionary<int, GameObject>[0];
        public static Scatter[] collideableScatters = new Scatter[0];
        public static List<ScatterColliderData> collisionData = new List<ScatterColliderData>();
    }

    public static class RuntimeOperations
    {
        public static Vector3 vectorCameraPos;
    }
}
