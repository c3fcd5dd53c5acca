// One test a job, each driving the mod through its hooks as the host does.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Each test builds a scene through the inherited helpers, runs frames, and then checks the mod's
/// log text, body positions and velocities, the files it writes, or the clips it played. Because
/// the stubs record these, the tests can observe physics and audio even though nothing is simulated
/// or heard.
/// </summary>
public class JobTests : ModTest
{
    [Fact]
    public void Load_logs_the_loaded_line()
    {
        Assert.Equal("JalriNor", Mod.Info.Name);
        Assert.Contains("[JalriNor] JalriNor loaded -- double-tap Circle/B or R to ROAR", Log);
    }

    [Fact]
    public void Scene_check_logs_the_map_and_allows_an_official_arena()
    {
        Arena();
        // Build indices count scene loads across the whole process, so the number depends on how
        // many tests ran earlier; the pattern accepts any digits.
        Assert.Matches(@"\[Maps\] 'Arena' \(build index \d+\) -> official map", Log);
        Assert.Contains("[Scene] 'Arena' -> roar blast ALLOWED", Log);
    }

    [Fact]
    public void Jump_locks_onto_the_beast_that_rises()
    {
        var me = Arena(() => { Host.Beast("Other", new Vector3(5f, 0f, 5f), 0f); });
        Host.Player = me;
        var log = During(() => { Host.Frame(Mod, Key.Space); Run(0.3f); });
        // The message names 'You' and not 'Other', so the lock must land on the beast that rose
        // with the jump and not on the other one.
        Assert.Contains("[Me] Locked onto 'You' (it jumped when you pressed jump)", log);
    }

    [Fact]
    public void Roar_launches_a_beast_in_the_cone_and_blows_a_crate()
    {
        Transform front = null, side = null;
        Rigidbody crate = null, behind = null;
        Arena(() =>
        {
            front = Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f);
            side = Host.Beast("Side", new Vector3(7f, 0f, 0f), -90f);
            crate = Host.Crate("CrateFront", new Vector3(0.5f, 0.4f, 5f));
            behind = Host.Crate("CrateBehind", new Vector3(0f, 0.4f, -4f));
        });
        var sideAt = Centre(side);
        var log = Roar(Key.W);
        var launched = front.GetComponentsInChildren<Rigidbody>()[0].velocity;
        Assert.True(launched.z > 50f && launched.y > 10f);
        // Physics.Simulate has no collisions, so the test zeroes the velocities by hand. The check
        // on the next frame then shows that the mod keeps pushing a launched beast after the first
        // impulse.
        foreach (var r in front.GetComponentsInChildren<Rigidbody>()) r.velocity = Vector3.zero;   // stopped by something
        Host.Frame(Mod);
        Assert.True(front.GetComponentsInChildren<Rigidbody>()[0].velocity.z > 35f);               // and pushed on
        Run(1.5f);
        Assert.Contains("[Roar] Blasted 'Front' (target)", log);
        Assert.Contains("[Roar] BLAST! 1 player(s) caught", log);
        Assert.True(Centre(front).z > 30f);
        Assert.True(crate.position.z > 30f);
        Assert.Equal(sideAt, Centre(side));
        Assert.Equal(new Vector3(0f, 0.4f, -4f), behind.position);
    }

    [Fact]
    public void Roar_is_refused_while_the_game_is_paused()
    {
        Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        // The expected log shows that the mod reads a time scale of 0 as an open menu and turns
        // its powers off.
        Time.timeScale = 0f;
        var log = DoubleTap(Key.W);
        Assert.Contains("[Menu] Menu open (game paused) -- powers off", log);
        Assert.DoesNotContain("[Roar]", log);
    }

    [Fact]
    public void Target_is_the_best_beast_in_front()
    {
        Arena(() =>
        {
            // Far is dead ahead at distance 12, Near is about 27° off at about 6.7, and Wide is
            // nearest at about 4.1 but about 76° off. Near must win, so neither the closest beast
            // nor the most central one is simply taken.
            Host.Beast("Far", new Vector3(0f, 0f, 12f), 180f);
            Host.Beast("Near", new Vector3(3f, 0f, 6f), 180f);
            Host.Beast("Wide", new Vector3(4f, 0f, 1f), 180f);
        });
        Assert.Contains("[Roar] Facing from stick -- locked onto player 'Near' in front", Roar(Key.W));
    }

    [Fact]
    public void Facing_is_learned_saved_and_loaded()
    {
        Host.Player = Arena();
        var log = During(() => Run(2.2f, Key.W));
        Assert.Contains("[Roar] Learned which way your beast faces (saved for next time)", log);
        Assert.Equal("actor_hips|0", File.ReadAllText(Path.Combine(UserData, "NorvezoRoarFacing.txt")));

        // Loading the mod again gives a fresh instance, so the second roar can only know the
        // facing from the saved file.
        Mod = MelonLoader.MelonMod.Load(typeof(JalriNor.RoarBlastMod).Assembly);
        // A yaw of 90 turns the player towards +x, where East stands. DoubleTap gets no key and so
        // no stick input, which means "Facing from body" must come from the facing that was read
        // back.
        Arena(() => Host.Beast("East", new Vector3(6f, 0f, 0f), -90f), yaw: 90f);
        Assert.Contains("[Roar] Facing from body -- locked onto player 'East' in front", DoubleTap());
    }

    [Fact]
    public void Manual_aim_shows_the_arrow_and_the_roar_follows_it()
    {
        Transform side = null;
        var me = Arena(() => side = Host.Beast("Side", new Vector3(6f, 0f, 1f), -90f));
        Host.Frame(Mod, Key.RightArrow);
        var arrow = GameObject.Find("NorvezoAimArrow");
        // The arrow is checked at height 3.1 to two decimals and pointing along +x within 1°,
        // which is the way the right arrow key aims.
        Assert.Equal(3.1f, arrow.transform.position.y, 2);
        Assert.True(Vector3.Angle(arrow.transform.forward, Vector3.right) < 1f);
        Run(1.1f);
        Assert.Null(GameObject.Find("NorvezoAimArrow"));

        var log = Roar();
        Assert.NotNull(GameObject.Find("NorvezoAimArrow"));
        Assert.Contains("[Roar] Manual aim -- snapped onto 'Side'", log);
        Assert.Contains("[Roar] Blasted 'Side' (target)", log);
    }

    [Fact]
    public void Sounds_play_a_custom_wav_first()
    {
        var source = GameObject.Find("NorvezoSfx")?.GetComponent<AudioSource>();
        // By the stub's equality, destroyed clips compare equal to null.
        foreach (var (clip, _) in source?.played ?? new()) Object.Destroy(clip);   // drop the cached clips
        var dir = Directory.CreateDirectory(Path.Combine(UserData, "NorvezoSounds")).FullName;
        // stereo, 22050 Hz, two frames, after an odd-sized chunk that is padded to an even one
        File.WriteAllBytes(Path.Combine(dir, "roar.wav"), Wav(16, "LIST", 3, 1000, -1000, 2000, -2000));
        File.WriteAllBytes(Path.Combine(dir, "charge.wav"), Wav(8, "JUNK", 2, 1, 2));
        Arena();
        var log = DoubleTap(Key.W);
        Directory.Delete(dir, true);

        source = GameObject.Find("NorvezoSfx").GetComponent<AudioSource>();
        var roar = source.played[^2].clip;
        var data = new float[4];
        roar.GetData(data, 0);
        Assert.Equal((22050, 2, 2), (roar.frequency, roar.channels, roar.samples));
        // Each 16-bit sample is divided by 32768, so 1000 becomes about 0.0305, and the channels
        // stay interleaved left then right.
        Assert.Equal(new[] { 1000 / 32768f, -1000 / 32768f, 2000 / 32768f, -2000 / 32768f }, data);
        Assert.Contains("[Sfx] Using custom sound", log);
        Assert.Contains("charge.wav must be a 16-bit PCM WAV. Using built-in sound.", log);
        Assert.Equal((44100, 1), (source.played[^1].clip.frequency, source.played[^1].clip.channels));

        Arena();
        // LoadScene destroys every root outside DontDestroyOnLoad, so getting the same source back
        // shows that the sound object was kept across loads.
        Assert.Same(source, GameObject.Find("NorvezoSfx").GetComponent<AudioSource>());
    }

    /// <summary>
    /// The helper builds a RIFF/WAVE file with one extra chunk ahead of "fmt ", and the format is
    /// fixed to PCM, stereo and 22050 Hz. For 16 bits the byte rate is 22050·2·16/8 = 88200 and the
    /// block align is 4, and an odd chunk size of 3 is followed by 4 zero bytes.
    /// </summary>
    static byte[] Wav(short bits, string extra, int extraSize, params short[] samples)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
        w.Write(extra.ToCharArray()); w.Write(extraSize); w.Write(new byte[extraSize + (extraSize & 1)]);
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050);
        w.Write(22050 * 2 * bits / 8); w.Write((short)(2 * bits / 8)); w.Write(bits);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return m.ToArray();
    }

    [Fact]
    public void Effects_use_the_beasts_shader_and_go_after_their_life()
    {
        var me = Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        Roar(Key.W);
        var fx = Object.FindObjectsOfType<Renderer>().Where(r => r.name == "NorvezoFx").ToList();
        // The roar must spawn more than 20 effect renderers, all sharing the beast's own shader,
        // and none may remain after 4 s.
        Assert.True(fx.Count > 20);
        var shader = me.GetComponentsInChildren<Renderer>()[0].sharedMaterial.shader;
        Assert.All(fx, r => Assert.Same(shader, r.sharedMaterial.shader));
        Run(4f);
        Assert.DoesNotContain(Object.FindObjectsOfType<Renderer>(), r => r.name == "NorvezoFx");
    }

    [Fact]
    public void Screen_shake_offsets_the_camera_and_takes_it_back()
    {
        Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        var cam = Camera.main.transform;
        var home = cam.position;
        DoubleTap(Key.W);
        while (!Log.Contains("BLAST!")) Host.Frame(Mod);
        Assert.NotEqual(home, cam.position);
        // Calling OnUpdate directly, the camera must be back at home, so the mod takes its offset
        // off on the next update.
        Mod.OnUpdate();
        Assert.Equal(home, cam.position);
        Run(0.8f);
        Assert.Equal(home, cam.position);
    }
}
