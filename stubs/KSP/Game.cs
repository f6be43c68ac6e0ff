// A plain stand-in for the game's running: add-ons and their loader, scenes, events, settings, input
// locks, screen messages, and StandIn.Start, which starts a game as the player would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, SpaceCentre = 5, Credits = 6, EditorVAB = 7,
        Flight = 8, TrackingStation = 9, EditorSPH = 10, PSystemSpawn = 11, EditorAny = 12,
        FlightAndEditor, FlightAndKSC, FlightEditorAndKSC, AllGameScenes
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

// Finds the plug-ins as the game does, and makes their add-ons.
internal static class Addons
{
    static readonly List<KeyValuePair<Type, KSPAddon>> all = new List<KeyValuePair<Type, KSPAddon>>();
    static readonly HashSet<Type> made = new HashSet<Type>();

    // Every GameData/*/Plugins/*.dll, each loaded by its assembly name, so the copy already loaded
    // (the one the example or a test references) is the one used.
    internal static void Find()
    {
        all.Clear();
        made.Clear();
        string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(data)) return;
        string[] mods = Directory.GetDirectories(data);
        Array.Sort(mods, StringComparer.Ordinal);
        foreach (string mod in mods)
        {
            string plugins = Path.Combine(mod, "Plugins");
            if (!Directory.Exists(plugins)) continue;
            string[] dlls = Directory.GetFiles(plugins, "*.dll");
            Array.Sort(dlls, StringComparer.Ordinal);
            foreach (string dll in dlls)
            {
                Assembly a;
                try { a = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                catch (FileNotFoundException) { a = Assembly.LoadFrom(dll); }
                foreach (Type t in a.GetTypes())
                {
                    KSPAddon k = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon), false);
                    if (k != null && typeof(MonoBehaviour).IsAssignableFrom(t)) all.Add(new KeyValuePair<Type, KSPAddon>(t, k));
                }
            }
        }
    }

    // The add-ons of a scene, or the Instantly ones (scene null); a once add-on once a game start.
    internal static void Make(GameScenes? scene)
    {
        foreach (KeyValuePair<Type, KSPAddon> a in all.ToArray())
        {
            if (scene == null ? a.Value.startup != KSPAddon.Startup.Instantly : !In(a.Value.startup, scene.Value)) continue;
            if (a.Value.once && !made.Add(a.Key)) continue;
            new GameObject(a.Key.Name).AddComponent(a.Key);
        }
    }

    static bool In(KSPAddon.Startup s, GameScenes g)
    {
        bool editor = g == GameScenes.EDITOR, flight = g == GameScenes.FLIGHT, ksc = g == GameScenes.SPACECENTER;
        switch (s)
        {
            case KSPAddon.Startup.EveryScene: return true;
            case KSPAddon.Startup.MainMenu: return g == GameScenes.MAINMENU;
            case KSPAddon.Startup.Settings: return g == GameScenes.SETTINGS;
            case KSPAddon.Startup.SpaceCentre: return ksc;
            case KSPAddon.Startup.Credits: return g == GameScenes.CREDITS;
            case KSPAddon.Startup.EditorVAB: return editor && EditorDriver.editorFacility == EditorFacility.VAB;
            case KSPAddon.Startup.EditorSPH: return editor && EditorDriver.editorFacility == EditorFacility.SPH;
            case KSPAddon.Startup.EditorAny: return editor;
            case KSPAddon.Startup.Flight: return flight;
            case KSPAddon.Startup.TrackingStation: return g == GameScenes.TRACKSTATION;
            case KSPAddon.Startup.PSystemSpawn: return g == GameScenes.PSYSTEM;
            case KSPAddon.Startup.FlightAndEditor: return flight || editor;
            case KSPAddon.Startup.FlightAndKSC: return flight || ksc;
            case KSPAddon.Startup.FlightEditorAndKSC: return flight || editor || ksc;
            case KSPAddon.Startup.AllGameScenes: return flight || editor || ksc || g == GameScenes.TRACKSTATION;
            default: return false;
        }
    }
}

public enum GameScenes
{
    LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7,
    TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10
}

public static class HighLogic
{
    public static GameScenes LoadedScene;
    public static Game CurrentGame;
    public static string SaveFolder = "default";

    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }

    // Asks, clears the old scene, builds the new one, then makes its add-ons.
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene.ToString());
        LoadedScene = scene;
        if (scene == GameScenes.SPACECENTER) StandIn.BuildSpaceCentre();
        else if (scene == GameScenes.EDITOR) StandIn.BuildEditor();
        else if (scene == GameScenes.FLIGHT) StandIn.BuildFlight();
        Addons.Make(scene);
    }
}

public static partial class GameEvents
{
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventVoid onGamePause = new EventVoid("onGamePause");
    public static EventVoid onGameUnpause = new EventVoid("onGameUnpause");
    public static EventVoid onHideUI = new EventVoid("onHideUI");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    readonly string eventName;

    public EventVoid(string eventName) { this.eventName = eventName; }
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    // Each handler over a copy of the list; one that throws is logged, as the game does.
    public void Fire()
    {
        foreach (OnEvent e in handlers.ToArray())
            try { e(); }
            catch (Exception x) { Debug.Log("Exception handling event " + eventName + ": " + x); }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    readonly string eventName;

    public EventData(string eventName) { this.eventName = eventName; }
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    public void Fire(T data)
    {
        foreach (OnEvent e in handlers.ToArray())
            try { e(data); }
            catch (Exception x) { Debug.Log("Exception handling event " + eventName + ": " + x); }
    }
}

public class KeyBinding
{
    internal KeyCode key;

    public KeyBinding(KeyCode code) { key = code; }

    /// <summary>The key's name, as Unity's KeyCode has it ("LeftShift").</summary>
    public string name { get { return key.ToString(); } }

    public bool GetKey(bool ignoreInputLock = false) { return Input.GetKey(key); }
    public bool GetKeyDown(bool ignoreInputLock = false) { return Input.GetKeyDown(key); }
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding(KeyCode.LeftAlt);
    public static KeyBinding EVA_forward = new KeyBinding(KeyCode.W);
    public static KeyBinding EVA_back = new KeyBinding(KeyCode.S);
    public static KeyBinding EVA_left = new KeyBinding(KeyCode.A);
    public static KeyBinding EVA_right = new KeyBinding(KeyCode.D);
    public static KeyBinding EVA_Run = new KeyBinding(KeyCode.LeftShift);
    public static KeyBinding EVA_Jump = new KeyBinding(KeyCode.Space);
    public static float AMBIENCE_VOLUME = 1f;
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    CAMERACONTROLS = 1UL << 10,
    EDITOR_UI_TOPRIGHT = 1UL << 37,
    ALLBUTCAMERAS = ~CAMERACONTROLS,
    All = 0xFFFFFFFFFFFFFFFF
}

public static class InputLockManager
{
    public static Dictionary<string, ulong> lockStack = new Dictionary<string, ulong>();

    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID)
    {
        lockStack[lockID] = (ulong)controlTypes;
        return controlTypes;
    }

    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;

    public ScreenMessage(string message, float durationInSeconds, ScreenMessageStyle style)
    {
        this.message = message;
        duration = durationInSeconds;
        this.style = style;
    }
}

public static class ScreenMessages
{
    // Written down in StandIn.Messages for the player (and the tests) to read.
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        StandIn.Messages.Add(message);
        return new ScreenMessage(message, duration, style);
    }
}

public static class KSPUtil
{
    /// <summary>The game's folder: the program's own, which holds GameData.</summary>
    public static string ApplicationRootPath { get { return AppContext.BaseDirectory; } }

    /// <summary>A craft file's part name without its "_id" ("roverBody.v2_4294678312" is "roverBody.v2").</summary>
    public static string GetPartName(string partName)
    {
        int cut = partName.LastIndexOf('_');
        if (cut <= 0 || cut == partName.Length - 1) return partName;
        for (int i = cut + 1; i < partName.Length; i++)
            if (!char.IsDigit(partName[i])) return partName;
        return partName.Substring(0, cut);
    }
}

// The game's side for the example and the tests.
public static partial class StandIn
{
    /// <summary>What ScreenMessages posted since the game started, in order.</summary>
    public static readonly List<string> Messages = new List<string>();

    /// <summary>
    /// An empty engine and a new game of that mode: the game's statics as at start, the plug-ins
    /// found and their Instantly add-ons made, then the space centre.
    /// </summary>
    public static void Start(Game.Modes mode)
    {
        Player.Reset();
        HighLogic.LoadedScene = GameScenes.LOADING;
        HighLogic.CurrentGame = null;
        HighLogic.SaveFolder = "default";
        InputLockManager.lockStack.Clear();
        Messages.Clear();
        EditorLogic.SelectedPart = null;
        EditorDriver.editorFacility = EditorFacility.None;
        NewGame(mode);
        Addons.Find();
        Addons.Make(null);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
    }
}
