/*
 * Checks the glow addon in flight: crystal glows as additive shells on the nearest scatter
 * instances with LOD, distance fade and pulse, and arc glows that flick through an atlas and flare
 * with a light during a nearby comms drop-out. It also checks how feature configs are clamped,
 * defaulted, skipped and numbered, and how glows follow or ignore the terrain's tilt. Each test
 * builds a Game from the feature cfg plus a one-quad scene and inspects the objects named
 * NorletraCrystalGlow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelreBex;
using UnityEngine;
using Xunit;

public class GlowTests
{
    const string Crystal = @"
NORLETRA_GLOW
{
    GLOW_FEATURE
    {
        scatter = crystal
        model = M/c0
        modelLOD1 = M/c1
        modelLOD2 = M/c2
        color = 0.2,0.4,1
        opacity = 0.8
        range = 100
        fadeStart = 60
        lod1Range = 20
        lod2Range = 40
        maxCount = 3
        pulse = 0.4
        pulseSpeed = 2
    }
}
";
    const string Arcs = @"
NORLETRA_GLOW
{
    GLOW_FEATURE
    {
        scatter = rod
        model = M/rod
        opacity = 1
        range = 300
        frames = 4
        fps = 10
        idleLevel = 0.4
        flareRadius = 40
        scalePulse = 0.2
        pivot = 0,2,0
        lightRange = 15
        lightIntensity = 3
    }
}
NORLETRA_COMMNET
{
    INTERFERENCE
    {
        scatter = rod
        radius = 100
        dropoutsPerMinute = 100000
        dropoutMin = 5
        dropoutMax = 5
    }
}
";
    static readonly string[] Art = { "M/c0.mu", "M/c1.mu", "M/c2.mu", "M/rod.mu" };

    /// <summary>
    /// Builds a 10-second flight at 0.05 s steps with one quad holding the given scatters, and a
    /// camera vessel Cam that is active from the start, by default at the origin.
    /// </summary>
    static string Scene(string scatters, string quad = "", string vessel = "from = 0,0,0") => @"
FLIGHT_SCENE
{
    seconds = 10
    step = 0.05
    QUAD
    {
        " + quad + @"
        " + scatters + @"
    }
    VESSEL
    {
        name = Cam
        activeFrom = 0
        " + vessel + @"
    }
}
";
    /// <summary>
    /// Five crystals at 10, 30, 50 (scale 2), 70 and 120 m from the origin, so distance order
    /// matches list order.
    /// </summary>
    const string Crystals = "SCATTER\n{\nname = crystal\ninstance = 10,0,0,1,0\ninstance = 0,0,30,1,0\ninstance = -50,0,0,2,0\ninstance = 0,0,-70,1,0\ninstance = 120,0,0,1,0\n}";

    /// <summary>
    /// Crystal slots carry a MeshFilter on their own object and arc slots do not, so arcs picks one
    /// kind; they are sorted nearest to the origin first.
    /// </summary>
    static GameObject[] Slots(bool arcs = false) => Game.All().Where(o => o.name == "NorletraCrystalGlow" && o.activeSelf && (o.GetComponent<MeshFilter>() == null) == arcs)
        .OrderBy(o => o.transform.position.magnitude).ToArray();
    static Mesh MeshOf(GameObject o) => o.GetComponentInChildren<MeshFilter>(true).sharedMesh;
    static MaterialPropertyBlock Block(GameObject o)
    {
        MaterialPropertyBlock b = new MaterialPropertyBlock();
        o.GetComponentInChildren<MeshRenderer>(true).GetPropertyBlock(b);
        return b;
    }
    /// <summary>
    /// Reads the private static feature table, keyed by scatter name.
    /// </summary>
    static Dictionary<string, GlowFeature> Features() =>
        (Dictionary<string, GlowFeature>)typeof(CrystalGlow).GetField("features", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    [Fact]
    public void Glow_sits_on_the_nearest_crystals_with_lod_fade_and_pulse()
    {
        using Game g = new Game(Crystal + Arcs + Scene(Crystals + "\nSCATTER\n{\nname = rod\ninstance = 0,0,250,1,0\n}"), Art).Flight().Run(0.5f);
        GameObject[] s = Slots();
        // maxCount 3 keeps the nearest three of the four crystals within range 100. The rod's glow
        // is an arc slot, so Slots leaves it out.
        Assert.Equal(3, s.Length);
        Assert.Equal(new[] { new Vector3(10, 0, 0), new Vector3(0, 0, 30), new Vector3(-50, 0, 0) }, s.Select(o => o.transform.position));
        Assert.Equal(new Vector3(2, 2, 2), s[2].transform.localScale);
        string[] lods = s.Select(o => MeshOf(o).name).ToArray();
        // LOD by distance, with lod1Range 20 and lod2Range 40: the crystal at 10 m shows c0, at 30
        // m c1, and at 50 m c2.
        Assert.Equal(new[] { "M/c0(Clone)", "M/c1(Clone)", "M/c2(Clone)" }, lods);
        // an additive shell: corners pushed out along their averaged normals, white
        Assert.Equal(0.5f + 0.05f / Mathf.Sqrt(3), MeshOf(s[0]).vertices.Max(v => v.x), 4);
        Assert.All(MeshOf(s[0]).colors, c => Assert.Equal(Color.white, c));
        Assert.Equal("KSP/Particles/Additive", s[0].GetComponent<MeshRenderer>().sharedMaterial.shader.name);

        // trimmed to 3: the farthest kept is the cut, and fades to nothing there
        Assert.Equal(0f, Block(s[2]).GetColor("_TintColor").b);
        float b0 = Block(s[0]).GetColor("_TintColor").b, b1 = Block(s[1]).GetColor("_TintColor").b;
        // The lower bound is the upper one scaled by 1 − pulse, which is 0.6.
        Assert.InRange(b0, 0.4f * 0.6f, 0.4f);
        Assert.NotEqual(b0, b1);
        // a crystal's shell shows its whole texture, whatever the arcs beside it show
        Assert.Equal(new Vector4(0, 0, 0, 0), Block(s[0]).GetVector("_MainTex_ST"));
        g.Run(0.3f);
        Assert.NotEqual(b0, Block(s[0]).GetColor("_TintColor").b);
    }

    [Fact]
    public void Arcs_flicker_through_the_atlas_and_flare_with_a_light_near_a_dropout()
    {
        string rods = "SCATTER\n{\nname = rod\nalignToTerrainNormal = false\ninstance = 0,0,0,1,0\ninstance = 60,0,0,1,0\n}";
        using Game g = new Game(Arcs + Scene(rods, "", "from = 0,0,400\nto = 0,0,20\narrive = 4"), Art).Flight().Run(2f);
        GameObject[] s = Slots(true);
        Assert.Equal(2, s.Length);
        // The pivot child sits at the configured pivot and its own child at minus that, so the
        // model stays in place while scaling happens about the pivot.
        Transform pivot = s[0].transform.GetChild(0);
        Assert.Equal(new Vector3(0, 2, 0), pivot.localPosition);
        Assert.Equal(new Vector3(0, -2, 0), pivot.GetChild(0).localPosition);
        var cells = new HashSet<Vector4>();
        for (int i = 0; i < 10; i++)
        {
            g.Run(0.1f);
            Vector4 st = Block(s[0]).GetVector("_MainTex_ST");
            // Each atlas offset is a multiple of a quarter inside the unit square, and over ten
            // samples at fps 10 the flicker must visit more than three cells.
            Assert.True(st.z % 0.25f == 0 && st.w % 0.25f == 0 && st.z < 1 && st.w < 1);
            cells.Add(st);
            Assert.InRange(pivot.localScale.x, 0.9f, 1.1f);
            Assert.InRange(Block(s[0]).GetColor("_TintColor").b, 0f, 0.5f * 0.4f);
        }
        Assert.True(cells.Count > 3);
        // No light exists yet, with the camera still far outside the 100 m interference radius.
        Assert.Null(Game.Find("arcLight"));

        // flown into the field: the drop-out's emitter is the nearer rod
        g.Run(2f);
        // dropoutsPerMinute is set so high that a drop-out begins once the camera is in range, and
        // its rod then flares with a light hung on its pivot.
        Light light = Game.Find("arcLight").GetComponent<Light>();
        Assert.True(light.enabled);
        Assert.Equal(15f, light.range);
        Assert.InRange(light.intensity, 3f * 0.4f, 3f);
        Assert.Same(pivot, light.transform.parent);
        Assert.InRange(Block(s[0]).GetColor("_TintColor").b, 0.5f * 2.5f * 0.75f, 0.5f * 2.5f);
        Assert.InRange(pivot.localScale.x, 1f, 1.2f);
        // The farther rod, 60 m out, keeps idling.
        Assert.InRange(Block(s[1]).GetColor("_TintColor").b, 0f, 0.5f * 0.4f);
    }

    [Fact]
    public void Glow_config_clamps_falls_back_skips_and_numbers_repeats()
    {
        // The block with enabled = False is skipped whole despite its trailing comment, and it
        // logs nothing.
        string cfg = Crystal + "NORLETRA_GLOW\n{\nenabled = False // not now\nGLOW_FEATURE\n{\nscatter = off\nmodel = M/c0\n}\n}\n" + @"
NORLETRA_GLOW
{
    GLOW_FEATURE
    {
        scatter = crystal
        model = M/c0
        opacity = 3
        range = -5
        fadeStart = 50
        maxCount = -2.5
    }
    GLOW_FEATURE
    {
        scatter = crystal
        model = M/c0
        modelLOD1 = M/c1
        opacity = -1
        range = 80
        fadeStart = 90
        maxCount = 4
    }
    GLOW_FEATURE
    {
        model = M/c0
    }
    GLOW_FEATURE
    {
        scatter = lost
        model = M/none
    }
}
";
        using Game g = new Game(cfg, Art).Flight();
        Dictionary<string, GlowFeature> f = Features();
        // The repeat of crystal that survives is numbered #2.
        Assert.Equal(new[] { "crystal", "crystal#2" }, f.Keys.OrderBy(k => k));
        GlowFeature second = f["crystal#2"];
        // Opacity −1 clamps to 0, fadeStart 90 is held to the range 80, and maxCount 4 stands.
        Assert.Equal((0f, 80f, 80f, 4), (second.opacity, second.range, second.fadeStart, second.maxCount));
        // A missing modelLOD2 falls back to the LOD1 mesh, while LOD0 keeps its own.
        Assert.Same(second.meshes[1], second.meshes[2]);
        Assert.NotSame(second.meshes[0], second.meshes[1]);
        Assert.Contains("skipping glow for crystal (no scatter/model)", g.Log);    // maxCount clamped to 0
        // A feature with no scatter logs an empty name, hence the double space. M/none has no art,
        // so lost is skipped too.
        Assert.Contains("skipping glow for  (no scatter/model)", g.Log);
        Assert.Contains("skipping glow for lost (no scatter/model)", g.Log);
        Assert.DoesNotContain("for off", g.Log);
    }

    [Fact]
    public void Glow_stands_upright_or_tilts_with_the_terrain()
    {
        // Two features with room for every instance: crystal follows the ground, while flat has
        // alignToTerrain = false.
        string two = Crystal.Replace("maxCount = 3", "maxCount = 9") + Crystal.Replace("scatter = crystal", "scatter = flat").Replace("maxCount = 3", "maxCount = 9")
            .Replace("opacity = 0.8", "opacity = 0.8\nalignToTerrain = false");
        string scatters = "SCATTER\n{\nname = crystal\nalignToTerrainNormal = true\ninstance = 5,0,0,1,90\n}\nSCATTER\n{\nname = flat\nalignToTerrainNormal = true\ninstance = -5,0,0,1,90\n}";
        using Game g = new Game(two + Scene(scatters, "slope = 20"), Art).Flight().Run(0.3f);
        Transform tilted = Slots().Single(o => o.transform.position.x > 0).transform, upright = Slots().Single(o => o.transform.position.x < 0).transform;
        // The expected normal is world up turned 20° about x, matching the quad's slope.
        Vector3 normal = Quaternion.Euler(20, 0, 0) * Vector3.up;
        Assert.True((tilted.localRotation * Vector3.up - normal).magnitude < 1e-4f);
        Assert.True((upright.localRotation * Vector3.up - Vector3.up).magnitude < 1e-4f);
        // the scatter's own rotation turns it about that up
        Assert.True((upright.localRotation * new Vector3(1, 0, 0) - new Vector3(0, 0, -1)).magnitude < 1e-4f);
        Assert.Contains("crystal: glow tilts with the ground", g.Log);
        // Only the feature that aligns reports its tilt.
        Assert.DoesNotContain("flat: glow", g.Log);
    }
}
