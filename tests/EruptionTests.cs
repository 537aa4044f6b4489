/*
 * Tests scheduled vent eruptions. Config under NORLETRA_ERUPTIONS is read and clamped, and each
 * vent gets an id that lasts and a schedule per time slot of ramp up, hold and ramp down. In
 * flight the nearest vents get plume objects whose three particle systems emit at rates scaled by
 * the vent's height and strength. Vents and Scene build the config text, and PS and Rate read a
 * plume's child systems. The private Strength, VentId and features are reached by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelreBex;
using UnityEngine;
using Xunit;

public class EruptionTests
{
    // g = 9.80665 and 20 m plumes: v0 = 19.8 m/s, one particle life 4.04 s
    static string Vents(string extra = "") => @"
NORLETRA_ERUPTIONS
{
    maxWarp = 10
    " + extra + @"
    ERUPTION
    {
        scatter = vent
        vent = 0,0,0,1
        vent = 4,0,0,0.5
        height = 20
        interval = 30
        chance = 1
        duration = 4
        durationJitter = 0
        rampUp = 2
        rampDown = 2
        steamRate = 40
        dustRate = 20
        steamColor = 0.8,0.9,1,0.5
        idleRate = 0.5
        idleRange = 30
    }
}
";
    /// <summary>
    /// Four instances of the vent scatter, 200 m apart, each carry the config's two vents: one at
    /// the instance with a fourth value of 1, and one 4 m along x with 0.5, which the tests treat
    /// as half height. The camera vessel sits 20 m behind the first.
    /// </summary>
    static string Scene(string warp = "") => @"
FLIGHT_SCENE
{
    seconds = 60
    step = 0.05
    gravity = 1
    sun = 1000000000,0,0
    " + warp + @"
    QUAD
    {
        SCATTER
        {
            name = vent
            instance = 0,0,0,1,0
            instance = 200,0,0,1,0
            instance = 400,0,0,1,0
            instance = 600,0,0,1,0
        }
    }
    VESSEL
    {
        name = Cam
        activeFrom = 0
        from = 0,0,-20
    }
}
";
    static readonly string[] Art = { "000_Norletra/PluginData/Dorrozo/Scatters/whPlume.dds" };

    /// <summary>
    /// Finds the one child of the plume with that name; Single throws if there is none or more than
    /// one.
    /// </summary>
    static ParticleSystem PS(GameObject plume, string name) =>
        Enumerable.Range(0, plume.transform.childCount).Select(i => plume.transform.GetChild(i)).Single(t => t.gameObject.name == name).GetComponent<ParticleSystem>();
    /// <summary>
    /// With the stub's MinMaxCurve, constant is constantMax, so this is the emission rate last set.
    /// </summary>
    static float Rate(GameObject plume, string name) => PS(plume, name).emission.rateOverTime.constant;
    static GameObject[] Plumes() => Game.All().Where(o => o.name == "NorletraEruption").ToArray();

    [Fact]
    public void Vents_erupt_on_their_clocks_and_plumes_grow_fade_and_go()
    {
        using Game g = new Game(Vents() + Scene("WARP\n{\nfrom = 50\nto = 55\nrate = 20\n}"), Art).Flight();
        var rates = new Dictionary<GameObject, List<float>>();
        bool idle = false, removed = false;
        for (int i = 0; i < 200; i++)
        {
            g.Run(0.25f);
            GameObject[] p = Plumes();
            // At most six plumes emit at once, though the scene holds eight vents.
            Assert.InRange(p.Count(o => Rate(o, "vapour") + Rate(o, "wisps") > 0), 0, 6);
            foreach (GameObject o in p)
            {
                if (!rates.ContainsKey(o)) rates[o] = new List<float>();
                rates[o].Add(Rate(o, "vapour"));
                // An idle plume shows only wisps at the idleRate of 0.5.
                idle |= Rate(o, "vapour") == 0 && Rate(o, "wisps") == 0.5f;
                // a 20 m plume emits at a tenth of the 200 m rates, flickering between 0.6 and 1
                Assert.InRange(Rate(o, "vapour"), 0, 40 * 0.1f);
                // Dust always runs at half the steam, just as dustRate 20 is half of steamRate 40.
                Assert.Equal(Rate(o, "vapour") / 2, Rate(o, "particulate"), 4);
            }
            // A destroyed plume compares equal to null through Unity's object equality, so this
            // notes that some plume was removed.
            removed |= rates.Keys.Any(o => o == null);
            // The warp from 50 to 55 s at rate 20 exceeds maxWarp 10, so every system must be
            // silent inside this window.
            if (g.scene.time > 50.6f && g.scene.time < 55)
                Assert.All(p, o => Assert.Equal(0f, Rate(o, "vapour") + Rate(o, "particulate") + Rate(o, "wisps")));
        }
        Assert.True(idle);
        Assert.True(removed);
        // some plume rose to its peak and faded out again
        Assert.Contains(rates.Values, r => r.Max() > 40 * 0.1f * 0.6f && r.IndexOf(r.Max()) > 0 && r[0] < r.Max() && r.Skip(r.IndexOf(r.Max())).Contains(0f));
        GameObject any = rates.Keys.First(o => o != null);
        // Child order is fixed: vapour, particulate, wisps.
        Assert.Equal(new[] { "vapour", "particulate", "wisps" }, Enumerable.Range(0, 3).Select(i => any.transform.GetChild(i).gameObject.name));
        Assert.Equal("KSP/Particles/Alpha Blended", any.transform.GetChild(0).GetComponent<ParticleSystemRenderer>().sharedMaterial.shader.name);
        // the sun on the horizon: a tenth of the light
        Color lit = PS(any, "vapour").main.startColor.color;
        // Only the rgb of steamColor is scaled by 0.1, so 0.8, 0.9 and 1 become 0.08, 0.09 and
        // 0.1, while the alpha of 0.5 stays.
        Assert.Equal((0.08f, 0.09f, 0.1f, 0.5f), ((float)System.Math.Round(lit.r, 4), (float)System.Math.Round(lit.g, 4), (float)System.Math.Round(lit.b, 4), lit.a));
    }

    [Fact]
    public void Test_mode_keeps_every_vent_erupting_from_a_full_plume_at_the_nearest_maxActive()
    {
        using Game g = new Game(Vents("testMode = true // show me") + Scene(), Art).Flight().Run(1f);
        GameObject[] p = Plumes();
        // Every vent erupts in test mode, but only the six nearest the camera, on the instances at
        // 0, 200 and 400, get plumes.
        Assert.Equal(6, p.Length);
        Assert.All(p, o => Assert.True(o.transform.position.x < 600));
        // The lower bound is 0.6 flicker x 40 x 0.05 for a half-height vent, which is 1.2; the
        // upper bound is 4 for a full vent.
        Assert.All(p, o => Assert.InRange(Rate(o, "vapour"), 0.6f * 40 * 0.05f, 40 * 0.1f));
        // joined mid-plume: pre-simulated one particle life, then playing
        Assert.All(p, o => Assert.Equal(2 * Mathf.Sqrt(2 * 9.80665f * 20) / 9.80665f * (o.transform.localPosition.x % 200 == 0 ? 1 : Mathf.Sqrt(0.5f)), PS(o, "vapour").time, 3));
        Assert.All(p, o => Assert.True(PS(o, "vapour").isPlaying));
        Assert.Contains("(TEST MODE: always erupting)", g.Log);
    }

    static readonly MethodInfo strength = typeof(CryoEruptions).GetMethod("Strength", BindingFlags.Static | BindingFlags.NonPublic);
    static float Strength(EruptionFeature f, long id, double ut, out float elapsed, out bool active)
    {
        // The arguments are the feature, the vent id, the time ut, a 4 s particle life, and the
        // two out slots that Invoke fills with elapsed and active.
        object[] a = { f, id, ut, 4f, 0f, false };
        float s = (float)strength.Invoke(null, a);
        elapsed = (float)a[4];
        active = (bool)a[5];
        return s;
    }

    [Fact]
    public void The_schedule_ramps_up_holds_ramps_down_and_keeps_one_life_of_tail()
    {
        using Game g = new Game("");
        // Each eruption is active for 10 s up, 20 s hold and 15 s down, 45 s in all, in slots of
        // 100 s.
        EruptionFeature f = new EruptionFeature { interval = 100, chance = 1, duration = 20, durationJitter = 0, rampUp = 10, rampDown = 15 };
        var seen = new List<(double ut, float s, float e)>();
        for (double ut = 0; ut < 300; ut += 0.5)
        {
            float s = Strength(f, 42, ut, out float e, out bool active);
            // Strength is repeatable: the same arguments always give the same value.
            Assert.Equal(s, Strength(f, 42, ut, out _, out _));
            if (!active) { Assert.Equal(0f, s); continue; }
            seen.Add((ut, s, e));
            // For example, e = 37.5 falls in the ramp down and gives 1 - 7.5/15 = 0.5. Past 45 s
            // the vent is still active but at 0 for the 4 s tail.
            float want = e < 10 ? e / 10 : e < 30 ? 1 : e < 45 ? 1 - (e - 30) / 15 : 0;
            Assert.Equal(want, s, 4);
            Assert.InRange(e, 0, 45 + 4);
        }
        // once a slot, each time for the whole 45 s and one 4 s particle life
        Assert.Equal(3 * (49 / 0.5), seen.Count, 6);
        // The start within a slot moves from slot to slot, so the first and last starts differ
        // modulo 100.
        Assert.NotEqual(seen.First(x => x.e < 0.5f).ut % 100, seen.Last(x => x.e < 0.5f).ut % 100);

        // with chance 0.3, three slots in ten erupt: 300 ids over ten slots, counted at their starts
        f.chance = 0.3f;
        int starts = 0;
        for (int id = 0; id < 300; id++)
            for (double ut = 1000; ut < 2000; ut += 1)
                if (Strength(f, id, ut, out float e, out bool a) > 0 && e < 1) starts++;
        // Each start is counted once, in the 1 s sample where elapsed is under 1. 300 ids x 10
        // slots of 100 s x 0.3 gives about 900.
        Assert.InRange(starts, 900 - 100, 900 + 100);
    }

    [Fact]
    public void Vent_ids_hold_across_rebuilds_and_differ_between_scatters()
    {
        using Game g = new Game("");
        MethodInfo ventId = typeof(CryoEruptions).GetMethod("VentId", BindingFlags.Static | BindingFlags.NonPublic);
        GameObject sphere = new GameObject("sphere");
        // The sphere is the root, so an id must follow a vent's place relative to the sphere, not
        // to its quad.
        sphere.transform.localPosition = new Vector3(0, -1000, 0);
        long Id(Vector3 quadAt, Vector3 local, string scatter)
        {
            GameObject quad = new GameObject("quad");
            quad.transform.SetParent(sphere.transform, false);
            quad.transform.localPosition = quadAt;
            GlowQuad q = new GlowQuad { quad = quad.transform, root = sphere.transform, pos = new[] { local } };
            return (long)ventId.Invoke(null, new object[] { q, 0, new EruptionFeature { scatter = scatter } });
        }
        long a = Id(new Vector3(0, 1000, 0), new Vector3(12, 0, 12), "vent");
        // A shift of a few tenths of a metre keeps the same id.
        Assert.Equal(a, Id(new Vector3(0, 1000, 0), new Vector3(12.3f, 0.2f, 11.8f), "vent"));
        // Moving the quad by (5,0,5) and the vent back by as much puts the vent at the same place
        // on the sphere, so the id holds.
        Assert.Equal(a, Id(new Vector3(5, 1000, 5), new Vector3(7, 0, 7), "vent"));
        // A different scatter name gives a different id, and so does a vent 8 m away in the next
        // line.
        Assert.NotEqual(a, Id(new Vector3(0, 1000, 0), new Vector3(12, 0, 12), "geyser"));
        Assert.NotEqual(a, Id(new Vector3(0, 1000, 0), new Vector3(20, 0, 12), "vent"));
    }

    [Fact]
    public void Eruption_config_is_clamped_and_its_colours_read()
    {
        string cfg = Vents() + @"
NORLETRA_ERUPTIONS
{
    enabled = false
    ERUPTION
    {
        scatter = never
    }
}
NORLETRA_ERUPTIONS
{
    ERUPTION
    {
        scatter = wild
        height = 1
        interval = 5
        chance = 2
        duration = 0
        rampUp = 0
        coneAngle = 90
        maxParticles = 10
        steamColor = 1,0.5,0.25
        dustColor = 0.1,0.2,0.3,0.4
        idleColor = blue
    }
    ERUPTION
    {
        vent = 1,2,3
    }
}
";
        using Game g = new Game(cfg, Art).Flight();
        // features is private, so it is read by reflection. The disabled root's never scatter and
        // the ERUPTION without a scatter leave no entry.
        var features = (Dictionary<string, EruptionFeature>)typeof(CryoEruptions).GetField("features", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.Equal(new[] { "vent", "wild" }, features.Keys.OrderBy(k => k));
        EruptionFeature w = features["wild"];
        // Each value is clamped: height 1 to 5, interval 5 to 30, chance 2 to 1, duration 0 to 1,
        // rampUp 0 to 0.5, coneAngle 90 to 60 and maxParticles 10 to 50.
        Assert.Equal((5f, 30f, 1f, 1f, 0.5f, 60f, 50), (w.height, w.interval, w.chance, w.duration, w.rampUp, w.coneAngle, w.maxParticles));
        // A colour given with three numbers gets an alpha of 0.55.
        Assert.Equal(new Color(1, 0.5f, 0.25f, 0.55f), w.steamColor);
        Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), w.dustColor);
        // A colour that fails to parse keeps the default, and the problem is logged.
        Assert.Equal(new EruptionFeature().idleColor, w.idleColor);
        Assert.Contains("bad colour 'blue' for idleColor", g.Log);
        // With no vent lines, wild has one vent at its origin with a fourth value of 1.
        Assert.Equal(new Vector4(0, 0, 0, 1), w.vents.Single());
        Assert.Equal(2, features["vent"].vents.Count);
    }

    [Fact]
    public void Dust_is_capped_at_a_third_of_the_steam()
    {
        using Game g = new Game(Vents("testMode = true") + Scene(), Art).Flight().Run(1f);
        GameObject p = Plumes().First();
        // Steam keeps 1500 particles, while dust is capped at 500, a third of that.
        Assert.Equal(1500, PS(p, "vapour").main.maxParticles);
        Assert.Equal(500, PS(p, "particulate").main.maxParticles);
    }
}
