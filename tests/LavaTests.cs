/*
 * Checks the lava addon in flight. It places a pool and fall overlay on each lavaRock instance,
 * with a scrolling fall and a flickering emissive, and lights only the nearest lava lights.
 * Kerbals near the lava warm up and die, or die at once on contact, and craft heat up and explode,
 * unless settings turn that off. It also checks the DDS texture reader's formats, mip levels and
 * refusals, and the distance it measures to pools and falls. Each test builds a Game from the Lava
 * feature, optional NORLETRA_LAVA_SETTINGS and a scene of instances and vessels.
 */
using System.Linq;
using System.Reflection;
using PelreBex;
using UnityEngine;
using Xunit;

public class LavaTests
{
    // A pool round the scatter's origin, a fall beside it, two lights; a Kerbal, a craft.
    internal const string Lava = @"
NORLETRA_LAVA
{
    LAVA_FEATURE
    {
        scatter = lavaRock
        what = the lava
        poolsModel = M/pools
        fallsModel = M/falls
        heatRadius = 20
        unsafeDistance = 3
        POOL
        {
            level = 0
            p = -5,0,-5
            p = 5,0,-5
            p = 5,0,5
            p = -5,0,5
        }
        FALL
        {
            width = 2
            p = 10,8,0
            p = 10,0,0
        }
        LIGHT
        {
            pos = 0,1,0
            intensity = 2
        }
        LIGHT
        {
            pos = 10,4,0
        }
    }
}
";
    /// <summary>
    /// The two lava textures sit at the path the plug-in loads them from, and Game gives them a
    /// minimal DXT1 body.
    /// </summary>
    internal static readonly string[] Art = { "M/pools.mu", "M/falls.mu", "000_Norletra/PluginData/Aristoole/Scatters/arisLava.dds",
        "000_Norletra/PluginData/Aristoole/Scatters/arisLavaEmit.dds" };

    /// <summary>
    /// A 10-second flight at 0.05 s steps on a 400 m quad holding lavaRock instances, by default
    /// one at the origin, plus the given vessel nodes.
    /// </summary>
    internal static string Scene(string vessels, string instances = "instance = 0,0,0,1,0") => @"
FLIGHT_SCENE
{
    seconds = 10
    step = 0.05
    QUAD
    {
        width = 400
        SCATTER
        {
            name = lavaRock
            " + instances + @"
        }
    }
    " + vessels + @"
}
";

    /// <summary>
    /// An EVA Kerbal, active from the start, with maxTemp 800. Each test appends its position lines
    /// and the closing brace.
    /// </summary>
    const string Jeb = "VESSEL\n{\nname = Jeb\neva = true\nactiveFrom = 0\nmaxTemp = 800\n";

    [Fact]
    public void Overlay_follows_each_lava_instance_and_its_materials_flow()
    {
        using Game g = new Game(Lava + Scene("", "instance = 0,0,0,1,0\ninstance = 50,0,20,2,90"), Art);
        // Overwritten before Flight, so the main texture loads as DXT5 while the emissive keeps
        // the DXT1 that Game wrote.
        g.Write(Art[2], Game.Dds("DXT5", 8, 8));
        g.Flight().Run(0.5f);
        GameObject[] overlays = Game.All().Where(o => o.name == "NorletraLava_lavaRock").ToArray();
        Assert.Equal(2, overlays.Length);
        // An instance's fourth value is its scale and its fifth its rotation.
        GameObject big = overlays.Single(o => o.transform.localScale.x == 2f);
        Assert.Equal(new Vector3(50, 0, 20), big.transform.position);
        // The overlay hangs under the quad that holds its instance.
        Assert.Equal("quad0", big.transform.parent.gameObject.name);

        Material pool = big.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial;
        Material fall = big.transform.GetChild(1).GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(TextureFormat.DXT5, pool.GetTexture("_MainTex").format);
        Assert.Equal(TextureFormat.DXT1, pool.GetTexture("_Emissive").format);
        Assert.Same(pool.GetTexture("_MainTex"), fall.GetTexture("_MainTex"));
        Vector2 offset = fall.GetTextureOffset("_MainTex");
        Color glow = pool.GetColor("_EmissiveColor");
        g.Run(1f);
        // The fall's texture scrolls forward in y, and the pool's emissive flickers within 12 % of
        // 2.2.
        Assert.True(fall.GetTextureOffset("_MainTex").y > offset.y);
        Assert.NotEqual(glow.r, pool.GetColor("_EmissiveColor").r);
        Assert.InRange(pool.GetColor("_EmissiveColor").r, 2.2f * 0.88f, 2.2f * 1.12f);
    }

    [Fact]
    public void Only_the_nearest_lights_are_on_and_they_flicker()
    {
        string cfg = "NORLETRA_LAVA_SETTINGS\n{\nmaxLights = 3\nlightDistance = 100\n}\n" + Lava
            + Scene(Jeb + "from = 0,0,-40\n}", "instance = 0,0,0,1,0\ninstance = 0,0,-70,1,0\ninstance = 0,0,-150,1,0");
        using Game g = new Game(cfg, Art).Flight().Run(1f);
        // Three instances with two lights each make six, sorted by distance from a point half a
        // metre above Jeb's start.
        Light[] lights = Game.All().Where(o => o.name == "lavaLight").Select(o => o.GetComponent<Light>())
            .OrderBy(l => (l.transform.position - new Vector3(0, 0.5f, -40)).sqrMagnitude).ToArray();
        Assert.Equal(6, lights.Length);
        // maxLights 3 leaves only the three nearest lit.
        Assert.Equal(new[] { true, true, true, false, false, false }, lights.Select(l => l.enabled));
        float before = lights[0].intensity;
        g.Run(0.3f);
        Assert.NotEqual(before, lights[0].intensity);
        // Pool lights, at local height 1 with intensity 2, flicker within 20 %.
        Assert.All(lights.Where(l => l.transform.localPosition.y == 1f), l => Assert.InRange(l.intensity, 2f * 0.8f, 2f * 1.2f));
    }

    [Fact]
    public void A_Kerbal_warms_then_dies_of_the_heat_within_lethalSeconds()
    {
        using Game g = new Game(Lava + Scene(Jeb + "from = -25,0.5,0\nto = -7.5,0.5,0\narrive = 5\n}"), Art).Flight().Run(6f);
        Part jeb = Game.Vessel(g.scene, "Jeb").part;
        Assert.Contains("Heat: ", g.Log);
        Assert.Contains("LETHAL HEAT! ", g.Log);
        // By 6 s he has been warned but not killed; three more seconds at that spot kill him.
        Assert.DoesNotContain("killed", g.Log);
        g.Run(3f);
        Assert.Contains("Jeb was killed by the heat of the lava.", g.Log);
        Assert.True(jeb.exploded);
    }

    [Fact]
    public void A_Kerbal_who_falls_in_dies_at_once_and_none_dies_with_killKerbals_off()
    {
        // Half a metre below the pool level of 0 counts as contact.
        using (Game g = new Game(Lava + Scene(Jeb + "from = 0,-0.5,0\n}"), Art).Flight().Run(0.1f))
        {
            Assert.Contains("Jeb fell into the lava.", g.Log);
            Assert.True(Game.Vessel(g.scene, "Jeb").part.exploded);
        }
        // with killKerbals off, both the one in the lava and the one beside it live at 98 % of maxTemp
        string two = Jeb + "from = 0,-0.5,0\n}\n" + Jeb.Replace("Jeb", "Bill") + "from = -7,0.5,0\n}";
        using (Game g = new Game("NORLETRA_LAVA_SETTINGS\n{\nkillKerbals = false\n}\n" + Lava + Scene(two), Art).Flight().Run(5f))
            foreach (string name in new[] { "Jeb", "Bill" })
            {
                Part p = Game.Vessel(g.scene, name).part;
                Assert.False(p.exploded);
                Assert.InRange(p.temperature, 800 * 0.98, 800 * 0.999);
                Assert.DoesNotContain(name + " fell into", g.Log);
                Assert.DoesNotContain(name + " was killed", g.Log);
            }
    }

    /// <summary>
    /// A craft with maxTemp 1000; each test appends its position.
    /// </summary>
    const string Craft = "VESSEL\n{\nname = Rover\nmaxTemp = 1000\n";

    [Fact]
    public void Craft_over_lava_heat_up_and_explode_on_contact_unless_affectCraft_is_off()
    {
        // The Rover sits 0.2 m above the pool and the Hopper 12 m up.
        string scene = Scene(Craft + "from = 0,0.2,0\n}\n" + Craft.Replace("Rover", "Hopper") + "from = 0,12,0\n}");
        using (Game g = new Game(Lava + scene, Art).Flight().Run(4f))
        {
            Part hopper = Game.Vessel(g.scene, "Hopper").part, rover = Game.Vessel(g.scene, "Rover").part;
            // 12 m above the pool: w = 0.47, so it heats toward 290 + 550 x 0.22 K
            Assert.InRange(hopper.temperature, 300, 290 + 550 * 0.23);
            Assert.False(rover.exploded);
            // After 4 s the Rover is hot but intact; ten more seconds make it explode, while the
            // Hopper, heading for a lower temperature, never does.
            Assert.InRange(rover.temperature, 600, 999);
            g.Run(10f);
            Assert.True(rover.exploded);
            Assert.False(hopper.exploded);
        }
        using (Game g = new Game("NORLETRA_LAVA_SETTINGS\n{\naffectCraft = false\n}\n" + Lava + scene, Art).Flight().Run(4f))
            Assert.Equal(290, Game.Vessel(g.scene, "Rover").part.temperature);
    }

    [Fact]
    public void Textures_are_read_in_the_format_and_levels_of_the_file()
    {
        using Game g = new Game("");
        string[] names = { "dxt1", "dxt5", "bc7", "rgba", "bgra", "full", "partial" };
        byte[][] files = { Game.Dds("DXT1", 8, 8), Game.Dds("DXT5", 8, 8), Game.Dds("DX10", 8, 8, dxgi: 98), Game.Dds("", 2, 2, rMask: 0xFF),
            Game.Dds("", 2, 2, rMask: 0xFF0000), Game.Dds("DXT1", 8, 4, mips: 4), Game.Dds("DXT1", 8, 4, mips: 2) };
        for (int i = 0; i < names.Length; i++) g.Write(names[i] + ".dds", files[i]);
        // Loaded relative to the working directory, which Game set to GameData.
        Texture2D[] t = names.Select(n => LavaHazards.LoadTexture(n + ".dds")).ToArray();
        Assert.Equal(new[] { TextureFormat.DXT1, TextureFormat.DXT5, TextureFormat.BC7, TextureFormat.RGBA32, TextureFormat.BGRA32 },
            t.Take(5).Select(x => x.format));
        Assert.Equal(4, t[5].mipmapCount);
        // All four levels of an 8×4 DXT1 chain: 16 + 8 + 8 + 8 bytes.
        Assert.Equal(16 + 8 + 8 + 8, t[5].GetRawTextureData().Length);
        Assert.Equal(1, t[6].mipmapCount);
        // A header naming two of the four levels yields only the top one, 16 bytes.
        Assert.Equal(16, t[6].GetRawTextureData().Length);
    }

    [Fact]
    public void Bad_textures_are_refused_with_the_reason()
    {
        using Game g = new Game("");
        // Two hundred zero bytes lack the DDS signature.
        g.Write("png.dds", new byte[200]);
        g.Write("r16.dds", Game.Dds("DX10", 4, 4, dxgi: 56));
        g.Write("a8.dds", Game.Dds("ATI1", 4, 4));
        // One byte short of the data its header promises.
        g.Write("short.dds", Game.Dds("DXT5", 8, 8, cut: 1));
        foreach (string n in new[] { "png", "r16", "a8", "short", "missing" })
            Assert.Null(LavaHazards.LoadTexture(n + ".dds"));
        Assert.Contains("png.dds: not a DDS file", g.Log);
        Assert.Contains("r16.dds: unsupported DXGI format 56", g.Log);
        Assert.Contains("a8.dds: unsupported pixel format 'ATI1'", g.Log);
        Assert.Contains("short.dds: file is truncated", g.Log);
        Assert.Contains("texture not found: missing.dds", g.Log);
    }

    [Fact]
    public void Heat_distance_is_measured_to_pools_and_falls()
    {
        using Game g = new Game(Lava + Scene("", "instance = 100,0,0,2,0"), Art).Flight().Run(0.1f);
        LavaHazards lava = g.loader.Addons.OfType<LavaHazards>().Single();
        // Calls the private LavaDistance through reflection. Its second, out argument receives the
        // feature found, and NaN here means none was found.
        float D(float x, float y, float z)
        {
            object[] args = { new Vector3(x, y, z), null };
            float d = (float)typeof(LavaHazards).GetMethod("LavaDistance", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lava, args);
            return args[1] == null ? float.NaN : d;
        }
        // scale 2: local metres count double
        Assert.Equal(3f, D(100, 3, 0), 3);         // over the pool: height above its level
        Assert.Equal(-2f, D(104, -2, 4), 3);       // under its level: negative, contact
        Assert.Equal(5f, D(100, 0, 15), 3);        // past an edge, at its level: 2.5 m local
        Assert.Equal(5f, D(100, 3, 14), 3);        // past an edge and above it: 3-4-5 local
        Assert.Equal(-2f, D(120, 8, 0), 3);        // on the fall's centre line: half its width inside
        Assert.Equal(2f, D(124, 8, 0), 3);         // beside the fall
        Assert.True(float.IsNaN(D(180, 0, 0)));    // beyond boundRadius + heatRadius: no feature
    }
}
