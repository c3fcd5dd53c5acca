using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace JalriNor
{
    // Finds the local player's beast and decides whether powers may run:
    // only in a real match, with no menu open and the beast not lying down.
    // A beast is found through its hand collider; its root is the highest
    // parent that still holds just that one hand.
    internal static class Beasts
    {
        public const string HandName = "actor_leftHand_collider";

        static readonly HashSet<string> moddedScenes = new HashSet<string>();

        // Menu and loading scenes carry one of these words in their name and never count as a match
        static readonly string[] BlockedSceneWords = new string[] {
            "menu", "lobby", "title", "load", "boot", "splash", "intro",
            "credits", "customi", "container", "crane", "truck" };

        static List<string> userBlocked;

        // Extra words from UserData/NorvezoBlockedMaps.txt, one per line, '#' starts a comment line
        static List<string> UserBlocked()
        {
            // The list is read once and kept, so edits to the file need a restart. After a read
            // error the partly filled list stays cached.
            if (userBlocked != null) return userBlocked;
            userBlocked = new List<string>();
            try
            {
                string f = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Application.dataPath), "UserData", "NorvezoBlockedMaps.txt");
                if (System.IO.File.Exists(f))
                {
                    foreach (string line in System.IO.File.ReadAllLines(f))
                    {
                        string t = line.Trim().ToLowerInvariant();
                        // Entries are lowercased to match SceneAllowed. Matching is by substring,
                        // so a one-letter entry blocks every scene whose name contains that
                        // letter.
                        if (t.Length > 0 && !t.StartsWith("#")) userBlocked.Add(t);
                    }
                    MelonLoader.MelonLogger.Msg("[Maps] Blocked by you: " + string.Join(", ", userBlocked));
                }
            }
            catch (System.Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[Maps] Couldn't read NorvezoBlockedMaps.txt: " + ex.Message);
            }
            return userBlocked;
        }

        public static bool SceneAllowed(string sceneName)
        {
            string n = (sceneName ?? "").ToLowerInvariant();
            // Substring match: any scene whose name contains "load" anywhere is blocked, not only
            // loading screens.
            foreach (string w in BlockedSceneWords) if (n.Contains(w)) return false;
            foreach (string w in UserBlocked())     if (n.Contains(w)) return false;
            return true;
        }

        public static bool InMatch()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (!SceneAllowed(scene)) return false;   // menus are blocked even if a hand is present
            // This is keyed by the exact scene name passed to CheckScene, not the normalized one.
            // Nothing shown ever removes an entry.
            if (moddedScenes.Contains(scene)) return false;   // custom map
            return GameObject.Find(HandName) != null;
        }

        // Marks a scene as a custom map when its name matches an entry in the
        // Mods folder or it holds a custom-map component
        public static void CheckScene(int buildIndex, string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return;
            bool modded = false; string why = "";

            string norm = Norm(sceneName);
            // Names shorter than 3 characters after Norm are never matched. Example: the file
            // "Cool_Map_v2.txt" adds "coolmapv2", "cool" and "map", so a scene named "Map" is
            // flagged.
            if (norm.Length >= 3 && ModNames().Contains(norm)) { modded = true; why = "name matches something in your Mods folder"; }

            // A custom map may use any name, so look at its components as well
            if (!modded)
            {
                try
                {
                    // Lookup errors are swallowed below, so a scene whose components can't be read
                    // counts as an official map.
                    Scene sc = SceneManager.GetSceneByName(sceneName);
                    foreach (GameObject root in sc.GetRootGameObjects())
                    {
                        foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            if (mb == null) continue;
                            string n = mb.GetIl2CppType().FullName ?? "";
                            if (!(n.Contains("CementGB") || n.Contains("GBMDK") || n.Contains("Cement."))) continue;
                            modded = true; why = "contains custom-map component " + n; break;
                        }
                        if (modded) break;
                    }
                } catch (System.Exception) { }
            }

            if (modded) moddedScenes.Add(sceneName);
            MelonLoader.MelonLogger.Msg("[Maps] '" + sceneName + "' (build index " + buildIndex + ") -> "
                + (modded ? "CUSTOM MAP, powers off (" + why + ")" : "official map"));
        }

        static string Norm(string s)
        {
            var sb = new System.Text.StringBuilder();
            string low = (s ?? "").ToLowerInvariant();
            foreach (char c in low) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        static HashSet<string> modNames;

        // Names of every folder and non-dll file under the game's Mods folder,
        // whole and split into parts
        static HashSet<string> ModNames()
        {
            if (modNames != null) return modNames;
            modNames = new HashSet<string>();
            try
            {
                string gameDir = System.IO.Path.GetDirectoryName(Application.dataPath);
                string mods = System.IO.Path.Combine(gameDir, "Mods");
                // An empty set is cached when the folder is missing, so a Mods folder created
                // later is not seen.
                if (!System.IO.Directory.Exists(mods)) return modNames;

                var entries = new List<string>();
                entries.AddRange(System.IO.Directory.GetDirectories(mods, "*", System.IO.SearchOption.AllDirectories));
                foreach (string f in System.IO.Directory.GetFiles(mods, "*", System.IO.SearchOption.AllDirectories))
                    if (!f.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase)) entries.Add(f);

                foreach (string e in entries)
                {
                    string name = System.IO.Path.GetFileNameWithoutExtension(e);
                    modNames.Add(Norm(name));
                    // Part length is checked before Norm, so a part of 3 characters with
                    // punctuation can still add a shorter key.
                    foreach (string part in name.Split(new char[] { '-', '_', '.', ' ' }))
                        if (part.Length >= 3) modNames.Add(Norm(part));
                }
            }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("[Maps] Couldn't read Mods folder: " + ex.Message); }
            return modNames;
        }

        static bool menuWasOpen;
        static bool menuCached;
        /// <summary>
        /// -1 never equals a frame count, so the first read always computes.
        /// </summary>
        static int menuFrame = -1;

        // The menu counts as open while the game is paused or a UI element is selected
        public static bool MenuIsOpen
            { get
                {
                    // Checked once per frame, cached for the rest of it
                    if (menuFrame == Time.frameCount) return menuCached;
                    menuFrame = Time.frameCount;
                    bool open = false;
                    try
                    {
                        // A timeScale below 0.01 counts as paused, whether or not a menu object
                        // exists.
                        if (Time.timeScale < 0.01f) open = true;
                        else
                        {
                            EventSystem es = EventSystem.current;
                            if (es != null)
                            {
                                GameObject sel = es.currentSelectedGameObject;
                                if (sel != null && sel.activeInHierarchy) open = true;
                            }
                        }
                    }
                    catch (System.Exception) { }
                    menuCached = open; return open;
                }
            }

        public static bool MeDowned  { get { return downed; } }

        public static bool CanUsePowers()
        {
            if (!InMatch())   return false;   // not in a match, powers off
            if (MenuIsOpen)   return false;   // menu open
            // This uses unscaled time so the delay still runs while the game is paused.
            // menuClosedAt starts at -10, so the delay has already passed at startup.
            if (Time.unscaledTime - menuClosedAt < AfterMenuDelay) return false;   // menu just closed
            if (downed)       return false;   // knocked/laid down
            return true;
        }

        // Tracks menu open/close and whether our beast is lying down
        static void UpdateMenuAndDowned()
        {
            bool open = MenuIsOpen;
            // This must run before menuWasOpen is overwritten below, or the open-to-closed edge is
            // lost.
            if (menuWasOpen && !open) menuClosedAt = Time.unscaledTime;
            if (open != menuWasOpen)
            {
                string what = "";
                try
                {
                    if (Time.timeScale < 0.01f) what = "game paused";
                    else { EventSystem es = EventSystem.current; if (es != null && es.currentSelectedGameObject != null) what = "menu item '" + es.currentSelectedGameObject.name + "'"; }
                } catch (System.Exception) { }
                MelonLoader.MelonLogger.Msg(open ? ("[Menu] Menu open (" + what + ") -- powers off") : "[Menu] Menu closed -- powers back on");
            }
            menuWasOpen = open;

            // Down check runs at most every DetectDelay seconds
            if (Time.time - lastDownCheck < DetectDelay) return;
            lastDownCheck = Time.time;

            try
            {
                Transform root = GetMyRoot();
                // With no beast found, or no parts, the beast is treated as standing.
                if (root == null) { downed = false; return; }

                var parts = GetBodies(root);
                if (parts.Count == 0) { downed = false; return; }

                // Current body height compared with the tallest standing height seen
                float low = float.MaxValue, high = float.MinValue;
                bool hasHead = false;
                foreach (var r in parts)
                {
                    if (r == null) continue;
                    float y = r.position.y;
                    if (y < low) low = y;
                    // The head part gives the top when present
                    if (r.name.ToLowerInvariant().Contains("head")) { high = y; hasHead = true; }
                    else if (!hasHead && y > high) high = y;
                }
                float height = high - low;
                float speed  = AverageVelocity(parts).magnitude;

                // The standing height only learns while at rest, and it shrinks by 0.2% per check
                // so a stale maximum fades. With checks every 0.15 s, 100 checks (about 15 s)
                // leave 0.998^100 ≈ 0.82 of it.
                if (speed < 3f) standHeight = Mathf.Max(standHeight * 0.998f, height);   // slowly decaying standing height

                // Downed: at rest and less than half the standing height
                bool nowDowned = standHeight > 0.3f && height < standHeight * 0.5f && speed < 3f;
                if (nowDowned != downed)
                    MelonLoader.MelonLogger.Msg(nowDowned ? "[Me] Knocked out / lying down -- powers off" : "[Me] Back up -- powers on");
                downed = nowDowned;
            }
            catch (System.Exception) { downed = false; }
        }

        static Transform me;                 // our beast for this round
        static bool detecting;
        static float detectStart;
        const float DetectDelay = 0.15f;
        const float AfterMenuDelay = 0.4f;   // powers stay off this long after a menu closes
        static float menuClosedAt = -10f;
        static List<Snapshot> snapshots = new List<Snapshot>();
        class Snapshot { public Transform root; public List<Rigidbody> bodies; public float vy; }

        public static bool IsDetecting { get { return detecting; } }
        /// <summary>
        /// A locked beast stops counting once it no longer holds exactly one hand, or once it is
        /// destroyed.
        /// </summary>
        public static bool HasMe { get { return me != null && IsBeast(me); } }

        static float standHeight;          // tallest our beast has been while standing
        static bool downed;                // lying down or knocked out
        static float lastDownCheck;
        static bool loggedRoot;

        // New scene: forget the previous round's beast
        public static void ResetForScene()
        {
            // menuClosedAt and lastDownCheck carry over between scenes.
            standHeight = 0; downed = false;
            me = null; detecting = false; snapshots.Clear(); loggedRoot = false;
        }

        // On jump, record every beast's vertical speed; the one that rises is ours
        public static void OnJumpPressed()
        {
            // Once a beast is locked, or a check is running, further jump presses are ignored
            // until ResetForScene.
            if (detecting || HasMe) return;
            try
            {
                snapshots.Clear();
                foreach (Transform root in AllBeastRoots())
                {
                    var parts = GetBodies(root);
                    if (parts.Count == 0) continue;
                    snapshots.Add(new Snapshot { root = root, bodies = parts, vy = AverageVelocity(parts).y });
                }
                // With a single beast there is nothing to compare, so it is locked at once and no
                // timed check starts.
                if (snapshots.Count == 1) { LockOn(snapshots[0].root, "only beast in the match"); return; }
                if (snapshots.Count == 0) return;        // no beasts found

                detecting = true;
                detectStart = Time.time;
            }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("[Me] Detection failed: " + ex.Message); }
        }

        // Every frame; finishes the jump check once DetectDelay has passed
        public static void Tick()
        {
            UpdateMenuAndDowned();
            if (!detecting || Time.time - detectStart < DetectDelay) return;
            detecting = false;

            Snapshot best = null;
            // A beast must gain more than 1.5 in average vertical speed to be picked. On a tie the
            // first snapshot wins, because the comparison is strict.
            float bestRise = 1.5f;
            foreach (var s in snapshots)
            {
                if (s.root == null) continue;
                // Rise is the current average vertical speed minus the one recorded when jump was
                // pressed, so a beast already falling or rising is not favoured.
                float rise = AverageVelocity(s.bodies).y - s.vy;
                if (rise > bestRise) { bestRise = rise; best = s; }
            }

            if (best != null) LockOn(best.root, "it jumped when you pressed jump");
            else MelonLoader.MelonLogger.Msg("[Me] Couldn't tell which beast is you yet. Press jump while standing on the ground.");

            snapshots.Clear();
        }

        static void LockOn(Transform root, string why)
        {
            me = root;
            MelonLoader.MelonLogger.Msg("[Me] Locked onto '" + root.name + "' (" + why + ")");
        }

        // Our locked beast, or the beast of the first hand found
        public static Transform GetMyRoot()
        {
            // Without a lock this is whichever hand GameObject.Find returns first, which may
            // belong to another beast.
            if (HasMe) return me;
            var hand = GameObject.Find(HandName);
            if (hand == null) return null;
            return GetBeastRoot(hand.transform);
        }

        // One root per hand collider in the scene
        public static List<Transform> AllBeastRoots()
        {
            var found = new List<Transform>();
            var seen = new HashSet<int>();
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.name != HandName) continue;
                Transform root = GetBeastRoot(t);
                // Deduplicated by instance ID so each root appears once.
                if (seen.Add(root.GetInstanceID())) found.Add(root);
            }
            return found;
        }

        // Walks up while the parent holds no more than one hand
        public static Transform GetBeastRoot(Transform part)
        {
            Transform t = part;
            while (t.parent != null && CountHands(t.parent) <= 1) t = t.parent;
            return t;
        }

        // A beast root holds exactly one hand
        public static bool IsBeast(Transform root) =>
            root != null && CountHands(root) == 1;

        // Non-kinematic "actor" rigidbodies under the root; falls back to
        // the joint walk when fewer than 4 are found
        public static List<Rigidbody> GetBodies(Transform beastRoot)
        {
            var list = new List<Rigidbody>();
            if (beastRoot == null) return list;

            foreach (Rigidbody rb in beastRoot.GetComponentsInChildren<Rigidbody>())
            {
                if (rb == null || rb.isKinematic) continue;
                if (!rb.name.ToLowerInvariant().StartsWith("actor")) continue;
                list.Add(rb);
                // The cap keeps at most 60 bodies.
                if (list.Count >= 60) break;
            }

            string how = "names";
            // The joint walk result replaces the name result even if it finds fewer bodies.
            if (list.Count < 4)
            {
                list = JointWalk(beastRoot);
                how = "joints";
            }

            // Logged once per scene, for whichever beast is asked first.
            if (!loggedRoot)
            {
                loggedRoot = true;
                var names = new List<string>();
                for (int i = 0; i < list.Count && i < 6; i++) names.Add(list[i].name);
                MelonLoader.MelonLogger.Msg("[Me] Beast '" + beastRoot.name + "' -> " + list.Count + " parts via " + how + ": " + string.Join(", ", names));
            }

            return list;
        }

        // Starts at the hand's rigidbody and follows every joint to its
        // connected bodies, staying inside this beast
        static List<Rigidbody> JointWalk(Transform beastRoot)
        {
            var list = new List<Rigidbody>();

            Transform handT = null;
            foreach (Transform t in beastRoot.GetComponentsInChildren<Transform>(true))
                if (t.name == HandName) { handT = t; break; }
            if (handT == null) return list;

            Rigidbody seed = handT.GetComponent<Rigidbody>();
            if (seed == null) seed = handT.GetComponentInParent<Rigidbody>();
            if (seed == null) return list;

            // body -> the bodies jointed to it, linked both ways
            var adj = new Dictionary<int, List<Rigidbody>>();
            // Every joint in the scene is scanned, and each link is stored both ways so the walk
            // can go from child to parent as well.
            foreach (Joint j in UnityEngine.Object.FindObjectsOfType<Joint>())
            {
                if (j == null) continue;
                Rigidbody a = j.GetComponent<Rigidbody>();
                Rigidbody c = j.connectedBody;
                if (a == null || c == null) continue;
                Link(adj, a, c);
                Link(adj, c, a);
            }

            var seen = new HashSet<int>();
            var queue = new Queue<Rigidbody>();
            seen.Add(seed.GetInstanceID());
            queue.Enqueue(seed);

            while (queue.Count > 0 && list.Count < 60)
            {
                Rigidbody rb = queue.Dequeue();
                // The seed itself is dropped if kinematic, but its neighbours are still walked.
                if (!rb.isKinematic) list.Add(rb);   // kinematic bodies are walked through but not kept

                List<Rigidbody> neighbours;
                if (!adj.TryGetValue(rb.GetInstanceID(), out neighbours)) continue;
                foreach (Rigidbody n in neighbours)
                {
                    if (n == null) continue;
                    // IsChildOf is also true for beastRoot itself.
                    if (!n.transform.IsChildOf(beastRoot)) continue;   // stay on this beast
                    if (seen.Add(n.GetInstanceID())) queue.Enqueue(n);
                }
            }
            return list;
        }

        static void Link(Dictionary<int, List<Rigidbody>> adj, Rigidbody from, Rigidbody to)
        {
            int key = from.GetInstanceID();
            List<Rigidbody> list;
            if (!adj.TryGetValue(key, out list)) { list = new List<Rigidbody>(); adj[key] = list; }
            list.Add(to);
        }

        public static int CountHands(Transform root)
        {
            int count = 0;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == HandName) count++;
            return count;
        }

        // True when the rigidbody's name contains "hand"
        public static bool IsHand(Rigidbody rb) =>
            rb.name.ToLowerInvariant().Contains("hand");

        // Mean velocity of the live bodies
        public static Vector3 AverageVelocity(List<Rigidbody> list)
        {
            var sum = Vector3.zero;
            int n = 0;
            foreach (var r in list) { if (r == null) continue; sum += r.velocity; n++; }
            // With no live bodies this returns zero, which reads as at rest.
            return n > 0 ? sum / n : Vector3.zero;
        }

        public static Vector3 AveragePosition(List<Rigidbody> list)
        {
            var sum = Vector3.zero;
            int n = 0;
            foreach (var r in list) { if (r == null) continue; sum += r.position; n++; }
            return n > 0 ? sum / n : Vector3.zero;
        }

        // Just below the lowest body part, at the average x/z
        public static Vector3 FeetPosition(List<Rigidbody> list)
        {
            Vector3 center = AveragePosition(list);
            float low = float.MaxValue;
            foreach (var r in list) if (r != null && r.position.y < low) low = r.position.y;
            if (low == float.MaxValue) return center;
            // The feet point is 0.2 below the lowest part. With no live bodies the zero centre is
            // returned.
            return new Vector3(center.x, low - 0.2f, center.z);
        }

        // Distance down to the nearest solid collider that is not part of ignoreRoot, capped at maxDist
        public static float GroundDistance(Vector3 from, Transform ignoreRoot, float maxDist = 20f)
        {
            float best = maxDist;
            // RaycastAll returns hits in no set order, so the nearest is searched. maxDist comes
            // back when nothing solid is hit.
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, maxDist))
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                if (ignoreRoot != null && hit.collider.transform.IsChildOf(ignoreRoot)) continue;
                if (hit.distance < best) best = hit.distance;
            }
            return best;
        }
    }
}
