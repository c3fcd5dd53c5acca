// What every test shares: one game folder for the run (the mod reads its blocked-maps file and
// Mods folder once and keeps them), the console that the loader logs to, and a fresh mod that is
// created through its MelonInfo attribute and driven frame by frame as the host example drives it.
using System;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class ModTest
{
    protected static readonly string Game = Path.Combine(Path.GetTempPath(), "jalrinor-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string UserData = Path.Combine(Game, "UserData");
    static readonly StringWriter console = new();

    static ModTest()
    {
        Directory.CreateDirectory(UserData);
        Directory.CreateDirectory(Path.Combine(Game, "Mods"));
        File.WriteAllText(Path.Combine(UserData, "NorvezoBlockedMaps.txt"), "# maps I skip\nSwamp\n#dock\n");
        File.WriteAllText(Path.Combine(Game, "Mods", "Cool_Map_v2.txt"), "");
        File.WriteAllText(Path.Combine(Game, "Mods", "Lava.dll"), "");
        Application.dataPath = Path.Combine(Game, "Game_Data");
        Console.SetOut(console);
    }

    protected MelonMod Mod;

    protected ModTest()
    {
        console.GetStringBuilder().Clear();
        File.Delete(Path.Combine(UserData, "NorvezoRoarFacing.txt"));
        Time.timeScale = 1f;
        EventSystem.current = null;
        Gamepad.current = null;
        Host.Player = null;
        Mod = MelonMod.Load(typeof(JalriNor.RoarBlastMod).Assembly);
        Mod.OnInitializeMelon();
    }

    protected static string Log => console.ToString();

    // Loads a scene holding your beast ("You", at the origin facing +z) and a camera behind it,
    // plus what build adds, then lets half a second pass.
    protected Transform Arena(Action build = null, string scene = "Arena", float yaw = 0f)
    {
        Transform me = null;
        Host.LoadScene(Mod, scene, () =>
        {
            me = Host.Beast("You", Vector3.zero, yaw);
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 4f, -8f);
            cam.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
            build?.Invoke();
        });
        Run(0.5f);
        return me;
    }

    protected void Run(float seconds, params Key[] held)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / Host.Step); i++) Host.Frame(Mod, held);
    }

    // The log written while act runs.
    protected static string During(Action act)
    {
        int start = console.GetStringBuilder().Length;
        act();
        return console.ToString().Substring(start);
    }

    // R pressed for one frame, then released for one, with the other keys held throughout.
    protected void Tap(params Key[] held)
    {
        Host.Frame(Mod, held.Append(Key.R).ToArray());
        Host.Frame(Mod, held);
    }

    // A double tap of R; the roar, if it may start, starts in the last frame.
    protected string DoubleTap(params Key[] held) => During(() => { Tap(held); Tap(held); });

    // A double tap, then the brace.
    protected string Roar(params Key[] held) => During(() => { DoubleTap(held); Run(0.3f, held); });

    protected static Vector3 Centre(Transform beast) => JalriNor.Beasts.AveragePosition(beast.GetComponentsInChildren<Rigidbody>().ToList());

    protected static void Move(Transform beast, Vector3 by)
    {
        foreach (var r in beast.GetComponentsInChildren<Rigidbody>()) r.position += by;
    }
}
