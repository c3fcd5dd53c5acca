// The rules, branches and error paths that the jobs rest on, related cases grouped.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace CementGB.Runtime { public class MapLoader : MonoBehaviour { } }

public class RuleTests : ModTest
{
    /// <summary>
    /// Prefix of the log line that marks a roar starting; whether a captured log contains it is how
    /// these tests tell if a roar began.
    /// </summary>
    const string Started = "[Roar] Facing from";

    [Fact]
    public void Double_tap_window_third_tap_cooldown_and_a_running_roar()
    {
        // A beast 8 m ahead gives every roar in this test a target to lock onto.
        Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        // Two taps with 0.36 s of held W between them must not count as a double tap, so the
        // pairing window is shorter than that gap.
        Assert.DoesNotContain(Started, During(() => { Tap(Key.W); Run(0.36f, Key.W); Tap(Key.W); }));
        // Idle time so the second tap above cannot pair with the next one.
        Run(0.5f);

        DoubleTap(Key.W);
        while (!Log.Contains("BLAST!")) Host.Frame(Mod, Key.W);   // the blast ends 60 frames on
        Assert.DoesNotContain(Started, DoubleTap(Key.W));          // the roar is still running
        // Together with the next run, this places the end of the cooldown: still active after 3.9
        // s, over once the further 0.24 s and the taps' own frames have passed.
        Run(3.9f, Key.W);
        Assert.DoesNotContain(Started, DoubleTap(Key.W));          // 2.84 s into the cooldown; the pair is used up
        Run(0.24f, Key.W);
        // The second tap of the used-up pair is not carried over, so after the cooldown one tap
        // alone starts nothing and only the tap after it starts a roar.
        Assert.DoesNotContain(Started, During(() => Tap(Key.W)));   // past the cooldown, a third tap starts a new pair
        Assert.Contains(Started, During(() => Tap(Key.W)));
    }

    [Fact]
    public void Gamepad_east_double_tap_roars_along_the_left_stick()
    {
        Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        // A fresh pad is made current with its left stick pushed fully forward, so the roar
        // direction comes from the stick.
        var pad = Gamepad.current = new Gamepad();
        pad.leftStick.value = new Vector2(0f, 1f);
        var log = During(() =>
        {
            // Four frames alternate press and release of the east button, giving two complete taps
            // on consecutive frames.
            for (int i = 0; i < 4; i++) { if (i % 2 == 0) pad.buttonEast.Press(); else pad.buttonEast.Release(); Host.Frame(Mod); }
        });
        Assert.Contains("[Roar] Facing from stick -- locked onto player 'Front' in front", log);
    }

    [Fact]
    public void Cone_edges_and_a_locked_target_above_the_height_band()
    {
        // Crates are kept by name so their velocities can be checked after the blast.
        var crates = new System.Collections.Generic.Dictionary<string, Rigidbody>();
        void Crate(string name, float x, float y, float z) => crates[name] = Host.Crate(name, new Vector3(x, y, z));
        Arena(() =>
        {
            // The beast stands 5.5 m up, above the height band, yet it is still expected to be
            // locked and blasted as the target.
            Host.Beast("High", new Vector3(0f, 5.5f, 6f), 180f);
            // The crates come in pairs straddling a cone edge (angle, distance and height), and
            // the expected list below shows which member of each pair falls inside.
            Crate("close 85deg", 2.49f, 2f, 0.79f); Crate("3.6m 85deg", 3.59f, 2f, 0.88f);
            Crate("6m 35deg", 3.44f, 2f, 5.48f); Crate("6m 45deg", 4.24f, 2f, 4.81f);
            Crate("15.5m", 0f, 2f, 16.07f); Crate("16.5m", 0f, 2f, 17.07f);
            Crate("3.5 up", 0f, 5.5f, 6.57f); Crate("4.5 up", 0.5f, 6.5f, 6.57f);
        });
        // One frame with W held leaves a last stick direction for the roar to face from, as the
        // next assertion expects.
        Host.Frame(Mod, Key.W);
        var log = Roar();
        Assert.Contains("[Roar] Facing from last stick direction -- locked onto player 'High' in front", log);
        Assert.Contains("[Roar] Blasted 'High' (target)", log);
        // A crate counts as blown when its speed exceeds 20, and the names are sorted so the
        // comparison does not depend on dictionary order.
        var blown = crates.Where(c => c.Value.velocity.magnitude > 20f).Select(c => c.Key).OrderBy(n => n);
        Assert.Equal(new[] { "15.5m", "3.5 up", "6m 35deg", "close 85deg" }, blown);
    }

    [Fact]
    public void At_most_forty_objects_are_blown()
    {
        // All 45 crates sit 8 m ahead, spaced 0.1 m apart from x = -2 to 2.4, so only the cap of
        // 40 leaves five of them untouched.
        Arena(() => { for (int i = 0; i < 45; i++) Host.Crate("crate" + i, new Vector3(i * 0.1f - 2f, 2f, 8f)); });
        Assert.Contains("[Roar] Blew away 40 object(s)", Roar(Key.W));
    }

    [Fact]
    public void A_beast_holding_you_beats_the_one_in_front()
    {
        // Captured inside the builder lambda so the joint can be attached after the arena exists.
        Transform holder = null;
        var me = Arena(() =>
        {
            Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f);
            holder = Host.Beast("Holder", new Vector3(0f, 0f, -1.5f), 0f);
        });
        // A Joint on the holder's right hand, connected to the player's first body, is what makes
        // the holder count as holding you; it wins even though the holder stands behind and
        // another beast stands in front.
        holder.GetComponentsInChildren<Rigidbody>().First(r => r.name == "actor_rightHand")
            .gameObject.AddComponent<Joint>().connectedBody = me.GetComponentsInChildren<Rigidbody>()[0];
        var log = Roar(Key.W);
        Assert.Contains("[Roar] Roaring at the player you're holding: 'Holder'", log);
        Assert.Contains("[Roar] Blasted 'Holder' (target)", log);
        Assert.DoesNotContain("Blasted 'Front'", log);
    }

    [Fact]
    public void Someone_behind_cancels_the_roar_without_a_cooldown()
    {
        Transform back = null;
        // A beast 4 m behind cancels the roar; after it moves 12 m ahead, the very next double tap
        // succeeds, which shows the cancel set no cooldown.
        Arena(() => back = Host.Beast("Back", new Vector3(0f, 0f, -4f), 0f));
        Assert.Contains("[Roar] Cancelled -- opponent is behind you. Turn to face them!", DoubleTap(Key.W));
        Move(back, new Vector3(0f, 0f, 12f));
        Assert.Contains("locked onto player 'Back' in front", DoubleTap(Key.W));
    }

    [Fact]
    public void A_lone_beast_is_locked_at_once_and_none_without_a_rise()
    {
        // With no other beasts, one frame of Space is enough to lock on.
        Arena();
        Assert.Contains("[Me] Locked onto 'You' (only beast in the match)", During(() => Host.Frame(Mod, Key.Space)));
        Arena(() => Host.Beast("Other", new Vector3(5f, 0f, 5f), 0f));
        // With a second beast present, Space plus 0.3 s still leaves identity undecided, and no
        // lock may be logged.
        var log = During(() => { Host.Frame(Mod, Key.Space); Run(0.3f); });
        Assert.Contains("[Me] Couldn't tell which beast is you yet.", log);
        Assert.DoesNotContain("Locked onto", log);
    }

    [Fact]
    public void Scenes_blocked_by_word_custom_maps_and_no_hand_allow_no_roar()
    {
        // Loads the named scene, checks the map classification and the scene verdict in the log,
        // then checks whether a double tap starts a roar.
        void Check(string scene, string maps, string verdict, bool roars, System.Action build = null)
        {
            Arena(build, scene);
            Assert.Contains($"[Maps] '{scene}' (build index", Log);
            Assert.Contains($"-> {maps}", Log);
            Assert.Contains($"[Scene] '{scene}' -> roar blast {verdict}", Log);
            Assert.Equal(roars, DoubleTap(Key.W).Contains(Started));
        }
        Check("Main Menu", "official map", "BLOCKED", false);
        Check("Swamp Ruins", "official map", "BLOCKED", false);          // a word from the file
        Check("#dock", "official map", "ALLOWED", true);                 // a comment line blocks nothing
        Check("Lava", "official map", "ALLOWED", true);                  // DLLs in Mods are not map names
        // The scene verdict is ALLOWED, but a custom map turns powers off, so no roar starts.
        Check("Cool Map V2", "CUSTOM MAP, powers off (name matches something in your Mods folder)", "ALLOWED", false);
        // The loader component is nested under another object and is still found.
        Check("Foundry", "CUSTOM MAP, powers off (contains custom-map component CementGB.Runtime.MapLoader)", "ALLOWED", false, () =>
            new GameObject("Loader").AddComponent<CementGB.Runtime.MapLoader>().transform.SetParent(new GameObject("Level").transform, false));

        // An Arena scene built with nothing in it produces no roar log line at all.
        Host.LoadScene(Mod, "Arena", () => { });
        Assert.DoesNotContain("[Roar]", DoubleTap(Key.W));
    }

    [Fact]
    public void Menu_by_a_selected_ui_object_and_the_time_after_it_closes()
    {
        Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        var button = new GameObject("Resume");
        // A selected UI object is enough for the menu to count as open.
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        EventSystem.current.currentSelectedGameObject = button;
        var log = DoubleTap(Key.W);
        Assert.Contains("[Menu] Menu open (menu item 'Resume') -- powers off", log);
        Assert.DoesNotContain("[Roar]", log);

        // Deactivating the selected button closes the menu, yet a double tap straight after still
        // gives no roar.
        button.SetActive(false);
        log = DoubleTap(Key.W);
        Assert.Contains("[Menu] Menu closed -- powers back on", log);
        Assert.DoesNotContain("[Roar]", log);
        // After 0.4 s without the menu, powers are back and the roar starts.
        Run(0.4f);
        Assert.Contains(Started, DoubleTap(Key.W));
    }

    [Fact]
    public void Lying_down_refuses_the_roar_and_cancels_a_brace()
    {
        var me = Arena(() => Host.Beast("Front", new Vector3(0f, 0f, 8f), 180f));
        var bodies = me.GetComponentsInChildren<Rigidbody>();
        var standing = bodies.Select(r => r.position).ToArray();
        // Lie drops every body to a height of 0.2 and keeps x and z, while Stand restores the
        // saved positions and zeroes velocity.
        void Lie() { foreach (var r in bodies) r.position = new Vector3(r.position.x, 0.2f, r.position.z); }
        void Stand() { for (int i = 0; i < bodies.Length; i++) { bodies[i].position = standing[i]; bodies[i].velocity = Vector3.zero; } }

        Lie();
        // The 0.2 s run lets the lying state register before the taps.
        var log = During(() => { Run(0.2f); DoubleTap(Key.W); });
        Assert.Contains("[Me] Knocked out / lying down -- powers off", log);
        Assert.DoesNotContain("[Roar]", log);

        Stand();
        Assert.Contains("[Me] Back up -- powers on", During(() => Run(0.2f)));
        Assert.Contains(Started, DoubleTap(Key.W));
        // Lying down between the roar start and the blast cancels the brace, so no BLAST appears
        // within 0.4 s.
        Lie();
        Assert.DoesNotContain("BLAST!", During(() => Run(0.4f)));
        Stand();
        Run(0.2f);
        Assert.Contains("BLAST!", Roar(Key.W));                      // the cancelled brace left no cooldown
    }

    [Fact]
    public void A_malformed_facing_file_is_ignored_and_the_roar_faces_the_camera()
    {
        // Written before the match loads; the test expects this line to be rejected and the camera
        // facing to be used instead.
        File.WriteAllText(Path.Combine(UserData, "NorvezoRoarFacing.txt"), "actor_hips|0|1");
        Arena(() =>
        {
            Host.Beast("East", new Vector3(6f, 0f, 0f), -90f);
            Host.Beast("Back", new Vector3(0f, 0f, -6f), 0f);
        }, yaw: 90f);
        Assert.Contains("[Roar] Facing from start of match -- locked onto player 'Back' in front", DoubleTap());
    }

    [Fact]
    public void Bodies_are_found_by_name_else_by_the_joint_walk_within_the_beast()
    {
        Arena();
        // Bodies named actor_* are found by name, which yields 7 parts.
        Assert.Contains("[Me] Beast 'You' -> 7 parts via names: actor_chest, actor_head", Log);
        Host.LoadScene(Mod, "Bones", () =>
        {
            var bones = Host.Beast("Bones", Vector3.zero, 0f).GetComponentsInChildren<Rigidbody>();
            // Renaming to bone_ defeats the name lookup and forces the joint walk.
            foreach (var r in bones) r.name = r.name.Replace("actor_", "bone_");
            // This joint links the other beast to Bones, and the count of 7 shows the walk stays
            // within Bones.
            Host.Beast("Other", new Vector3(1f, 0f, 0f), 0f).GetComponentsInChildren<Rigidbody>()[0]
                .gameObject.AddComponent<Joint>().connectedBody = bones[0];
        });
        Assert.Contains("[Me] Beast 'Bones' -> 7 parts via joints: bone_leftHand, bone_chest", During(() => Run(0.1f)));
    }
}
