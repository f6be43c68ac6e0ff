/*
 * Starts a sandbox game through StandIn and checks that Kit has registered a page named On Foot.
 * It then opens Host's window, draws one frame with Player and reads the drawn lines. The test
 * expects the version heading, followed by the exact run of headings and setting rows, and a key
 * line beginning Alt-W.
 */
using System.Linq;
using Keystone;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    // J1: at the game's start FootAtStart registers the page, with its headings, settings and key.
    [Fact]
    public void TheGameStartRegistersThePage()
    {
        StandIn.Start(Game.Modes.SANDBOX);
        Assert.NotNull(Kit.Find("On Foot"));
        Host.Instance.Open = true;
        Player.Frame();
        string[] page = Player.Drawn.ToArray();
        Assert.Contains("On Foot 0.4.0", page);
        string[] rows =
        {
            "Walking", "Walking speed: 1.6 m/s", "Running speed: 4.5 m/s", "Eye height: 0.80 m",
            "How high you jump: 0.50 m (advanced)", "The highest step walked up: 0.30 m (advanced)",
            "The steepest slope walked up: 50° (advanced)",
            "Looking", "Mouse speed: 1.0", "Mouse up looks down: off", "Field of view: 60°",
            "Coming down to your eyes: 0.70 s (advanced)", "Rising back: 0.45 s (advanced)",
            "Your own legs and feet: on", "Head movement: 1.00", "Footsteps: 0.60", "Show the keys on starting: on",
            "The ground crew make way: on", "Room the crew give you passing: 1.00 m (advanced)",
            "Room the crew give you standing: 1.25 m (advanced)",
            "The crew car", "Looks like a baggage tug: on", "Top speed: 30 km/h",
        };
        int at = System.Array.IndexOf(page, "On Foot 0.4.0");
        Assert.Equal(rows, page.Skip(at + 1).Take(rows.Length));
        // The 23 rows hold the three headings Walking, Looking and The crew car; the other 20 are
        // settings containing ": ".
        Assert.Equal(20, rows.Count(r => r.Contains(": ")));
        // The count covers the whole page, not just the rows, so no advanced line may appear
        // outside this run.
        Assert.Equal(7, page.Count(r => r.EndsWith(" (advanced)")));
        Assert.Contains(page, l => l.StartsWith("Alt-W: walk the floor"));
    }
}
