using System.Linq;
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
    internal static readonly string[] Art = { "M/pools.mu", "M/falls.mu", "000_Norletra/PluginData/Aristoole/Scatters/arisLava.dds",
        "000_Norletra/PluginData/Aristoole/Scatters/arisLavaEmit.dds" };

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

    [Fact]
    public void Overlay_follows_each_lava_instance()
    {
        using Game g = new Game(Lava + Scene("", "instance = 0,0,0,1,0\ninstance = 50,0,20,2,90"), Art).Flight().Run(0.5f);
        GameObject[] overlays = Game.All().Where(o => o.name == "NorletraLava_lavaRock").ToArray();
        Assert.Equal(2, overlays.Length);
        GameObject big = overlays.Single(o => o.transform.localScale.x == 2f);
        Assert.Equal(new Vector3(50, 0, 20), big.transform.position);
        Assert.Equal("quad0", big.transform.parent.gameObject.name);
        Assert.Contains("lava feature lavaRock: 1 pools, 1 falls, glow meshes ok", g.Log);
    }
}
