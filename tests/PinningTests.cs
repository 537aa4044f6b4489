/*
 * Checks the pinned-scatter addon against Parallax: scatters named in NORLETRA_PINNED_SCATTERS
 * become eligible only on quads at the body's maximum level, while other scatters are unaffected.
 * With no names given, nothing is patched. The Mun scene has a level-6 and a level-5 quad, each
 * with pebbles and shrubs, and Answers reports, after the main-menu addons start, whether each
 * scatter is eligible on each quad.
 */
using System.Linq;
using Parallax;
using Xunit;

public class PinningTests
{
    const string Scene = @"
FLIGHT_SCENE
{
    body = Mun
    maxLevel = 6
    subdivisionThresholds = 9000,4000,2000,1000,500,250
    QUAD
    {
        subdivision = 6
        SCATTER
        {
            name = pebbles
        }
        SCATTER
        {
            name = shrubs
        }
    }
    QUAD
    {
        center = 1000,0,0
        subdivision = 5
        SCATTER
        {
            name = pebbles
        }
        SCATTER
        {
            name = shrubs
        }
    }
}
";
    // Parallax's answer for each scatter on each quad, as it asks before scattering
    static string Answers(Game g) => string.Join(" ", g.scene.quadData.Select(q =>
        q.quad.subdivision + CollisionManager.collideableScatters[q.data.collideableScattersIndex].scatterName[0].ToString()
        + "=" + q.data.scatterSystemQuad.ScatterEligible(CollisionManager.collideableScatters[q.data.collideableScattersIndex])));

    /// <summary>
    /// Builds the scene, then starts the main-menu addons, which apply the pinning.
    /// </summary>
    static Game MainMenu(string cfg)
    {
        Game g = new Game(cfg + Scene);
        g.loader.StartAddons(KSPAddon.Startup.MainMenu);
        return g;
    }

    [Fact]
    public void Pinned_scatters_go_only_on_max_level_quads()
    {
        using Game g = MainMenu("NORLETRA_PINNED_SCATTERS\n{\nscatter = pebbles\n}\n");
        Assert.Equal("6p=True 6s=True 5p=False 5s=True", Answers(g));
        // Asking a second time gives the same answers.
        Assert.Equal("6p=True 6s=True 5p=False 5s=True", Answers(g));
        // The summary is logged only once, and its 250 m matches the last subdivision threshold.
        Assert.Equal(1, g.Count("Mun: maxLevel 6, max-level terrain (and pinned scatters) appear within roughly 250 m of the camera"));
        Assert.Contains("max-level terrain only for: pebbles", g.Log);
        // a once addon: not started again in this run
        g.loader.EndScene();
        g.loader.StartAddons(KSPAddon.Startup.MainMenu);
        // Ending the scene and starting the main menu again starts no addons.
        Assert.Empty(g.loader.Addons);
    }

    [Fact]
    public void Names_lose_their_comments_no_names_patch_nothing_and_false_stays_false()
    {
        using (Game g = new Game("NORLETRA_PINNED_SCATTERS\n{\n}\n" + Scene))
        {
            // Added after loading but before the addons start; the comment and surrounding spaces
            // are dropped, which leaves shrubs.
            GameDatabase.Instance.GetConfigNodes("NORLETRA_PINNED_SCATTERS")[0].AddValue("scatter", " shrubs // tall ones");
            g.loader.StartAddons(KSPAddon.Startup.MainMenu);
            Assert.Equal("6p=True 6s=True 5p=True 5s=False", Answers(g));
            // a hidden quad is never eligible, pinned or not
            g.scene.quadData[0].quad.gameObject.SetActive(false);
            Assert.Equal("6p=False 6s=False 5p=True 5s=False", Answers(g));
        }
        using (Game g = MainMenu("NORLETRA_PINNED_SCATTERS\n{\nscatter = // none yet\n}\n"))
        {
            Assert.Equal("6p=True 6s=True 5p=True 5s=True", Answers(g));
            Assert.DoesNotContain("[pinning]", g.Log);
            // GetPatchInfo gives null for a method never patched, so an empty array stands in and
            // the test asserts no postfix either way.
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(typeof(ScatterSystemQuadData).GetMethod("ScatterEligible"))?.Postfixes.ToArray() ?? new HarmonyLib.Patch[0]);
        }
    }
}
