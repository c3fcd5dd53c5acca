// The host example: does what the game and MelonLoader do for the mod, and no more. It sets the
// game folder, creates the mod through its MelonInfo attribute, loads a small arena, runs frames
// while it presses keys from a script, moves your beast as the game does, and prints where every
// beast and crate ended up.
//
//   dotnet run --project example -- [gameFolder] [sceneName] [KEY@T | KEY@FROM-TO ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Host
{
    public const float Step = 0.02f;        // one frame and one physics step
    const float WalkSpeed = 3f, HopSpeed = 5f;

    static readonly Shader Lit = new Shader("Lit", "_BaseColor", "_EmissionColor");
    static readonly Dictionary<Rigidbody, float> ground = new();   // each body's standing height
    public static Transform Player;                                // the beast the keys move

    public static void Main(string[] args)
    {
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        string sceneName = args.Length > 1 ? args[1] : "Arena";
        var script = (args.Length > 2 ? args[2..] : "Space@0.2 W@0.5-1.2 R@1.4 R@1.55".Split(' ')).Select(Parse).ToList();
        Directory.CreateDirectory(Path.Combine(game, "UserData"));
        Directory.CreateDirectory(Path.Combine(game, "Mods"));
        Application.dataPath = Path.Combine(game, "Game_Data");
        Console.WriteLine($"Game folder: {game}");

        var mod = MelonMod.Load(Assembly.Load("JalriNor"));
        mod.OnInitializeMelon();

        var things = new List<Transform>();
        LoadScene(mod, sceneName, () =>
        {
            things.Add(Player = Beast("You", new Vector3(0f, 0f, 0f), 0f));
            things.Add(Beast("Front", new Vector3(0f, 0f, 8f), 180f));
            things.Add(Beast("Side", new Vector3(7f, 0f, 0f), -90f));
            things.Add(Crate("CrateFront", new Vector3(0.5f, 0.4f, 5f)).transform);
            things.Add(Crate("CrateBehind", new Vector3(0f, 0.4f, -4f)).transform);
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 4f, -8f);
            cam.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
        });

        float end = script.Max(k => k.to) + 3f;
        while (Time.time < end)
            Frame(mod, script.Where(k => Time.time + Step >= k.from && Time.time + Step < k.to).Select(k => k.key).ToArray());

        foreach (var t in things)
        {
            var bodies = t.GetComponentsInChildren<Rigidbody>();
            var pos = bodies.Aggregate(Vector3.zero, (s, r) => s + r.position) / bodies.Length;
            var vel = bodies.Aggregate(Vector3.zero, (s, r) => s + r.velocity) / bodies.Length;
            Console.WriteLine($"{t.name,-12} at {pos}  moving {vel}");
        }
    }

    // "R@1.4" is pressed for one frame at 1.4 s; "W@0.5-1.2" is held from 0.5 s to 1.2 s.
    static (Key key, float from, float to) Parse(string s)
    {
        var parts = s.Split('@', '-');
        float from = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        float to = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : from + Step;
        return (Enum.Parse<Key>(parts[0], true), from, to);
    }

    // Loads an empty scene, lets build fill it, then tells the mod, as the game and loader do.
    public static void LoadScene(MelonMod mod, string name, Action build)
    {
        var scene = UnityEngine.SceneManagement.SceneManager.LoadScene(name);
        ground.Clear();
        build();
        mod.OnSceneWasInitialized(scene.buildIndex, name);
    }

    // One frame with these keys held (every other key up): fixed step, physics, update, the
    // game's own update, late update.
    public static void Frame(MelonMod mod, params Key[] held)
    {
        foreach (var key in Enum.GetValues<Key>())
            if (held.Contains(key)) Keyboard.current[key].Press(); else Keyboard.current[key].Release();
        Time.Advance(Step);
        mod.OnFixedUpdate();
        Physics.Simulate(Step);
        mod.OnUpdate();
        GameUpdate();
        mod.OnLateUpdate();
    }

    // What the game does: your beast walks and turns along WASD, relative to the camera, and hops
    // on jump; whatever is above where it stood falls back and slows down on the ground.
    static void GameUpdate()
    {
        var kb = Keyboard.current;
        if (Player != null && Camera.main != null)
        {
            var cam = Camera.main.transform;
            var fwd = cam.forward; fwd.y = 0f;
            var right = cam.right; right.y = 0f;
            var walk = (fwd.normalized * ((kb[Key.W].isPressed ? 1 : 0) - (kb[Key.S].isPressed ? 1 : 0))
                     + right.normalized * ((kb[Key.D].isPressed ? 1 : 0) - (kb[Key.A].isPressed ? 1 : 0))).normalized;
            foreach (var rb in Player.GetComponentsInChildren<Rigidbody>())
            {
                var v = rb.velocity;
                if (walk.sqrMagnitude > 0.1f)
                {
                    v.x = walk.x * WalkSpeed; v.z = walk.z * WalkSpeed;
                    rb.transform.rotation = Quaternion.LookRotation(walk);
                }
                if (kb[Key.Space].wasPressedThisFrame) v.y += HopSpeed;
                rb.velocity = v;
            }
        }
        foreach (var (rb, y) in ground)
        {
            if (rb == null) continue;
            var p = rb.position; var v = rb.velocity;
            if (p.y > y + 0.001f) v += Physics.gravity * Time.deltaTime;
            else
            {
                if (v.y < 0f) { p.y = y; v.y = 0f; rb.position = p; }
                v.x *= 1f - 8f * Time.deltaTime; v.z *= 1f - 8f * Time.deltaTime;
            }
            rb.velocity = v;
        }
    }

    // A beast: a root holding actor_* bodies jointed to the chest, and the left hand's collider.
    public static Transform Beast(string name, Vector3 at, float yaw)
    {
        var root = new GameObject(name).transform;
        root.position = at;
        root.rotation = Quaternion.Euler(0f, yaw, 0f);
        var chest = Body(root, "actor_chest", new Vector3(0f, 1.3f, 0f));
        Rigidbody leftHand = null;
        foreach (var (part, local) in new[] {
            ("actor_head", new Vector3(0f, 1.8f, 0f)), ("actor_hips", new Vector3(0f, 0.9f, 0f)),
            ("actor_leftHand", new Vector3(-0.5f, 1.1f, 0f)), ("actor_rightHand", new Vector3(0.5f, 1.1f, 0f)),
            ("actor_leftFoot", new Vector3(-0.2f, 0.2f, 0f)), ("actor_rightFoot", new Vector3(0.2f, 0.2f, 0f)) })
        {
            var body = Body(root, part, local);
            body.gameObject.AddComponent<Joint>().connectedBody = chest;
            if (part == "actor_leftHand") leftHand = body;
        }
        var hand = new GameObject("actor_leftHand_collider");
        hand.AddComponent<Collider>();
        hand.transform.SetParent(leftHand.transform, false);
        return root;
    }

    static Rigidbody Body(Transform root, string name, Vector3 local)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        go.GetComponent<Renderer>().sharedMaterial = new Material(Lit);
        go.transform.SetParent(root, false);
        go.transform.localPosition = local;
        go.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
        var rb = go.AddComponent<Rigidbody>();
        ground[rb] = rb.position.y;
        return rb;
    }

    public static Rigidbody Crate(string name, Vector3 at)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = at;
        go.transform.localScale = new Vector3(0.8f, 0.8f, 0.8f);
        var rb = go.AddComponent<Rigidbody>();
        ground[rb] = at.y;
        return rb;
    }
}
