// The game's part and a player's: starts the stand-in game with the plug-in in a career, walks into the
// assembly building and about it, then sends the crew car out onto the runway. The log is printed as it comes.
using System;
using System.Linq;
using Keystone;
using UnityEngine;

static class Example
{
    static void Main()
    {
        StandIn.Start(Game.Modes.CAREER);
        Player.Frames(5);

        Console.WriteLine("== In the space centre: pointing at the assembly building, Alt-W");
        Player.Point(UnityEngine.Object.FindObjectsOfType<VehicleAssemblyBuilding>()[0].gameObject);
        Player.Press(KeyCode.LeftAlt, KeyCode.W);
        Player.Frames(150);

        Console.WriteLine("== Walking, running and looking about");
        Player.Hold(KeyCode.W);
        Player.Frames(120);
        for (int i = 0; i < 30; i++) { Player.Mouse(3f, 0.5f); Player.Frame(); }
        Player.Hold(KeyCode.LeftShift);
        Player.Frames(60);
        Host.Instance.Open = true;
        Player.Frame();
        Console.WriteLine("The page: " + Player.Drawn.First(l => l.Contains("Walking.")));
        Host.Instance.Open = false;
        Player.Release(KeyCode.W, KeyCode.LeftShift);

        Console.WriteLine("== Esc");
        Player.Press(KeyCode.Escape);
        Player.Frames(60);
        Console.WriteLine("The editor's camera is back at " + EditorCamera.Instance.transform.position);

        Console.WriteLine("== Back in the space centre: the shelf's \"Drive the crew car\"");
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        Host.Instance.Open = true;
        Player.Frames(2);
        Player.Click("Drive the crew car");
        Player.Frame();
        Player.Frames(300);
        Console.WriteLine("== Done");
    }
}
