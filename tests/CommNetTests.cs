/*
 * Runs short flight scenes with one interference config and checks several results: the signal
 * modifier each vessel gets, the notices the active vessel logs, dropouts that stop transmitters,
 * and how the config is clamped. Each test builds its config text from Field, Scene and Vessel. It
 * advances simulated seconds with Run, moves vessels with MoveTo and reads results through Signal,
 * g.Count and g.Log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelreBex;
using UnityEngine;
using Xunit;

public class CommNetTests
{
    /// <summary>
    /// The extra lines go inside INTERFERENCE. The default turns dropouts off, so only the loss of
    /// signal is tested.
    /// </summary>
    static string Field(string extra = "dropoutsPerMinute = 0") => @"
NORLETRA_COMMNET
{
    INTERFERENCE
    {
        scatter = rod
        radius = 200
        strength = 0.8
        what = the arcs
        " + extra + @"
    }
}
";
    /// <summary>
    /// By default two rods sit 300 m apart on the x axis, so a point between them can lie within
    /// the 200 m radius of both.
    /// </summary>
    static string Scene(string vessels, string rods = "instance = 0,0,0,1,0\ninstance = 300,0,0,1,0") => @"
FLIGHT_SCENE
{
    seconds = 10
    step = 0.05
    QUAD
    {
        width = 1000
        SCATTER
        {
            name = rod
            " + rods + @"
        }
    }
    " + vessels + @"
}
";
    static string Vessel(string name, string at, string more = "") => "VESSEL\n{\nname = " + name + "\nfrom = " + at + "\n" + more + "\n}\n";
    static double Signal(Game g, string name) => Game.Vessel(g.scene, name).vessel.GetComponent<CommNet.CommNetVessel>().GetSignalStrengthModifier();
    /// <summary>
    /// Sets from and to to the same point, so the vessel sits at x on the axis.
    /// </summary>
    static void MoveTo(Game g, string name, float x) => Game.Vessel(g.scene, name).from = Game.Vessel(g.scene, name).to = new Vector3(x, 0, 0);

    [Fact]
    public void Signal_weakens_by_the_strongest_emitter_in_reach()
    {
        string vessels = Vessel("Near", "100,0,0", "activeFrom = 0") + Vessel("Between", "150,0,0") + Vessel("Far", "500,0,0");
        using Game g = new Game(Field() + Scene(vessels)).Flight().Run(1f);
        // 100 m of 200 from one rod, and 200 m (the edge) from the other: 0.8 x 0.5^1.5
        Assert.Equal(1 - 0.8 * System.Math.Pow(0.5, 1.5), Signal(g, "Near"), 4);
        // 150 m from both: the stronger alone, not their sum
        Assert.Equal(1 - 0.8 * System.Math.Pow(0.25, 1.5), Signal(g, "Between"), 4);
        // Far is 200 m from the rod at 300, on the edge of its reach, so its signal is untouched.
        Assert.Equal(1.0, Signal(g, "Far"));
        // Only the active vessel, Near, raises a notice, and only once in the run, though Between
        // also loses signal.
        Assert.Equal(1, g.Count("CommNet: the arcs (signal -28%)"));
        Assert.Equal(1, g.Count("CommNet: "));
        Assert.Contains("patched CommNet signal + transmitter", g.Log);
    }

    [Fact]
    public void The_notice_comes_again_only_after_the_level_falls_below_2_percent()
    {
        using Game g = new Game(Field() + Scene(Vessel("Val", "100,0,0", "activeFrom = 0"), "instance = 0,0,0,1,0")).Flight().Run(1f);
        foreach (float x in new[] { 175f, 100f })      // 3.5 %: still warned
        {
            MoveTo(g, "Val", x);
            g.Run(1f);
        }
        Assert.Equal(1, g.Count("CommNet: the arcs"));
        // At 190 m the level is 0.8 x (10/200)^1.5, about 0.009. That is below 2 %, so the next
        // return to 100 m warns again with the same -28%.
        foreach (float x in new[] { 190f, 100f })      // 0.9 %: re-armed
        {
            MoveTo(g, "Val", x);
            g.Run(1f);
        }
        Assert.Equal(2, g.Count("CommNet: the arcs (signal -28%)"));
    }

    [Fact]
    public void A_dropout_cuts_the_signal_and_stops_busy_transmitters()
    {
        // Only Relay is active. Rover at 250 m is 50 m from the rod at 300, while Relay and Probe
        // start outside both radii.
        string vessels = Vessel("Relay", "700,0,0", "activeFrom = 0\ntransmitter = busy") + Vessel("Rover", "250,0,0", "transmitter = busy") + Vessel("Probe", "600,0,0", "transmitter = busy");
        using Game g = new Game(Field("dropoutsPerMinute = 1000000\ndropoutMin = 2\ndropoutMax = 3") + Scene(vessels)).Flight().Run(6.5f);
        // While Relay stays outside the field for 6.5 s, the active vessel gets no interruption
        // notice even at this dropout rate.
        Assert.Equal(0, g.Count("Transmission interrupted"));
        MoveTo(g, "Relay", 50);
        g.Run(0.5f);
        Scene.Mover relay = Game.Vessel(g.scene, "Relay"), rover = Game.Vessel(g.scene, "Rover"), probe = Game.Vessel(g.scene, "Probe");
        // Half a second at 50 m from a rod at this rate brings a dropout. Relay's signal is zero
        // and its busy transmitter is stopped, and so is Rover's inside the field, while Probe
        // outside keeps sending.
        Assert.Equal(0.0, Signal(g, "Relay"));
        Assert.False(relay.transmitter.CanTransmit());
        Assert.False(relay.transmitter.IsBusy());
        Assert.False(rover.transmitter.IsBusy());
        Assert.True(probe.transmitter.IsBusy() && probe.transmitter.CanTransmit());
        Assert.Equal(1, g.Count("Transmission interrupted: the arcs"));
        Assert.Equal(1, g.Count("Signal lost - the arcs"));
        float left = CommInterference.jam[relay.vessel.id].dropoutUntil - Time.time;
        // A dropout lasts 2 to 3 s and up to 0.5 s of it has passed, so between 1.5 and 3 s
        // remain.
        Assert.InRange(left, 2f - 0.5f, 3f);

        // out of the field, it lasts to its end, then the signal is back
        MoveTo(g, "Relay", 700);
        g.Run(1.5f);
        // At most 2 s have passed, and a dropout of at least 2 s holds even outside the field. Two
        // seconds later the 3 s maximum is past and the signal is back.
        Assert.False(relay.transmitter.CanTransmit());
        g.Run(2f);
        Assert.True(relay.transmitter.CanTransmit());
        Assert.Equal(1.0, Signal(g, "Relay"));
    }

    [Fact]
    public void CommNet_config_skips_disabled_roots_and_clamps()
    {
        // enabled = false still reads as false with a trailing // comment, so this whole root,
        // ghost scatter included, is skipped.
        string cfg = "NORLETRA_COMMNET\n{\nenabled = false // later\nmessages = false\nINTERFERENCE\n{\nscatter = ghost\n}\n}\n" + @"
NORLETRA_COMMNET
{
    INTERFERENCE
    {
        scatter = rod
        radius = 0
        strength = 2
        dropoutsPerMinute = -5
        dropoutMin = 0
        dropoutMax = -1
    }
    INTERFERENCE
    {
        radius = 100
    }
}
";
        using Game g = new Game(cfg + Scene(Vessel("Val", "0,0,0", "activeFrom = 0"))).Flight().Run(1f);
        // Reads the private static interferers dictionary by reflection. The INTERFERENCE without
        // a scatter leaves no entry, so only rod is there.
        var all = (Dictionary<string, Interferer>)typeof(CommInterference).GetField("interferers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Interferer rod = all.Single().Value;
        // Radius 0 and strength 2 clamp to 1, the negative dropout rate to 0, and dropoutMin 0 and
        // dropoutMax -1 both to 0.1.
        Assert.Equal(("rod", 1f, 1f, 0f, 0.1f, 0.1f), (rod.scatter, rod.radius, rod.strength, rod.dropoutsPerMinute, rod.dropoutMin, rod.dropoutMax));
        // the disabled root's messages = false is skipped too
        Assert.Contains("CommNet: electrical interference (signal -100%)", g.Log);
    }
}
