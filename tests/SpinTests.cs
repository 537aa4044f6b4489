/*
 * Checks, through a simulated flight, that a spin feature turns each instance of its named scatter
 * into a placed, scaled object holding one tilted, spinning layer per ring whose model loads. Each
 * test builds a Game from the Rings config plus a scene, runs it for a while and then inspects
 * scene objects, materials and the log. Run calls add up, so later checks see the total elapsed
 * time. Layer's pivot-then-mesh path is assumed by every renderer check.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SpinTests
{
    /// <summary>
    /// Seven rings, of which M/gone is not in Art, so six layers are expected. Rings 1 and 3 differ
    /// only in center and tilt, ring 4 only in opacity, and ring 4 has no speed.
    /// </summary>
    const string Rings = @"
NORLETRA_SPIN
{
    SPIN_FEATURE
    {
        scatter = ringRock
        texture = T/dust.dds
        brightness = 2
        showWithin = 50
        RING
        {
            model = M/inner
            center = 0,3,0
            tilt = 30,0,0
            speed = 10
            shader = additive
            opacity = 0.5
            color = 1,0.5,0.25
        }
        RING
        {
            model = M/outer
            texture = T/rock.dds
            center = 0,2,0
            tilt = 0,0,0
            speed = -20
            shader = translucent // glassy
        }
        RING
        {
            model = M/inner
            center = 0,4,0
            tilt = 0,0,45
            speed = 5
            shader = additive
            opacity = 0.5
            color = 1,0.5,0.25
        }
        RING
        {
            model = M/inner
            center = 0,1,0
            tilt = 0,0,0
            shader = additive
            opacity = 0.4
            color = 1,0.5,0.25
        }
        RING
        {
            model = M/outer
            center = 0,1,0
            tilt = 0,0,0
            shader = cutout
        }
        RING
        {
            model = M/outer
            center = 0,1,0
            tilt = 0,0,0
            shader = glitter
        }
        RING
        {
            model = M/gone
            center = 0,1,0
            tilt = 0,0,0
        }
    }
}
";
    /// <summary>
    /// Only these models and textures can load, which is what makes M/gone fail.
    /// </summary>
    static readonly string[] Art = { "M/inner.mu", "M/outer.mu", "T/dust.dds", "T/rock.dds" };

    /// <summary>
    /// The two instances differ in position, scale (1 and 2) and rotation (0 and 90), so the test
    /// can tell them apart. The vessel reaches z 210 at 4 s, far beyond showWithin 50 from both
    /// instances.
    /// </summary>
    static string Scene(string extra = "") => @"
FLIGHT_SCENE
{
    seconds = 10
    step = 0.05
    QUAD
    {
        SCATTER
        {
            name = ringRock
            instance = 0,0,0,1,0
            instance = 20,0,0,2,90
        }
    }
    VESSEL
    {
        name = Val
        eva = true
        activeFrom = 0
        from = 0,0,10
        to = 0,0,210
        arrive = 4
    }
}
" + extra;

    /// <summary>
    /// Child i is ring i's pivot, placed at center and turned by tilt, and its first child carries
    /// the spinning mesh.
    /// </summary>
    static MeshRenderer Layer(GameObject spin, int i) => spin.transform.GetChild(i).GetChild(0).GetComponent<MeshRenderer>();

    [Fact]
    public void Each_ring_instance_gets_spinning_tilted_layers_shown_only_near_the_camera()
    {
        // the scatter is lava too, but gets rings only
        string lava = "NORLETRA_LAVA\n{\nLAVA_FEATURE\n{\nscatter = ringRock\nPOOL\n{\np = 0,0,0\np = 1,0,0\np = 0,0,1\n}\n}\n}\n";
        using Game g = new Game(Rings + lava + Scene(), Art).Flight().Run(0.5f);
        GameObject[] spins = Game.All().Where(o => o.name == "NorletraSpin_ringRock").ToArray();
        Assert.Equal(2, spins.Length);
        Assert.Null(Game.Find("NorletraLava_ringRock"));
        // The scale-2 instance is the one placed at 20,0,0 and turned 90 degrees.
        GameObject big = spins.Single(s => s.transform.localScale.x == 2f);
        Assert.Equal(new Vector3(20, 0, 0), big.transform.position);
        Assert.Equal(90f, big.transform.localRotation.eulerAngles.y, 3);
        // Six rather than seven, because the ring with the missing model is dropped.
        Assert.Equal(6, big.transform.childCount);
        Assert.All(Enumerable.Range(0, 6), i => Assert.True(Layer(big, i).enabled));

        Transform tilt = big.transform.GetChild(0), debris = tilt.GetChild(0);
        Assert.Equal(new Vector3(0, 3, 0), tilt.localPosition);
        Assert.Equal(30f, tilt.localRotation.eulerAngles.x, 3);
        Transform back = big.transform.GetChild(1).GetChild(0);
        float before = debris.localRotation.eulerAngles.y, backBefore = back.localRotation.eulerAngles.y;
        // After one more second each layer has turned by its speed about local y: 10 and -20
        // degrees.
        g.Run(1f);
        Assert.Equal(10f, debris.localRotation.eulerAngles.y - before, 2);
        Assert.Equal(-20f, back.localRotation.eulerAngles.y - backBefore, 2);

        Material add = Layer(big, 0).sharedMaterial, glass = Layer(big, 1).sharedMaterial;
        Assert.Equal("KSP/Particles/Additive", add.shader.name);
        Assert.Equal("KSP/Alpha/Translucent", glass.shader.name);
        Assert.NotSame(add.GetTexture("_MainTex"), glass.GetTexture("_MainTex"));
        // Colour 1,0.5,0.25 times brightness 2 gives 2,1,0.5, and opacity 0.5 becomes alpha. The
        // translucent ring has no colour or opacity, so white times 2 with alpha 1.
        Assert.Equal(new Color(2, 1, 0.5f, 0.5f), add.GetColor("_Color"));
        Assert.Equal(new Color(2, 2, 2, 1), glass.GetColor("_Color"));
        // The additive layer gets its own copy of the mesh with all vertex colours white, while
        // the translucent layer keeps the loaded mesh.
        Mesh white = Layer(big, 0).GetComponent<MeshFilter>().sharedMesh;
        Assert.NotSame(GameDatabase.Instance.GetModel("M/inner").GetComponent<MeshFilter>().sharedMesh, white);
        Assert.All(white.colors, c => Assert.Equal(Color.white, c));
        Assert.Same(GameDatabase.Instance.GetModel("M/outer").GetComponent<MeshFilter>().sharedMesh, Layer(big, 1).GetComponent<MeshFilter>().sharedMesh);

        // At 4.5 s the vessel is beyond showWithin, so every layer of both instances is hidden,
        // and the material survives the hiding.
        g.Run(3f);
        Assert.All(spins, s => Assert.All(Enumerable.Range(0, 6), i => Assert.False(Layer(s, i).enabled)));
        Assert.Same(add, Layer(big, 0).sharedMaterial);
    }

    [Fact]
    public void Layers_share_a_material_only_with_the_same_settings_and_unknown_shaders_are_diffuse()
    {
        // a second feature, brighter, on another scatter
        string other = Rings.Replace("scatter = ringRock", "scatter = ringRock2").Replace("brightness = 2", "brightness = 3");
        using Game g = new Game(Rings + other + Scene().Replace("name = ringRock", "name = ringRock2\ninstance = 0,0,5,1,0\n}\nSCATTER\n{\nname = ringRock"), Art)
            .Flight().Run(0.2f);
        GameObject a = Game.Find("NorletraSpin_ringRock"), b = Game.Find("NorletraSpin_ringRock2");
        Assert.Same(Layer(a, 0).sharedMaterial, Layer(a, 2).sharedMaterial);       // same texture, shader, opacity, colour
        Assert.NotSame(Layer(a, 0).sharedMaterial, Layer(a, 3).sharedMaterial);    // other opacity
        Assert.NotSame(Layer(a, 0).sharedMaterial, Layer(b, 0).sharedMaterial);    // other brightness
        Assert.Equal("KSP/Alpha/Cutoff", Layer(a, 4).sharedMaterial.shader.name);
        // glitter is not a known shader, so the diffuse one is used.
        Assert.Equal("KSP/Diffuse", Layer(a, 5).sharedMaterial.shader.name);
        Assert.Contains("model not found: M/gone", g.Log);
        // The count is six because M/gone was skipped.
        Assert.Contains("spinning rings for ringRock: 6", g.Log);
    }
}
