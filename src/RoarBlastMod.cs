// Roar Blast -- a cone-shaped beast wipeout
//
//   * Double-tap Circle/B (gamepad East) or R to roar.
//   * Aim with the right stick or the arrow keys; an arrow above your beast shows
//     where the roar will fire, for a second after aiming and while it charges/fires.
//   * Braces briefly, then blasts everything in a cone in front of it:
//       - other beasts are launched up and away
//       - loose physics objects in the cone fly off too
//   * Without manual aim, the facing comes from your beast's body axis once it has
//     been learned from your movement (saved to UserData), otherwise from the move
//     stick.
//   * If someone is grabbing you, the roar fires at them.
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

[assembly: MelonInfo(typeof(JalriNor.RoarBlastMod), "JalriNor", "1.0.0", "Norvezo")]

namespace JalriNor
{
    public class RoarBlastMod : MelonMod
    {
        // --- tuning ---
        private const float DoubleTapWindow = 0.35f;
        private const float BraceTime       = 0.25f;
        private const float BlastTime       = 1.2f;
        private const float StreamEvery     = 0.15f;
        private const float Cooldown        = 3f;

        private const float Range      = 16f;   // cone length
        private const float ConeAngle  = 40f;   // cone half-angle
        private const float CloseRange = 3f;    // always hit within this
        private const float TargetRange = 20f;  // the grab-target may be a bit outside the cone

        private const float LaunchSpeed = 55f;
        private const float LaunchUp    = 16f;
        private const float PushSpeed   = 38f;
        private const float KeepAirborne = 4f;
        private const float Recoil      = 3f;

        private const float ObjectLaunch  = 40f;
        private const float ObjectLaunchUp = 8f;
        private const float ObjectPush    = 30f;
        private const int   MaxObjects    = 40;

        private enum Phase { Idle, Brace, Blast }
        private Phase phase = Phase.Idle;
        private float phaseStart;
        private float lastStream;
        private float lastBlastTime = -10f;
        private float lastTapTime   = -10f;
        private bool  blastQueued;

        private Transform myRoot;
        private List<Rigidbody> myBodies = new();
        private readonly HashSet<int> myIds = new();
        private Vector3 blastDir = Vector3.forward;
        private Vector3 facingDir = Vector3.forward;
        private Vector3 lastMoveDir = Vector3.zero;   // direction you were last walking/steering
        private Transform target;
        private bool grabbing;

        private class Victim { public Transform root; public List<Rigidbody> bodies; }
        private readonly List<Victim> victims = new();
        private readonly HashSet<int> alreadyHit = new();
        private readonly List<Rigidbody> objects = new();
        private readonly HashSet<int> checkedIds = new();

        // screen shake (world-space camera offset, undone next frame)
        private float shakeUntil, shakeDuration, shakeStrength;
        private Vector3 shakeOffset, shakenPos;
        private bool shakeApplied;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("JalriNor loaded -- double-tap Circle/B or R to ROAR");
        }
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            phase = Phase.Idle;
            lastMoveDir = Vector3.zero;
            aimSet = false; arrow = null;
            ResetFacing();
            // The per-scene state is reset before the new scene is checked.
            Beasts.ResetForScene();
            Beasts.CheckScene(buildIndex, sceneName);
            LoggerInstance.Msg($"[Scene] '{sceneName}' -> roar blast {(Beasts.SceneAllowed(sceneName) ? "ALLOWED" : "BLOCKED (menu/lobby/blocked map)")}");
        }

        // which body axis is your facing is a per-character fact, so it gets learned
        // and saved together with the name of the body it belongs to.
        private float[] axisScore = new float[6];
        private int learnedAxis = -1;   // index into Axis() below; -1 = not sure yet
        private Rigidbody torso;
        private string torsoName;

        // aiming without the arrow: the learned body axis once known, otherwise the
        // direction held on the move stick / WASD.
        private Vector3 lastInputDir = Vector3.zero;   // where the stick/keys point going this frame
        private float inputHeldSince = -1f;

        // manual aim arrow (right stick / arrow keys)
        private const float AimSnapAngle = 25f;
        private bool aimSet;
        private float aimShowUntil;
        private GameObject arrow;
        private float lastArrowBodies;
        private Vector3 aimDir = Vector3.forward;
        private List<Rigidbody> arrowBodies = new();
        private const float FrontAngle  = 70f;  // what counts as "in front" of you when you're steering
        private const float BehindAngle = 110f; // beyond this, someone is behind you
        private const float BehindRange = 10f;  // within this, "behind" counts

        // ===================================================== input

        public override void OnUpdate()
        {
            // Runs first so last frame's shake offset is removed before anything else this frame,
            // and offsets never pile up across frames.
            UndoShake();
            CartoonFx.Update();
            Beasts.Tick();
            TrackInput();
            TrackAim();

            var kb = Keyboard.current;
            var pad = Gamepad.current;

            // A jump in a match tells Beasts which beast is yours.
            bool jump =
                (kb != null && kb[Key.Space].wasPressedThisFrame) ||
                (pad != null && pad.buttonSouth.wasPressedThisFrame);
            if (jump && Beasts.InMatch() && !Beasts.MenuIsOpen) Beasts.OnJumpPressed();

            bool tap =
                (kb != null && kb[Key.R].wasPressedThisFrame) ||
                (pad != null && pad.buttonEast.wasPressedThisFrame);
            if (!tap) return;

            if (Time.time - lastTapTime <= DoubleTapWindow)
            {
                // Clearing the tap time makes a third quick tap start a new pair instead of
                // triggering again. The pair is consumed even if cooldown, phase or CanUsePowers
                // refuses the roar.
                lastTapTime = -10f;
                if (phase == Phase.Idle && Time.time - lastBlastTime >= Cooldown && Beasts.CanUsePowers())
                    blastQueued = true;
            }
            else lastTapTime = Time.time;
        }

        public override void OnFixedUpdate()
        {
            try
            {
                // Keep track of where you're going while idle, so the facing is current
                // when the roar starts.
                TrackMoveDirection();
                // The request comes from OnUpdate but is acted on here, so all velocity changes
                // happen on a physics step.
                if (blastQueued) { blastQueued = false; StartRoar(); }
                if (phase == Phase.Brace) DoBrace();
                else if (phase == Phase.Blast) DoBlast();
            }
            catch (System.Exception e) { LoggerInstance.Error($"[Roar] Error: {e}"); phase = Phase.Idle; }
        }

        // ===================================================== aiming

        // The learned pivot is saved as "bodyName|axisIndex".
        private static string FacingFile =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "UserData", "NorvezoRoarFacing.txt");

        private void ResetFacing()
        {
            torso = null;
            facingSamples = 0;
            // learnedAxis and torsoName are not cleared here. If the file is missing or
            // unreadable, the values from earlier in this session stay in use.
            for (int i = 0; i < 6; i++) axisScore[i] = 0f;
            lastInputDir = Vector3.zero;
            inputHeldSince = -1f;
            LoadFacing();
        }

        private void LoadFacing()
        {
            try
            {
                if (!System.IO.File.Exists(FacingFile)) return;
                var parts = System.IO.File.ReadAllText(FacingFile).Trim().Split('|');
                // Only "name|index" with exactly one '|' and an index in 0..5 is accepted. A body
                // name containing '|' therefore never loads.
                if (parts.Length == 2 && int.TryParse(parts[1], out int axis) && axis >= 0 && axis < 6)
                { torsoName = parts[0]; learnedAxis = axis; }
            }
            catch (System.Exception) { }
        }

        private void SaveFacing()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FacingFile));
                System.IO.File.WriteAllText(FacingFile, torsoName + "|" + learnedAxis);
                LoggerInstance.Msg("[Roar] Learned which way your beast faces (saved for next time)");
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Index order matters: saved files store these numbers. 0/1 are ±forward, 2/3 ±right, and
        /// 4/5 ±up.
        /// </summary>
        private static Vector3 Axis(Transform t, int i) => i switch
        {
            0 => t.forward, 1 => -t.forward, 2 => t.right, 3 => -t.right, 4 => t.up, _ => -t.up,
        };

        // The body whose axis is your facing: the saved one if it exists, otherwise the
        // body closest to the centre, preferring chest/torso/spine/body names.
        private Rigidbody FindTorso(List<Rigidbody> bodies)
        {
            if (!string.IsNullOrEmpty(torsoName))
                foreach (var r in bodies) if (r != null && r.name == torsoName) return r;

            Vector3 center = Beasts.AveragePosition(bodies);
            Rigidbody best = null; float bestDist = float.MaxValue;
            foreach (var r in bodies)
            {
                if (r == null) continue;
                string n = r.name.ToLowerInvariant();
                float d = (r.position - center).sqrMagnitude;
                // Halving the distance on the name match: d is squared, so a factor of 0.25 makes
                // a chest 0.6 units from the centre score like a plain body 0.3 units away.
                if (n.Contains("chest") || n.Contains("torso") || n.Contains("spine") || n.Contains("body")) d *= 0.25f;
                if (d < bestDist) { bestDist = d; best = r; }
            }
            // A different body means the saved axis no longer applies; learn it again.
            if (best != null && torsoName != best.name) { torsoName = best.name; learnedAxis = -1; }
            return best;
        }


        // what's being held THIS frame, and since when it has been held steadily.
        private void TrackInput()
        {
            Vector3 dir = HeldDirection(out _);
            if (dir.sqrMagnitude > 0.5f)
            {
                if (inputHeldSince < 0f || Vector3.Angle(dir, lastInputDir) > 30f) inputHeldSince = Time.time;
                lastInputDir = dir;
            }
            else inputHeldSince = -1f;
        }

        private float lastTrack;
        // Runs every 0.1 s while idle, so the direction you were last going stays current.
        private void TrackMoveDirection()
        {
            // Throttled to once per 0.1 s and only while idle. The learning rates above are per
            // sample, not per step.
            if (phase != Phase.Idle || Time.time - lastTrack < 0.1f) return;
            lastTrack = Time.time;
            if (!Beasts.InMatch()) return;

            Transform root = Beasts.GetMyRoot();
            if (root == null) return;
            var bodies = Beasts.GetBodies(root);
            if (bodies.Count == 0) return;

            Vector3 vel = Beasts.AverageVelocity(bodies);
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            // Below 0.4 the last real direction is kept, so stopping doesn't erase it.
            if (flat.magnitude > 0.4f) lastMoveDir = flat.normalized;

            // Learn YOUR body's pivot: while you hold a direction on flat ground, the body axis
            // that agrees with it most often is your facing.
            if (torso == null) torso = FindTorso(bodies);
            if (torso == null) return;

            // Needs a direction held steadily for over 0.4 s. TrackInput restarts the clock when
            // the direction swings past 30°.
            bool holding = inputHeldSince > 0f && Time.time - inputHeldSince > 0.4f;
            bool flatGround = Mathf.Abs(vel.y) < 2f;             // airborne motion isn't useful evidence
            // Nearly standing still while holding a direction still counts, for example when
            // pushing against something. When moving, the motion must roughly agree with the
            // input.
            bool goingTheWay = flat.magnitude < 0.3f || Vector3.Dot(flat.normalized, lastInputDir) > 0.3f;
            if (!holding || !flatGround || !goingTheWay) return;

            for (int i = 0; i < 6; i++)
            {
                var a = Axis(torso.transform, i); a.y = 0f;
                // 0.09 is 0.3 squared. An axis whose horizontal part is under 0.3, that is within
                // about 17.5° of vertical, cannot be a facing and neither gains nor loses score.
                if (a.sqrMagnitude < 0.09f) continue;    // too upright to be a facing
                // Exponential memory: old evidence decays by 0.97 per sample. A steady agreement
                // of 1 converges to 1 / 0.03 ≈ 33, and half the weight is gone after about 23
                // samples (about 2.3 s at one sample per 0.1 s). Skipped axes keep their score
                // undecayed.
                axisScore[i] = axisScore[i] * 0.97f + Vector3.Dot(a.normalized, lastInputDir);
            }
            facingSamples++;
            // facingSamples only resets in ResetFacing. After the first 15 good samples (at least
            // 1.5 s of tracking), every later sample re-picks the best axis.
            if (facingSamples >= FacingSamplesNeeded)
            {
                int best = 0;
                for (int i = 1; i < 6; i++) if (axisScore[i] > axisScore[best]) best = i;
                bool changed = best != learnedAxis;
                learnedAxis = best;
                // Writes the file when the winning axis changes, and once per session even when it
                // doesn't.
                if (changed || !savedThisSession)
                {
                    SaveFacing();
                    savedThisSession = true;
                }
            }
        }
        private bool savedThisSession;

        private int facingSamples;
        private const int FacingSamplesNeeded = 15;

        // The direction your beast faces: the learned body axis once known, otherwise the
        // stick, the last stick direction, and finally away from the camera's forward.
        private Vector3 FacingDirection(out string source)
        {
            var held = HeldDirection(out Vector3 camFwd);

            if (learnedAxis >= 0)
            {
                if (torso == null) torso = FindTorso(myBodies);
                if (torso != null && learnedAxis >= 0)
                {
                    var axis = Axis(torso.transform, learnedAxis); axis.y = 0f;
                    // 0.05 is about 0.22 squared. A near-vertical axis falls through to the
                    // input-based choices.
                    if (axis.sqrMagnitude > 0.05f) { source = "body"; return axis.normalized; }
                }
            }

            // otherwise your INPUT decides -- what you're holding, or what you last held
            if (held.sqrMagnitude > 0.5f) { source = "stick"; return held; }
            if (lastInputDir.sqrMagnitude > 0.5f) { source = "last stick direction"; return lastInputDir; }

            source = "start of match";
            // Last resort when nothing has been held yet: the reverse of the flat camera forward.
            return -camFwd;
        }

        // ===================================================== who to hit

        // Any joint that connects one of my bodies to another beast's body means that
        // beast is holding on to me (or I to it).
        private Transform GrabbedOpponent()
        {
            try
            {
                foreach (var j in Object.FindObjectsOfType<Joint>())
                {
                    if (j == null) continue;
                    var a = j.GetComponent<Rigidbody>();
                    var b = j.connectedBody;
                    if (a == null || b == null) continue;
                    bool aMine = myIds.Contains(a.GetInstanceID());
                    bool bMine = myIds.Contains(b.GetInstanceID());
                    // Equal flags mean the joint is inside my own body or doesn't touch me at all.
                    if (aMine == bMine) continue;
                    var theirs = aMine ? b : a;
                    var theirRoot = Beasts.GetBeastRoot(theirs.transform);
                    if (Beasts.IsBeast(theirRoot) && theirRoot.GetInstanceID() != myRoot.GetInstanceID())
                        return theirRoot;
                }
            }
            catch (System.Exception) { }
            return null;
        }

        // Flat camera forward/right, used to turn stick input into world directions.
        private static void CameraBasis(out Vector3 fwd, out Vector3 right)
        {
            fwd = Vector3.forward;
            right = Vector3.right;
            var cam = Camera.main;
            if (cam == null) return;
            fwd = cam.transform.forward; fwd.y = 0f;
            right = cam.transform.right; right.y = 0f;
            // A camera looking straight down has no flat forward, so world forward is used
            // instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            right.Normalize();
        }

        // Right stick / arrow keys set the manual aim and show the arrow for a second.
        private void TrackAim()
        {
            float x = 0f, y = 0f;
            try
            {
                var pad = Gamepad.current;
                if (pad != null)
                {
                    Vector2 stick = pad.rightStick.ReadValue();
                    x = stick.x; y = stick.y;
                }
                var kb = Keyboard.current;
                if (kb != null)
                {
                    if (kb[Key.UpArrow].isPressed) y++;
                    if (kb[Key.DownArrow].isPressed) y--;
                    if (kb[Key.RightArrow].isPressed) x++;
                    if (kb[Key.LeftArrow].isPressed) x--;
                }
            }
            catch (System.Exception) { }

            CameraBasis(out Vector3 fwd, out Vector3 right);
            Vector3 dir = right * x + fwd * y;
            // Below 0.4 the stick is treated as resting. Once set, manual aim stays on until the
            // next scene load, because only scene init clears aimSet.
            if (dir.magnitude > 0.4f)
            {
                aimDir = dir.normalized;
                aimSet = true;
                aimShowUntil = Time.time + 1f;
            }
            UpdateArrow();
        }

        private void UpdateArrow()
        {
            try
            {
                // Shown for one second after aiming, and for the whole brace and blast.
                bool show = aimSet && (Time.time < aimShowUntil || phase != Phase.Idle);
                if (show && phase == Phase.Idle && (!Beasts.InMatch() || Beasts.MenuIsOpen)) show = false;
                if (!show)
                {
                    if (arrow != null) arrow.SetActive(false);
                    return;
                }

                // During a roar, the root captured at its start is used so the arrow stays on the
                // roaring beast.
                Transform root = phase != Phase.Idle ? myRoot : Beasts.GetMyRoot();
                if (root == null) return;
                // Body list refreshed at most every 0.5 s.
                if (Time.time - lastArrowBodies > 0.5f || arrowBodies.Count == 0)
                {
                    arrowBodies = Beasts.GetBodies(root);
                    lastArrowBodies = Time.time;
                }
                if (arrowBodies.Count == 0) return;

                if (arrow == null) arrow = BuildArrow(root);
                if (arrow == null) return;
                arrow.SetActive(true);

                Vector3 head = Vector3.zero;
                bool found = false;
                foreach (var r in arrowBodies)
                    if (r != null && r.name.ToLowerInvariant().Contains("head")) { head = r.position; found = true; break; }
                if (!found) head = Beasts.AveragePosition(arrowBodies) + Vector3.up * 0.8f;

                // while roaring the arrow shows the actual blast direction
                Vector3 dir = phase != Phase.Idle ? new Vector3(blastDir.x, 0f, blastDir.z) : aimDir;
                if (dir.sqrMagnitude < 0.01f) dir = aimDir;
                arrow.transform.position = head + Vector3.up * 1.3f;
                arrow.transform.rotation = Quaternion.LookRotation(dir.normalized);
            }
            catch (System.Exception) { }
        }

        // A shaft and two head bars, pointing along local +Z.
        private GameObject BuildArrow(Transform root)
        {
            var mat = CartoonFx.AimMaterial(root);
            if (mat == null) return null;

            var go = new GameObject("NorvezoAimArrow");
            AddBar(go.transform, mat, new Vector3(0f, 0f, 0.5f), Quaternion.identity, new Vector3(0.14f, 0.07f, 1f));
            Vector3 tip = new Vector3(0f, 0f, 1.05f);
            for (int side = -1; side <= 1; side += 2)
            {
                Quaternion rot = Quaternion.Euler(0f, 35f * side, 0f);
                Vector3 along = rot * Vector3.forward;
                // Each head bar is 0.5 long and centred 0.25 back from the tip along its own ±35°
                // direction, so one end meets at z = 1.05, just past the 1-long shaft.
                AddBar(go.transform, mat, tip - along * 0.25f, rot, new Vector3(0.14f, 0.07f, 0.5f));
            }
            return go;
        }

        private static void AddBar(Transform parent, Material m, Vector3 localPos, Quaternion localRot, Vector3 scale)
        {
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = bar.GetComponent<Collider>();
            // Without a collider the arrow never enters the physics scene or the object blast.
            if (col != null) Object.Destroy(col);
            var rend = bar.GetComponent<Renderer>();
            rend.sharedMaterial = m;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            bar.transform.SetParent(parent, false);
            bar.transform.localPosition = localPos;
            bar.transform.localRotation = localRot;
            bar.transform.localScale = scale;
        }

        // Left stick / WASD as a flat world direction, or zero when nothing is held.
        private Vector3 HeldDirection(out Vector3 camFwd)
        {
            CameraBasis(out camFwd, out Vector3 right);

            float x = 0f, y = 0f;
            try
            {
                var pad = Gamepad.current;
                if (pad != null)
                {
                    Vector2 stick = pad.leftStick.ReadValue();
                    x = stick.x; y = stick.y;
                }
                var kb = Keyboard.current;
                if (kb != null)
                {
                    if (kb[Key.W].isPressed) y++;
                    if (kb[Key.S].isPressed) y--;
                    if (kb[Key.D].isPressed) x++;
                    if (kb[Key.A].isPressed) x--;
                }
            }
            catch (System.Exception) { }

            Vector3 dir = right * x + camFwd * y;
            // The result is unit length or zero, so callers' sqrMagnitude > 0.5 checks just mean
            // "something is held".
            return dir.magnitude > 0.3f ? dir.normalized : Vector3.zero;
        }

        // The closest beast within maxAngle of your facing wins.  Also reports whether
        // someone is standing close behind you.
        private Transform PickTarget(Vector3 myPos, Vector3 facing, out bool someoneBehind, float maxAngle = FrontAngle)
        {
            Transform best = null;
            float bestScore = float.MaxValue;
            someoneBehind = false;
            foreach (var r in Beasts.AllBeastRoots())
            {
                if (r == null || r.GetInstanceID() == myRoot.GetInstanceID()) continue;
                var bodies = Beasts.GetBodies(r);
                if (bodies.Count == 0) continue;
                Vector3 delta = Beasts.AveragePosition(bodies) - myPos;
                // Beasts on another level, more than 6 units up or down, are ignored.
                if (Mathf.Abs(delta.y) > 6f) continue;   // too far above or below

                delta.y = 0f; float dist = delta.magnitude;
                if (dist > TargetRange) continue;

                // Under 0.1 apart the angle is undefined, so the beast counts as dead ahead.
                float angle = dist > 0.1f ? Vector3.Angle(facing, delta) : 0f;
                // Checked before the angle filter, so beasts behind are reported even though they
                // can never be chosen.
                if (angle > BehindAngle && dist <= BehindRange) someoneBehind = true;
                if (angle > maxAngle) continue;

                // Distance weighted by angle. 10 away at 45° scores 15, while 12 away dead ahead
                // scores 12 and wins.
                float score = dist * (1f + angle / 90f);   // closer and more in front wins
                if (score < bestScore) { bestScore = score; best = r; }
            }
            return best;
        }

        // ===================================================== the blast

        private void StartRoar()
        {
            myRoot = Beasts.GetMyRoot();
            if (myRoot == null) return;

            if (!Beasts.HasMe)
                LoggerInstance.Msg("[Roar] Not sure which beast is you yet -- jump once (A/Space) to lock on");

            myBodies = Beasts.GetBodies(myRoot);
            if (myBodies.Count == 0) return;
            myIds.Clear();
            foreach (var r in myBodies) myIds.Add(r.GetInstanceID());
            alreadyHit.Clear();
            Vector3 center = Beasts.AveragePosition(myBodies);
            grabbing = false;

            if (aimSet)
            {
                // Manual arrow: fire where the arrow points.  A beast holding you that is
                // roughly in the aimed direction becomes the target; otherwise the blast
                // snaps onto a beast close to the arrow, if any.
                facingDir = aimDir;
                blastDir = aimDir;
                target = null;
                Transform gripped = GrabbedOpponent();
                if (gripped != null)
                {
                    Vector3 toThem = Beasts.AveragePosition(Beasts.GetBodies(gripped)) - center;
                    toThem.y = 0f;
                    // A grabbing beast is only taken when it is within 70° of the arrow or nearly
                    // on top of you. Otherwise the arrow's own snap decides.
                    if (toThem.sqrMagnitude < 0.01f || Vector3.Angle(aimDir, toThem) < FrontAngle)
                    {
                        target = gripped;
                        grabbing = true;
                    }
                }
                if (target == null) target = PickTarget(center, aimDir, out _, AimSnapAngle);
                if (target != null) blastDir = AimAt(target);      // the blast drives onto whoever's there, up or flat
                LoggerInstance.Msg($"[Roar] Manual aim{(target != null ? $" -- snapped onto '{target.name}'" : " -- firing where the arrow points")}");
            }
            else
            {
                facingDir = FacingDirection(out string facingSource);

                // someone actually holding this beast beats the facing cone
                Transform gripped = GrabbedOpponent();
                bool someoneBehind = false;
                if (gripped != null)
                {
                    target = gripped;
                    grabbing = true;
                    blastDir = AimAt(target);
                    var flat = new Vector3(blastDir.x, 0f, blastDir.z);
                    if (flat.sqrMagnitude > 0.01f) facingDir = flat.normalized;
                    LoggerInstance.Msg($"[Roar] Roaring at the player you're holding: '{target.name}'");
                }
                else target = PickTarget(center, facingDir, out someoneBehind, FrontAngle);   // steering: commit, don't spin around
                // Grabbed wins outright -- the way to get clear of a hold is to blast whoever has it.
                if (grabbing) { }
                else if (target != null)
                {
                    blastDir = AimAt(target);
                    LoggerInstance.Msg($"[Roar] Facing from {facingSource} -- locked onto player '{target.name}' in front");
                }
                else if (someoneBehind)
                {
                    // Nobody in front but someone right behind you: cancel instead of wasting the roar.
                    CartoonFx.Fizzle(HeadPosition(), myRoot);
                    LoggerInstance.Msg("[Roar] Cancelled -- opponent is behind you. Turn to face them!");
                    phase = Phase.Idle;
                    return;
                }
                else
                {
                    blastDir = facingDir;
                    LoggerInstance.Msg($"[Roar] Facing from {facingSource} -- nobody in front, firing straight ahead");
                }
            }

            // Per-roar lists start empty before the brace, so nothing from the last roar is pushed
            // again.
            victims.Clear(); objects.Clear(); checkedIds.Clear();
            phase = Phase.Brace;
            phaseStart = Time.time;
            Sfx.Play("roar", 1f);
            Sfx.Play("charge", 0.5f);
        }

        // Where to fire: the target's body centre, not its root (the root sits on the floor).
        // Also produces a limited up/down component toward them.
        private Vector3 AimAt(Transform root)
        {
            var bodies = Beasts.GetBodies(root);
            Vector3 toThem = Beasts.AveragePosition(bodies) - HeadPosition();
            var flat = new Vector3(toThem.x, 0f, toThem.z);
            // A target straight above or below gives no horizontal direction, so the current
            // blastDir is kept.
            if (flat.sqrMagnitude < 0.01f) return blastDir;
            // Dividing by at least 1 stops close targets producing steep slopes. The ±0.35 clamp
            // caps the tilt at about 19°. For example, 2 up at 4 away gives 0.5, which is clamped
            // to 0.35.
            float rise = Mathf.Clamp(toThem.y / Mathf.Max(1f, flat.magnitude), -0.35f, 0.35f);
            return (flat.normalized + Vector3.up * rise).normalized;
        }

        // The head body, or a point above the body centre if there is no head.
        private Vector3 HeadPosition()
        {
            foreach (var r in myBodies)
                if (r != null && r.name.ToLowerInvariant().Contains("head")) return r.position;
            return Beasts.AveragePosition(myBodies) + Vector3.up * 0.8f;
        }

        private void DoBrace()
        {
            // Leaving the brace this way skips the blast and does not start the cooldown.
            if (Beasts.MeDowned || Beasts.MenuIsOpen) { phase = Phase.Idle; return; }
            float t = Mathf.Clamp01((Time.time - phaseStart) / BraceTime);

            foreach (var r in myBodies)
            {
                if (r == null) continue;
                // Horizontal speed is cut to 80% every physics step. After five steps only about
                // 33% is left, which plants the beast for the brace.
                var v = r.velocity; v.x *= 0.8f; v.z *= 0.8f; r.velocity = v;
            }

            // Only re-aim at a target that is still in front of you (or holding you).
            if (target != null && Beasts.IsBeast(target))
            {
                var aim = AimAt(target);
                var flat = new Vector3(aim.x, 0f, aim.z);
                // The target is followed only while it stays within FrontAngle of the committed
                // facing, or while it is grabbing. This keeps a target that dodges behind from
                // swinging the blast around.
                if (grabbing || Vector3.Angle(facingDir, flat) <= FrontAngle) blastDir = aim;
            }

            CartoonFx.Charge(HeadPosition(), myRoot, t);

            if (t >= 1f)
            {
                phase = Phase.Blast;
                phaseStart = Time.time;
                lastStream = Time.time;

                Vector3 mouth = HeadPosition() + blastDir * 0.6f;
                CartoonFx.RoarBurst(mouth, blastDir, myRoot, Range);
                Sfx.Play("zap", 0.8f);
                Shake(0.35f, 0.72f);

                // recoil
                foreach (var r in myBodies)
                    if (r != null) r.AddForce(-blastDir * Recoil, ForceMode.VelocityChange);

                RefreshVictims(mouth);
                BlowObjects(mouth, firstHit: true);
                LoggerInstance.Msg($"[Roar] BLAST! {victims.Count} player(s) caught");
            }
        }


        private void DoBlast()
        {
            float t = Time.time - phaseStart;
            Vector3 mouth = HeadPosition() + blastDir * 0.6f;

            // hold the line against yourself
            foreach (var r in myBodies)
            {
                if (r == null) continue;
                var v = r.velocity; v.x *= 0.85f; v.z *= 0.85f; r.velocity = v;
            }

            // Every 0.15 s across the 1.2 s blast, about 8 ticks, the cone is re-scanned for new
            // beasts and objects. The push below runs every step.
            if (Time.time - lastStream >= StreamEvery)
            {
                lastStream = Time.time;
                CartoonFx.RoarStream(mouth, blastDir, myRoot, Range);
                RefreshVictims(mouth);
                BlowObjects(mouth, firstHit: false);
            }
            PushVictims();

            // Cooldown is measured from the end of the blast. A full roar is 0.25 s brace plus 1.2
            // s blast, then 3 s before the next one.
            if (t >= BlastTime) { phase = Phase.Idle; lastBlastTime = Time.time; }
        }

        // ===================================================== what's caught

        private bool InCone(Vector3 origin, Vector3 point)
        {
            var d = point - origin;
            // The cone is flat: anything more than 4 units above or below the mouth is out.
            if (Mathf.Abs(d.y) > 4f) return false;

            var flat = d; flat.y = 0f;
            var dir = new Vector3(blastDir.x, 0f, blastDir.z);
            float dist = flat.magnitude;
            if (dist < 0.1f) return true;
            float angle = Vector3.Angle(dir, flat);

            // Close in: a wider angle, so a beast right at your side is hit too.
            if (dist <= CloseRange && angle <= 90f) return true;

            // A 40° half-angle at 16 units is a mouth about 2 × 16 × tan 40° ≈ 27 units wide at
            // the far end.
            return dist <= Range && angle <= ConeAngle;
        }

        // Re-check every beast each stream tick, so someone who just stepped into the
        // cone gets caught too -- but only launch them the first time.
        private void RefreshVictims(Vector3 origin)
        {
            foreach (var r in Beasts.AllBeastRoots())
            {
                if (r == null || r.GetInstanceID() == myRoot.GetInstanceID()) continue;
                int id = r.GetInstanceID();

                bool already = false;
                foreach (var v in victims) if (v.root != null && v.root.GetInstanceID() == id) { already = true; break; }
                if (already) continue;

                var bodies = Beasts.GetBodies(r);
                if (bodies.Count == 0) continue;
                var theirPos = Beasts.AveragePosition(bodies);

                // The locked target only needs to be within 20 units in straight-line distance,
                // even outside the cone.
                bool locked = target != null && target.GetInstanceID() == id &&
                              Vector3.Distance(origin, theirPos) <= TargetRange;
                if (!locked && !InCone(origin, theirPos)) continue;

                // Once caught, a beast stays a victim for the rest of the roar and is pushed every
                // step, even after leaving the cone. Its body list is the one taken at this
                // moment.
                victims.Add(new Victim { root = r, bodies = bodies });

                if (alreadyHit.Add(id))          // launch only once per roar
                {
                    Vector3 away = AwayFromMe(theirPos);
                    foreach (var rb in bodies)
                    {
                        if (rb == null) continue;
                        // Velocity is replaced, not added: whatever the victim was doing, it
                        // leaves at 55 horizontally and 16 up.
                        rb.velocity = away * LaunchSpeed + Vector3.up * LaunchUp;
                        rb.AddTorque(Random.insideUnitSphere * 10f, ForceMode.VelocityChange);
                        rb.WakeUp();
                    }
                    CartoonFx.RoarChain(origin, theirPos, myRoot);
                    LoggerInstance.Msg($"[Roar] Blasted '{r.name}'{(locked ? " (target)" : "")}");
                }
            }
        }

        private void BlowObjects(Vector3 origin, bool firstHit)
        {
            int n = 0;
            // Broadphase: a sphere centred half the range ahead along the blast, then the
            // cone test decides.
            Vector3 centre = origin + blastDir * (Range * 0.5f);
            // The sphere is centred 8 units ahead with radius 9.6. Along the blast it reaches from
            // 1.6 behind the mouth to 17.6 ahead.
            foreach (var c in Physics.OverlapSphere(centre, Range * 0.6f))
            {
                // At most 40 objects per roar in total, because objects is only cleared when a
                // roar starts.
                if (objects.Count >= MaxObjects) break;
                if (c == null) continue;
                var r = c.attachedRigidbody;
                if (r == null || r.isKinematic) continue;

                int id = r.GetInstanceID();
                // checkedIds stops several colliders on one body from launching it twice.
                if (myIds.Contains(id) || !checkedIds.Add(id)) continue;

                var lowerName = r.name?.ToLowerInvariant() ?? "";
                if (lowerName.StartsWith("actor")) continue;

                var owner = Beasts.GetBeastRoot(r.transform);
                if (Beasts.IsBeast(owner))
                {
                    bool isMine = false;
                    // Bodies belonging to a beast are left to RefreshVictims. Loose objects
                    // parented under a beast are still blown.
                    foreach (var mine in Beasts.GetBodies(owner)) if (mine.GetInstanceID() == id) { isMine = true; break; }
                    if (isMine) continue;
                }

                // An object outside the cone is forgotten again, so a later tick can catch it if
                // it drifts in.
                if (!InCone(origin, r.position)) { checkedIds.Remove(id); continue; }

                objects.Add(r);
                r.velocity = blastDir * ObjectLaunch + Vector3.up * ObjectLaunchUp;
                r.AddTorque(Random.insideUnitSphere * 12f, ForceMode.VelocityChange);
                r.WakeUp();
                n++;
            }
            if (n > 0) LoggerInstance.Msg($"[Roar] Blew away {n} object(s)");
        }

        private void PushVictims()
        {
            foreach (var r in objects)
            {
                if (r == null) continue;
                float along = Vector3.Dot(r.velocity, blastDir);
                // Only the missing speed along the blast is added. An object already at 10 gets
                // +20, and one faster than 30 is left untouched.
                if (along < ObjectPush) r.velocity += blastDir * (ObjectPush - along);
                r.WakeUp();
            }

            foreach (var v in victims)
            {
                if (v.root == null) continue;
                Vector3 pushDir = AwayFromMe(Beasts.AveragePosition(v.bodies));
                foreach (var r in v.bodies)
                {
                    if (r == null) continue;
                    var vel = r.velocity;
                    float along = Vector3.Dot(vel, pushDir);
                    if (along < PushSpeed) vel += pushDir * (PushSpeed - along);
                    // A floor on upward speed keeps victims off the ground for the whole blast.
                    if (vel.y < KeepAirborne) vel.y = KeepAirborne;
                    r.velocity = vel;
                    r.WakeUp();
                }
            }
        }

        // Away from me, but still largely the way I'm firing.
        private Vector3 AwayFromMe(Vector3 theirPos)
        {
            var firing = new Vector3(blastDir.x, 0f, blastDir.z).normalized;
            var direct = theirPos - Beasts.AveragePosition(myBodies);
            direct.y = 0f;
            if (direct.sqrMagnitude < 0.01f) return firing;
            direct.Normalize();
            // A victim behind me is pushed straight along the firing direction, never back toward
            // me.
            if (Vector3.Dot(direct, firing) < 0f) direct = firing;    // never reverse it
            // A 60/40 blend. A victim straight to the side is pushed about 34° off the firing line
            // (atan 0.4/0.6).
            return (firing * 0.6f + direct * 0.4f).normalized;
        }

        // ===================================================== screen shake

        private void Shake(float strength, float duration)
        {
            shakeStrength = strength; shakeDuration = duration;
            shakeUntil = Time.time + duration;
        }

        public override void OnLateUpdate()
        {
            try
            {
                var cam = Camera.main;
                if (cam == null || Time.time >= shakeUntil) return;
                // Fades linearly from 1 to 0 over the shake. With strength 0.35 and duration 0.72,
                // at 0.36 s left the fade is 0.5 and the offset is at most 0.175 units.
                float fade = (shakeUntil - Time.time) / shakeDuration;
                shakeOffset = Random.insideUnitSphere * shakeStrength * fade;
                cam.transform.position += shakeOffset;
                shakenPos = cam.transform.position;
                shakeApplied = true;
            }
            catch (System.Exception) { shakeUntil = 0f; }
        }

        private void UndoShake()
        {
            if (!shakeApplied) return;
            shakeApplied = false;
            try
            {
                var cam = Camera.main;
                // The offset is only taken back if the camera still sits where the shake put it.
                // If something else moved the camera since the last late update, that new position
                // is left alone and the stale offset is dropped.
                if (cam != null && cam.transform.position == shakenPos)
                    cam.transform.position -= shakeOffset;
            }
            catch (System.Exception) { }
        }
    }
}
