/*
 * Builds short-lived lightning, roar and dust effects from Unity primitive shapes, each drawn with
 * a tinted copy of a shader taken from the renderers under the given root. The public effect
 * methods combine helpers such as Bolt, Ring, Puffs, ShockRing and SpeedLines, and these all
 * create objects through Spawn, which adds each one at zero scale to a static list of pieces.
 * Update has to run every frame: it animates each piece by its Kind from age over life, destroys
 * it when its time is up, and fades any point lights in the flash list. Materials are cached by
 * color and glow, and the shader is found once and then reused, so all of this state is shared by
 * every caller.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalriNor;

/// <summary>
/// Roblox-cartoon spectacle built from simple geometric pieces (orbs, boxes, rings)
/// with flat glowing materials. The shape does most of the work: no textures,
/// no curves, just colors, plus a few point lights.
///
/// Materials borrow the shader the beast itself renders with and tint it, which
/// survives whatever the game's own shader stripper does. A custom shader from an
/// asset bundle came out solid white, so there's no bundle dependency anymore.
/// </summary>
internal static class CartoonFx
{
    /// <summary>
    /// Lightning palette: Neon is the outer layer of each bolt, Core the brighter inner layer, and
    /// Deep the dark green used for most rock chunks.
    /// </summary>
    private static readonly Color Neon = new Color(0.12f, 0.85f, 0.12f);
    private static readonly Color Core = new Color(0.35f, 1f, 0.25f);
    private static readonly Color Deep = new Color(0.03f, 0.40f, 0.06f);

    /// <summary>
    /// Every primitive that is still animating. Spawn appends to it and Update removes entries.
    /// SpawnBeam and ShockRing read the last entry right after calling Spawn, so Spawn must keep
    /// appending at the end.
    /// </summary>
    private static readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// Point lights that Update fades out and then destroys.
    /// </summary>
    private static readonly List<Flash> flashes = new List<Flash>();
    /// <summary>
    /// Cached materials, keyed by the color's text plus the glow number. The same color with a
    /// different glow gets its own entry, even when the clamped emission makes the two materials
    /// look the same.
    /// </summary>
    private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

    // Roar set: the same greens as the lightning.
    private static readonly Color RoarCore = new Color(0.35f, 1f, 0.25f);
    /// <summary>
    /// These match Neon, Core and Deep value for value. They get separate cache entries only
    /// because the roar effects pass different glow values.
    /// </summary>
    private static readonly Color RoarGlow = new Color(0.12f, 0.85f, 0.12f);
    private static readonly Color RoarDark = new Color(0.03f, 0.40f, 0.06f);

    /// <summary>
    /// Chooses which animation branch Update runs for a piece.
    /// </summary>
    private enum Kind
    {
        Ring,
        Puff,
        Debris,
        Pillar,
        Bolt,
        Crack,
        Spark,
        Blast,
        Beam,
        Glow,
        Shock,
    }

    /// <summary>
    /// One animated primitive. born can lie in the future when a delay was given, and until then
    /// Update holds its scale at zero. life is measured in seconds from born, and progress is age
    /// divided by life.
    /// </summary>
    private class Piece
    {
        public GameObject go;
        public Renderer rend;
        public Kind kind;
        public Vector3 velocity;
        public Vector3 spin;
        /// <summary>
        /// The size the animation scales toward. For Shock pieces only x is read, as thickness,
        /// because the segment length is recomputed every frame.
        /// </summary>
        public Vector3 maxScale;
        public float born;
        public float life;
        // Shock: centered on origin, moving along dir (unit) while sweeping radius.
        public Vector3 origin;
        /// <summary>
        /// Unit direction, used by Shock and Beam pieces.
        /// </summary>
        public Vector3 dir;
        /// <summary>
        /// Where this segment sits around its ring, in radians.
        /// </summary>
        public float angle;
        /// <summary>
        /// Ring radius at the start and at the end of the sweep.
        /// </summary>
        public float r0, r1;
        /// <summary>
        /// Set to travel / life, so speed * life in Update gives back the full travel distance.
        /// </summary>
        public float speed;
        /// <summary>
        /// Number of segments in the ring, used to size each cube so that neighbours overlap.
        /// </summary>
        public int segments;
    }

    /// <summary>
    /// A point light whose intensity falls from peak to zero over life.
    /// </summary>
    private class Flash
    {
        public Light light;
        public float born;
        public float life;
        public float peak;
    }

    /// <summary>
    /// Returns a cached material or builds one from the borrowed shader. It returns null only while
    /// no shader has been found, and every caller checks for that and skips its effect. Once a
    /// shader has been found it is kept for every later call, so beastRoot only matters until the
    /// first success.
    /// </summary>
    private static Material GetMaterial(Transform beastRoot, Color color, float glow)
    {
        string key = color.ToString() + glow;
        // The m != null test relies on Unity's overloaded equality, so an entry whose material was
        // destroyed counts as missing, gets rebuilt and then overwritten below.
        if (mats.TryGetValue(key, out Material m) && m != null) return m;
        // Borrow whatever shader the beast itself uses so effects survive the
        // game's shader stripping. We keep no textures, so they stay flat colors,
        // and emission gives the bloom something to catch.
        if (borrowedShader == null)
        {
            // Inactive children are searched as well. The first renderer in hierarchy order that
            // has a shader supplies it.
            foreach (Renderer r in beastRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader != null)
                {
                    borrowedShader = r.sharedMaterial.shader;
                    break;
                }
            }
        }
        if (borrowedShader == null) return null;
        m = new Material(borrowedShader);
        // Keeps a material that only this dictionary refers to from being freed when unused assets
        // are unloaded.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Textures are cleared under both the URP-style and the built-in property names, so the
        // result is a flat color whichever names the shader uses.
        if (m.HasProperty("_BaseMap"))
            m.SetTexture("_BaseMap", null);
        if (m.HasProperty("_MainTex"))
            m.SetTexture("_MainTex", null);
        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color"))
            m.SetColor("_Color", color);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // The glow is capped at 0.9. Glow 5 gives color * 0.9, exactly like glow 0.9, while
            // glow 0.4 gives color * 0.4.
            m.SetColor("_EmissionColor", color * Mathf.Min(glow, 0.9f));
        }
        mats[key] = m;
        return m;
    }

    /// <summary>
    /// Set by the first successful GetMaterial call and never cleared in this class.
    /// </summary>
    private static Shader borrowedShader;

    // One burst of cartoon force where the roar lands.
    public static void Burst(Vector3 pos, Transform beastRoot, float size)
    {
        // Size scales the ring diameter and the puffs. The puff count is 8 * max(1, size) rounded,
        // so size 0.5 gives 8 puffs and size 1.6 gives 12.8, which rounds to 13.
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 2.0f);
            if (hot == null) { MelonLogger.Warning("[FX] Couldn't borrow a shader, skipping effect"); return; }
            Ring(hot, pos, 3.5f * size, 0.45f, 0f);
            Puffs(hot, pos, Mathf.RoundToInt(8f * Mathf.Max(1f, size)), size);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Burst failed: " + e.Message);
        }
    }

    // Forms at the beast's hands as it winds up, and the zaps get frantic at the
    // end. progress runs 0 -> 1 over the charge.
    public static void Charge(Vector3 handsPos, Transform beastRoot, float progress)
    {
        // Each call adds one or two sparks and maybe some zaps, so the effect gets denser the more
        // often it is called. Core is not null-checked on its own because it comes from the same
        // shader as hot: both fail together or neither does.
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 2.5f);
            Material core = GetMaterial(beastRoot, Core, 4f);
            if (hot == null) return;

            // A scatter of sparks being drawn in, denser as it builds.
            int sparks = progress > 0.5f ? 2 : 1;
            for (int i = 0; i < sparks; i++)
            {
                // A spark starts 1.0–1.8 units out and moves at -off * 4 for 0.25 s. That covers
                // exactly -off, so it reaches the hands just as its scale shrinks to zero.
                Vector3 off = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.0f, 1.8f);
                float s = UnityEngine.Random.Range(0.08f, 0.16f);
                Spawn(PrimitiveType.Sphere, hot, Kind.Spark, handsPos + off, (-off) * 4f, new Vector3(s, s, s), 0.25f);
            }
            // Freak little zaps right at the hands from early on, bigger ones later.
            if (progress > 0.2f && UnityEngine.Random.value < 0.6f)
            {
                Vector3 a = handsPos + UnityEngine.Random.onUnitSphere * 1.1f;
                Vector3 b = handsPos + UnityEngine.Random.onUnitSphere * 1.1f;
                Bolt(core, a, b, 5, 0.30f, 0.06f, 0.12f, 0f);
                Bolt(hot, a, b, 5, 0.35f, 0.14f, 0.10f, 0f);
            }
            if (progress > 0.65f && UnityEngine.Random.value < 0.30f)
            {
                // Flat returns a unit vector, so the random point only picks a direction. The bolt
                // always ends 1.5 units out sideways and 2.5 units below the hands.
                Vector3 b = handsPos + Flat(UnityEngine.Random.insideUnitSphere) * 1.5f + Vector3.down * 2.5f;
                Bolt(core, handsPos, b, 6, 0.5f, 0.07f, 0.12f, 0f);
                Bolt(hot, handsPos, b, 6, 0.6f, 0.16f, 0.10f, 0f);
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Charge failed: " + e.Message);
        }
    }

    // The landing slam: bolts coming down out of the sky around the beast, a big
    // double pillar through the middle, zaps running along the ground, rock chunks
    // thrown everywhere and dust rolling out behind all of it.
    public static void LightningSlam(
        Vector3 center,
        Transform beastRoot,
        float radius,
        int skyBolts = 5,
        bool pillar = true,
        int arcs = 12)
    {
        // Times are offsets in seconds from now, passed as spawn delays. The two-layer bolts
        // always draw the thinner core material with the thicker hot material over the same
        // endpoints.
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 3.0f);
            Material core = GetMaterial(beastRoot, Core, 5f);
            Material deep = GetMaterial(beastRoot, Deep, 1.5f);
            if (hot == null) { MelonLogger.Warning("[FX] Couldn't borrow a shader, skipping effect"); return; }

            // The sky. Two strikes a beat apart per spot, and each one throws
            // smaller forks off partway down.
            for (int s = 0; s < skyBolts; s++)
            {
                // Strike spots are staggered 0.05 s apart. With 5 sky bolts they start at 0, 0.05,
                // 0.10, 0.15 and 0.20 s, and each spot's second strike follows 0.16 s later.
                float t0 = s * 0.05f;
                // Flat normalizes, so every strike lands exactly 1.5 units from the center in a
                // random horizontal direction.
                Vector3 ground = center + Flat(UnityEngine.Random.insideUnitSphere) * 1.5f;
                // The top sits 12–18 units up and leans exactly 4 units sideways.
                Vector3 top = ground + Vector3.up * UnityEngine.Random.Range(12f, 18f)
                              + Flat(UnityEngine.Random.insideUnitSphere) * 4f;
                for (int h = 0; h < 2; h++)
                {
                    float t = t0 + h * 0.16f;
                    // Twelve segments give 13 points. Only this core path is returned, so forks
                    // branch off it and not off the separately jittered hot bolt.
                    List<Vector3> path = Bolt(core, top, ground, 12, 1.3f, 0.22f, 0.3f, t);
                    Bolt(hot, top, ground, 12, 1.6f, 0.5f, 0.28f, t);
                    for (int f = 0; f < 2; f++)
                    {
                        // Range with integer bounds excludes the max. Here it picks an index from
                        // 2 to 9, which keeps forks away from both ends.
                        Vector3 from = path[UnityEngine.Random.Range(2, path.Count - 3)];
                        Vector3 to = from + Flat(UnityEngine.Random.onUnitSphere)
                            * UnityEngine.Random.Range(2.5f, 4.5f)
                            + Vector3.down * UnityEngine.Random.Range(1.5f, 3.5f);
                        Bolt(core, from, to, 6, 0.7f, 0.1f, 0.25f, t + 0.02f);
                        Bolt(hot, from, to, 6, 0.8f, 0.22f, 0.22f, t + 0.02f);
                    }
                }
            }

            // Arcs along the ground.
            for (int a = 0; a < arcs; a++)
            {
                // Arcs are spread evenly with ±15° of jitter. For example, 12 arcs sit every 30°.
                // With arcs set to 0 the loop never runs, so the division is never reached.
                Vector3 dir = Quaternion.Euler(0, (360f / arcs) * a + UnityEngine.Random.Range(-15f, 15f), 0) * Vector3.forward;
                // Each arc reaches 70–100% of the radius, and both ends are raised 0.15 units off
                // the ground.
                Vector3 end = center + dir * radius * UnityEngine.Random.Range(0.7f, 1f) + Vector3.up * 0.15f;
                Bolt(core, center + Vector3.up * 0.15f, end, 8, 0.6f, 0.13f, 0.45f, 0.04f);
                Bolt(hot, center + Vector3.up * 0.15f, end, 8, 0.7f, 0.30f, 0.40f, 0.04f);
            }

            // The big pillar: a wide beam up through the middle.
            if (pillar)
            {
                // Unity's cylinder primitive is 2 units tall at scale 1. A y scale of 6 therefore
                // makes it 12 units tall, and centered 6 up it runs from the ground to 12 units.
                Spawn(PrimitiveType.Cylinder, hot, Kind.Pillar, center + Vector3.up * 6f,
                    Vector3.zero, new Vector3(2.2f, 6f, 2.2f), 0.5f);
                Spawn(PrimitiveType.Cylinder, core, Kind.Pillar, center + Vector3.up * 6f,
                    Vector3.zero, new Vector3(0.9f, 6f, 0.9f), 0.4f);
            }

            // Chunks of rock thrown outward and up, tumbling as they fly.
            for (int r = 0; r < 14; r++)
            {
                Vector3 dir = Flat(UnityEngine.Random.onUnitSphere);
                Vector3 vel = dir * UnityEngine.Random.Range(3f, 7f) + Vector3.up * UnityEngine.Random.Range(6f, 12f);
                float s = UnityEngine.Random.Range(0.18f, 0.45f);
                // Every third chunk glows: r = 0, 3, 6, 9 and 12 use hot, which is 5 of the 14,
                // and the rest use the dark green.
                GameObject g = Spawn(PrimitiveType.Cube, r % 3 == 0 ? hot : deep, Kind.Debris,
                    center + Vector3.up * 0.3f, vel, new Vector3(s, s, s), UnityEngine.Random.Range(1.1f, 1.6f));
                // A random starting orientation. Spawn also gives debris a random spin, so each
                // chunk tumbles differently.
                g.transform.rotation = UnityEngine.Random.rotation;
            }

            // Dust rolling out over the ground.
            Puffs(hot, center, 16, 2.2f);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Lightning slam failed: " + e.Message);
        }
    }

    // Little crackle at the feet when it leaps.
    public static void JumpFx(Vector3 feet, Transform beastRoot, float size)
    {
        // Size scales the spread and the length of the bolts, but their thickness stays fixed.
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 3f);
            Material core = GetMaterial(beastRoot, Core, 5f);
            if (hot == null) { MelonLogger.Warning("[FX] Couldn't borrow a shader, skipping effect"); return; }
            Puffs(hot, feet, Mathf.RoundToInt(8f * Mathf.Max(1f, size)), size);
            for (int i = 0; i < 3; i++)
            {
                // Flat normalizes, so each bolt starts exactly 0.8 * size from the feet.
                Vector3 a = feet + Flat(UnityEngine.Random.insideUnitSphere) * 0.8f * size;
                Vector3 b = a + Vector3.up * UnityEngine.Random.Range(1.8f, 3f) * size
                    + Flat(UnityEngine.Random.insideUnitSphere) * 0.8f * size;
                float t = i * 0.04f;
                Bolt(core, a, b, 6, 0.35f * size, 0.06f, 0.22f, t);
                Bolt(hot, a, b, 6, 0.4f * size, 0.14f, 0.2f, t);
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Jump effect failed: " + e.Message);
        }
    }

    // Ground burst when the lightning launch throws it up into the air.
    public static void LightningLaunch(Vector3 feet, Transform beastRoot)
    {
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 3f);
            Material core = GetMaterial(beastRoot, Core, 5f);
            if (hot == null) { MelonLogger.Warning("[FX] Couldn't borrow a shader, skipping effect"); return; }

            // Six columns rise 5–8 units. Each is struck twice, 0.12 s apart, and the columns are
            // staggered 0.02 s from one another.
            for (int i = 0; i < 6; i++)
            {
                Vector3 a = feet + Flat(UnityEngine.Random.insideUnitSphere) * 0.6f;
                Vector3 b = feet + Vector3.up * UnityEngine.Random.Range(5f, 8f)
                    + Flat(UnityEngine.Random.insideUnitSphere) * UnityEngine.Random.Range(1.5f, 3f);
                for (int t = 0; t < 2; t++)
                {
                    float tt = i * 0.02f + t * 0.12f;
                    Bolt(core, a, b, 8, 0.7f, 0.12f, 0.30f, tt);
                    Bolt(hot, a, b, 8, 0.8f, 0.30f, 0.28f, tt);
                }
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight ground arcs, one every 45° with ±15° of jitter, each 2–3.5 units long.
                Vector3 dir = Quaternion.Euler(0, 45f * i + UnityEngine.Random.Range(-15f, 15f), 0) * Vector3.forward;
                Vector3 end = feet + dir * UnityEngine.Random.Range(2f, 3.5f) + Vector3.up * 0.15f;
                Bolt(core, feet + Vector3.up * 0.15f, end, 6, 0.4f, 0.09f, 0.35f, 0f);
                Bolt(hot, feet + Vector3.up * 0.15f, end, 6, 0.5f, 0.22f, 0.30f, 0f);
            }
            // The inner core ring starts at once, and the wider hot ring follows 0.06 s later.
            Ring(core, feet, 3f, 0.35f, 0f);
            Ring(hot, feet, 4.5f, 0.45f, 0.06f);
            Puffs(hot, feet, 10, 1.2f);
            for (int r = 0; r < 6; r++)
            {
                Vector3 dir = Flat(UnityEngine.Random.onUnitSphere);
                Vector3 vel = dir * UnityEngine.Random.Range(2f, 4f) + Vector3.up * UnityEngine.Random.Range(4f, 8f);
                float s = UnityEngine.Random.Range(0.12f, 0.28f);
                GameObject g = Spawn(PrimitiveType.Cube, hot, Kind.Debris, feet + Vector3.up * 0.3f, vel,
                    new Vector3(s, s, s), UnityEngine.Random.Range(0.9f, 1.3f));
                g.transform.rotation = UnityEngine.Random.rotation;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Launch failed: " + e.Message);
        }
    }

    // Sparks and crackle around the beast while the dash is on.
    public static void Trail(Vector3 pos, Transform beastRoot)
    {
        // Adds one spark per call, with a 15% chance of a small crackle as well. Exceptions are
        // swallowed without logging, as in the other repeating effects.
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 3f);
            Material core = GetMaterial(beastRoot, Core, 5f);
            if (hot == null) return;
            Vector3 off = UnityEngine.Random.insideUnitSphere * 0.6f;
            float s = UnityEngine.Random.Range(0.08f, 0.18f);
            Spawn(PrimitiveType.Sphere, hot, Kind.Spark, pos + off,
                UnityEngine.Random.insideUnitSphere * 1.5f, new Vector3(s, s, s), 0.35f);
            if (UnityEngine.Random.value < 0.15f)
            {
                Vector3 a = pos + UnityEngine.Random.onUnitSphere * 0.8f;
                Vector3 b = pos + UnityEngine.Random.onUnitSphere * 0.8f;
                Bolt(core, a, b, 4, 0.3f, 0.05f, 0.10f, 0f);
                Bolt(hot, a, b, 4, 0.35f, 0.12f, 0.08f, 0f);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Turns dir by a random yaw within ±maxAngle around world up, and by a smaller pitch within
    /// ±0.35 * maxAngle around the horizontal axis across dir.
    /// </summary>
    private static Vector3 Spread(Vector3 dir, float maxAngle)
    {
        float ang = UnityEngine.Random.Range(-maxAngle, maxAngle);
        float vert = UnityEngine.Random.Range(-maxAngle * 0.35f, maxAngle * 0.35f);
        Vector3 axis = Vector3.Cross(Vector3.up, dir).normalized;
        return (Quaternion.AngleAxis(ang, Vector3.up) * Quaternion.AngleAxis(vert, axis) * dir).normalized;
    }

    // A beam reads better thin and stretched than a wedge: it grows out the
    // cone's axis from a narrow core across the whole roar's length.
    private static GameObject SpawnBeam(Material m, Vector3 origin, Vector3 dir,
        float length, float width, float life, float delay)
    {
        // The y scale is length * 0.5 because the cylinder primitive is 2 units tall, so the full
        // height equals length. Update puts the center at origin + dir * (y scale), which keeps
        // the base at origin while the beam grows.
        GameObject g = Spawn(PrimitiveType.Cylinder, m, Kind.Beam, origin, Vector3.zero,
            new Vector3(width, length * 0.5f, width), life, delay);
        g.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
        // Spawn has just appended this piece, so the last entry is the one to fill in.
        Piece p = pieces[pieces.Count - 1];
        p.origin = origin;
        p.dir = dir;
        return g;
    }

    // A flat ring of cube segments sweeping outward along its own direction.
    private static void ShockRing(Material m, Vector3 origin, Vector3 dir, float startRadius,
        float endRadius, float travel, float thickness, float life, float delay, int segments = 22)
    {
        // Each segment is its own Shock piece. For example, 28 segments are spaced 2π/28 ≈ 0.224
        // rad apart, and all of them share one origin, direction and sweep. A life of zero would
        // make speed undefined.
        for (int i = 0; i < segments; i++)
        {
            Spawn(PrimitiveType.Cube, m, Kind.Shock, origin, Vector3.zero,
                new Vector3(thickness, thickness, 0.1f), life, delay);
            Piece p = pieces[pieces.Count - 1];
            p.origin = origin;
            p.dir = dir;
            p.angle = Mathf.PI * 2f / segments * i;
            p.r0 = startRadius;
            p.r1 = endRadius;
            p.speed = travel / life;
            p.segments = segments;
        }
    }

    // Thin streaks flung along the roar's own axis, so it reads as aim
    // and not as stuff around the beast.
    private static void SpeedLines(Material m, Vector3 origin, Vector3 dir, int count, float spreadRadius)
    {
        // Builds two axes at right angles to dir. When dir is nearly vertical its cross product
        // with up is tiny, so world right is used instead.
        Vector3 across = Vector3.Cross(dir, Vector3.up);
        if (across.sqrMagnitude < 0.01f) across = Vector3.Cross(dir, Vector3.right);
        across = across.normalized;
        Vector3 up = Vector3.Cross(across, dir).normalized;
        for (int i = 0; i < count; i++)
        {
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float r = UnityEngine.Random.Range(0.4f, spreadRadius);
            // Each streak starts 0.4 units to spreadRadius off the axis and up to 1.5 units ahead.
            // It moves at 18–28 units/s after a delay of up to 0.08 s.
            Vector3 off = (across * Mathf.Cos(a) + up * Mathf.Sin(a)) * r
                + dir * UnityEngine.Random.Range(0f, 1.5f);
            float len = UnityEngine.Random.Range(1.2f, 2.6f);
            // LookRotation(dir) points the cube's long z axis along the aim.
            Spawn(PrimitiveType.Cube, m, Kind.Spark, origin + off,
                dir * UnityEngine.Random.Range(18f, 28f), new Vector3(0.04f, 0.04f, len),
                UnityEngine.Random.Range(0.25f, 0.4f),
                UnityEngine.Random.Range(0f, 0.08f)).transform.rotation
                = Quaternion.LookRotation(dir);
        }
    }

    // Fires down the full cone as the roar opens.
    public static void RoarBurst(Vector3 origin, Vector3 dir, Transform beastRoot, float range)
    {
        // Only core is null-checked, because all three materials come from the same shader.
        try
        {
            Material core = GetMaterial(beastRoot, RoarCore, 0.9f);
            Material glow = GetMaterial(beastRoot, RoarGlow, 0.7f);
            Material dark = GetMaterial(beastRoot, RoarDark, 0.4f);
            if (core == null) { MelonLogger.Warning("[FX] Couldn't borrow a shader, skipping effect"); return; }

            // The just-formed core: a brief bright bloom at the power's own source.
            Spawn(PrimitiveType.Sphere, glow, Kind.Glow, origin, Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f), 1.3f);
            Spawn(PrimitiveType.Sphere, core, Kind.Glow, origin, Vector3.zero, new Vector3(0.25f, 0.25f, 0.25f), 1.3f);

            // The shockwave: concentric flat rings sweeping forward in a staggered
            // cadence, each one with a darker twin a beat behind.
            for (int i = 0; i < 4; i++)
            {
                // Worked values: ring 0 has delay 0, end radius 2.6, travel 0.75 * range, life 0.5
                // and thickness 0.2. Ring 3 has delay 0.24, end radius 4.7, travel 0.99 * range,
                // life 0.65 and thickness 0.11.
                float delay = i * 0.08f;
                float endR = 2.6f + i * 0.7f;
                float travel = range * (0.75f + i * 0.08f);
                float life = 0.50f + i * 0.05f;
                float thick = 0.20f - i * 0.03f;
                ShockRing(i == 0 ? core : glow, origin, dir, 0.35f, endR, travel, thick, life, delay, 28);
                // The dark twin ends 12% wider, travels 5% less, is 30% thinner, starts 0.03 s
                // later and uses 24 segments.
                ShockRing(dark, origin, dir, 0.45f, endR * 1.12f, travel * 0.95f, thick * 0.7f,
                    life, delay + 0.03f, 24);
            }

            // Speed lines: thin streaks blown along the axis.
            SpeedLines(glow, origin, dir, 16, 2.2f);
            SpeedLines(core, origin, dir, 6, 1.4f);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Roar burst failed: " + e.Message);
        }
    }

    // The steady part of the roar: a flat wave sweeping out along the aim,
    // plus a couple of streaks. Sparse on purpose.
    public static void RoarStream(Vector3 origin, Vector3 dir, Transform beastRoot, float range)
    {
        // Each call adds one ring pair and five streaks. The dark ring starts 0.03 s behind.
        try
        {
            Material glow = GetMaterial(beastRoot, RoarGlow, 0.7f);
            Material dark = GetMaterial(beastRoot, RoarDark, 0.4f);
            if (glow == null) return;
            ShockRing(glow, origin, dir, 0.3f, 2.2f, range * 0.7f, 0.12f, 0.42f, 0f, 22);
            ShockRing(dark, origin, dir, 0.4f, 2.45f, range * 0.66f, 0.08f, 0.42f, 0.03f, 18);
            SpeedLines(glow, origin, dir, 5, 1.8f);
        }
        catch (Exception)
        {
        }
    }

    // A crackling link between two points in the roar's colors.
    public static void RoarChain(Vector3 from, Vector3 to, Transform beastRoot)
    {
        try
        {
            // Two flickers 0.12 s apart. Each flicker is a thin core bolt with a thicker glow bolt
            // around it.
            Material core = GetMaterial(beastRoot, RoarCore, 0.9f);
            Material glow = GetMaterial(beastRoot, RoarGlow, 0.7f);
            if (core == null) return;
            for (int i = 0; i < 2; i++)
            {
                float t = i * 0.12f;
                Bolt(core, from, to, 8, 0.6f, 0.05f, 0.25f, t);
                Bolt(glow, from, to, 8, 0.7f, 0.12f, 0.22f, t);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Hands out the roar core material for drawing elsewhere. It is null while no shader has been
    /// found.
    /// </summary>
    public static Material AimMaterial(Transform beastRoot) => GetMaterial(beastRoot, RoarCore, 0.9f);

    // A few sparks when the roar comes to nothing.
    public static void Fizzle(Vector3 origin, Transform beastRoot)
    {
        try
        {
            Material glow = GetMaterial(beastRoot, RoarGlow, 1.6f);
            if (glow == null) return;
            // Five small sparks thrown in random directions at up to 2 units/s. They shrink away
            // over 0.3 s.
            for (int i = 0; i < 5; i++)
            {
                float s = UnityEngine.Random.Range(0.1f, 0.2f);
                Spawn(PrimitiveType.Sphere, glow, Kind.Spark, origin,
                    UnityEngine.Random.insideUnitSphere * 2f, new Vector3(s, s, s), 0.3f);
            }
        }
        catch (Exception)
        {
        }
    }

    // Lightning jumping from the beast to a target, with a puff where it lands.
    public static void ChainLightning(Vector3 from, Vector3 to, Transform beastRoot)
    {
        try
        {
            Material hot = GetMaterial(beastRoot, Neon, 3f);
            Material core = GetMaterial(beastRoot, Core, 5f);
            if (hot == null) return;
            // Bolts start 0.5 units above from. The puff lands at the target.
            for (int i = 0; i < 2; i++)
            {
                float t = i * 0.12f;
                Bolt(core, from + Vector3.up * 0.5f, to, 8, 0.8f, 0.12f, 0.3f, t);
                Bolt(hot, from + Vector3.up * 0.5f, to, 8, 0.9f, 0.28f, 0.28f, t);
            }
            Puffs(hot, to, 6, 0.8f);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[FX] Chain lightning failed: " + e.Message);
        }
    }

    /// <summary>
    /// Drops the vertical part and normalizes, so every result has length 1 and callers multiplying
    /// it get that exact distance. A vector that is nearly vertical or zero becomes world forward
    /// instead.
    /// </summary>
    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
    }

    private static void Ring(Material m, Vector3 pos, float diameter, float life, float delay)
    {
        // A cylinder primitive is 1 unit across at scale 1, so the x and z scale equal the
        // diameter. The disc is 0.08 units tall and sits 0.05 units above pos.
        Spawn(PrimitiveType.Cylinder, m, Kind.Ring, pos + Vector3.up * 0.05f, Vector3.zero,
            new Vector3(diameter, 0.04f, diameter), life, delay);
    }

    private static void Puffs(Material m, Vector3 pos, int count, float size)
    {
        for (int i = 0; i < count; i++)
        {
            // Puffs are spaced evenly at 360/count degrees with ±10° of jitter. A count of 0
            // spawns nothing. Outward speed scales with size, but the 1–3 units/s of upward speed
            // does not.
            float ang = (360f / count) * i + UnityEngine.Random.Range(-10f, 10f);
            Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
            Vector3 vel = dir * UnityEngine.Random.Range(3f, 5f) * size + Vector3.up * UnityEngine.Random.Range(1f, 3f);
            float s = UnityEngine.Random.Range(0.35f, 0.6f) * size;
            Spawn(PrimitiveType.Sphere, m, Kind.Puff, pos + Vector3.up * 0.2f, vel,
                new Vector3(s, s, s), UnityEngine.Random.Range(0.4f, 0.6f));
        }
    }

    // A jagged bolt from a to b built out of stretched cubes. The points wander
    // most in the middle and meet the ends exactly; the path is returned so
    // callers can fork off it.
    private static List<Vector3> Bolt(Material m, Vector3 a, Vector3 b, int segments,
        float jag, float thickness, float life, float delay)
    {
        // Builds segments + 1 points. The offset is scaled by sin(tπ), which is zero at both ends
        // and 1 in the middle. For example, 4 segments give weights 0.71, 1 and 0.71 on the inner
        // points. With segments at 1 or less, only a and b remain.
        List<Vector3> spots = new List<Vector3> { a };
        for (int i = 1; i < segments; i++)
        {
            float t = (float)i / segments;
            float env = Mathf.Sin(t * Mathf.PI);
            spots.Add(Vector3.Lerp(a, b, t) + UnityEngine.Random.insideUnitSphere * jag * env);
        }
        spots.Add(b);
        for (int i = 0; i + 1 < spots.Count; i++)
        {
            Vector3 from = spots[i];
            Vector3 to = spots[i + 1];
            Vector3 d = to - from;
            float len = d.magnitude;
            // Skips gaps shorter than 0.01, so a bolt between points that coincide may spawn no
            // cubes at all.
            if (len < 0.01f) continue;
            // Each cube sits at the gap's midpoint and is stretched 5% past the gap length, so
            // neighbouring segments overlap at the bends.
            GameObject g = Spawn(PrimitiveType.Cube, m, Kind.Bolt, (from + to) * 0.5f,
                Vector3.zero, new Vector3(thickness, thickness, len * 1.05f), life, delay);
            g.transform.rotation = Quaternion.LookRotation(d);
        }
        return spots;
    }

    private static GameObject Spawn(PrimitiveType type, Material m, Kind kind, Vector3 pos, Vector3 vel, Vector3 maxScale, float life, float delay = 0f)
    {
        // Every effect piece is made here. It starts at zero scale, so nothing shows before Update
        // sizes it, and a positive delay keeps it hidden until born.
        GameObject g = GameObject.CreatePrimitive(type);
        g.name = "NorvezoFx";
        Collider col = g.GetComponent<Collider>();
        // The collider is removed so effect pieces never collide with the world. Unity's Destroy
        // takes effect later in the frame.
        if (col != null) UnityEngine.Object.Destroy(col);
        Renderer rend = g.GetComponent<Renderer>();
        rend.sharedMaterial = m;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        g.transform.position = pos;
        g.transform.localScale = Vector3.zero;
        pieces.Add(new Piece
        {
            go = g,
            rend = rend,
            kind = kind,
            velocity = vel,
            maxScale = maxScale,
            born = Time.time + delay,
            life = life,
            spin = (kind == Kind.Debris) ? UnityEngine.Random.insideUnitSphere * 720f : Vector3.zero,
        });
        return g;
    }

    private static void AddFlash(Vector3 pos, Color color, float intensity, float range, float life)
    {
        // Makes a point light and records its starting intensity as the peak that Update fades
        // down from.
        GameObject g = new GameObject("NorvezoFlash");
        g.transform.position = pos;
        Light light = g.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        flashes.Add(new Flash { light = light, born = Time.time, life = life, peak = intensity });
    }

    // Grows, fades and moves every live piece, and clears out the finished ones.
    public static void Update()
    {
        // Both lists are walked backwards so RemoveAt never skips an entry. Pieces whose object
        // was destroyed elsewhere are dropped.
        float dt = Time.deltaTime;
        for (int n = pieces.Count - 1; n >= 0; n--)
        {
            Piece p = pieces[n];
            if (p.go == null) { pieces.RemoveAt(n); continue; }
            float age = Time.time - p.born;
            // A piece still waiting out its delay is held at zero scale.
            if (age < 0f)
            {
                p.go.transform.localScale = Vector3.zero;
                continue;
            }
            float progress = age / p.life;
            if (progress >= 1f)
            {
                UnityEngine.Object.Destroy(p.go);
                pieces.RemoveAt(n);
                continue;
            }
            Transform tr = p.go.transform;
            Vector3 full = p.maxScale;
            switch (p.kind)
            {
                // The diameter eases out to full while the height shrinks linearly. At progress
                // 0.5 the width is 0.75 and the height 0.5 of full.
                case Kind.Ring:
                    {
                        float eased = EaseOut(progress);
                        tr.localScale = new Vector3(full.x * eased, full.y * (1f - progress), full.z * eased);
                        break;
                    }
                case Kind.Puff:
                    {
                        // A puff reaches full size by progress 0.4 (0.4 * 2.5 = 1) and shrinks
                        // linearly from 0.6 to zero at 1. Its speed is damped by 4 * dt per frame,
                        // which is about 0.933 per frame at 60 fps.
                        float part = EaseOut(Mathf.Min(1f, progress * 2.5f));
                        float visible = (progress > 0.6f) ? (1f - (progress - 0.6f) / 0.4f) : 1f;
                        tr.localScale = full * part * visible;
                        tr.position += p.velocity * dt;
                        p.velocity *= (1f - 4f * dt);
                        break;
                    }
                case Kind.Debris:
                    {
                        // Gravity is added every frame. The chunk keeps full size until 75% of its
                        // life, then shrinks to zero.
                        p.velocity += Physics.gravity * dt;
                        tr.position += p.velocity * dt;
                        tr.Rotate(p.spin * dt);
                        float visible = (progress > 0.75f) ? (1f - (progress - 0.75f) / 0.25f) : 1f;
                        tr.localScale = full * visible;
                        break;
                    }
                case Kind.Pillar:
                    {
                        // The width eases to full over the first 15%, then narrows linearly. At
                        // progress 0.575 it is half width. The height never changes.
                        float part = (progress < 0.15f) ? EaseOut(progress / 0.15f) : (1f - (progress - 0.15f) / 0.85f);
                        tr.localScale = new Vector3(full.x * part, full.y, full.z * part);
                        break;
                    }
                case Kind.Bolt:
                    {
                        // The renderer is randomly off on about a quarter of frames, which makes
                        // it flicker. After 60% the thickness fades, while the length stays.
                        p.rend.enabled = UnityEngine.Random.value > 0.25f;
                        float fade = (progress > 0.6f) ? (1f - (progress - 0.6f) / 0.4f) : 1f;
                        tr.localScale = new Vector3(full.x * fade, full.y * fade, full.z);
                        break;
                    }
                case Kind.Crack:
                    {
                        // The length along z eases in over the first 12%, and the width along x
                        // fades after 70%.
                        float part = EaseOut(Mathf.Min(1f, progress / 0.12f));
                        float visible = (progress > 0.7f) ? (1f - (progress - 0.7f) / 0.3f) : 1f;
                        tr.localScale = new Vector3(full.x * visible, full.y, full.z * part);
                        break;
                    }
                case Kind.Shock:
                    {
                        Vector3 axis = p.dir;
                        // Rebuilds the ring's axes every frame, with the same fallback to world
                        // right as SpeedLines when the axis is vertical.
                        Vector3 perp = Vector3.Cross(axis, Vector3.up);
                        if (perp.sqrMagnitude < 0.01f) perp = Vector3.Cross(axis, Vector3.right);
                        perp = perp.normalized;
                        Vector3 perp2 = Vector3.Cross(perp, axis).normalized;
                        float eased = EaseOut(progress);
                        float r = Mathf.Lerp(p.r0, p.r1, eased);
                        // speed * life is the travel distance, so the ring center moves from
                        // origin to origin + axis * travel along the ease-out curve.
                        Vector3 center = p.origin + axis * (p.speed * p.life * eased);
                        Vector3 radial = perp * Mathf.Cos(p.angle) + perp2 * Mathf.Sin(p.angle);
                        Vector3 tangent = -perp * Mathf.Sin(p.angle) + perp2 * Mathf.Cos(p.angle);
                        tr.position = center + radial * r;
                        tr.rotation = Quaternion.LookRotation(tangent, axis);
                        // Each cube is the ring's circumference split by the segment count, plus
                        // 15% so neighbours overlap. With r = 2.6 and 28 segments that is 0.583 *
                        // 1.15 ≈ 0.67 units.
                        float seg = Mathf.PI * 2f * r / p.segments * 1.15f;
                        float thick = full.x * ((progress < 0.7f) ? 1f : (1f - (progress - 0.7f) / 0.3f));
                        tr.localScale = new Vector3(thick, thick, seg);
                        break;
                    }
                case Kind.Beam:
                    {
                        // The length eases to full over the first 12% while the width stays full.
                        // After that the length stays and the width eases down to zero.
                        float len = full.y * EaseOut(Mathf.Min(1f, progress / 0.12f));
                        float w = (progress < 0.12f) ? 1f : (1f - EaseOut((progress - 0.12f) / 0.88f));
                        tr.localScale = new Vector3(full.x * w, len, full.z * w);
                        tr.position = p.origin + p.dir * len;
                        break;
                    }
                case Kind.Glow:
                    {
                        // The size pulses between 0.7 and 1.0 of full at 40 rad/s. The envelope
                        // rises linearly over the first 10%, then falls linearly to zero.
                        float pulse = 0.85f + 0.15f * Mathf.Sin(age * 40f);
                        float env = (progress < 0.1f) ? (progress / 0.1f) : (1f - (progress - 0.1f) / 0.9f);
                        tr.localScale = full * pulse * env;
                        break;
                    }
                case Kind.Blast:
                    {
                        // Starts at 35% size and reaches full by progress 0.625. It fades after
                        // 65% and drifts on a velocity damped by 1.2 * dt per frame.
                        float grow = 0.35f + 0.65f * EaseOut(Mathf.Min(1f, progress * 1.6f));
                        float visible = (progress > 0.65f) ? (1f - (progress - 0.65f) / 0.35f) : 1f;
                        tr.localScale = full * grow * visible;
                        tr.position += p.velocity * dt;
                        p.velocity *= (1f - 1.2f * dt);
                        break;
                    }
                case Kind.Spark:
                    {
                        // Moves at a constant speed and shrinks linearly to zero over its life.
                        tr.position += p.velocity * dt;
                        tr.localScale = full * (1f - progress);
                        break;
                    }
            }
        }

        for (int n = flashes.Count - 1; n >= 0; n--)
        {
            Flash f = flashes[n];
            if (f.light == null) { flashes.RemoveAt(n); continue; }
            float k = (Time.time - f.born) / f.life;
            if (k >= 1f)
            {
                UnityEngine.Object.Destroy(f.light.gameObject);
                flashes.RemoveAt(n);
            }
            else
            {
                // Intensity falls linearly from peak. On each frame there is a 30% chance it drops
                // to 35% of that value, which makes it flicker.
                f.light.intensity = f.peak * (1f - k) * (UnityEngine.Random.value > 0.3f ? 1f : 0.35f);
            }
        }
    }

    /// <summary>
    /// Quadratic ease-out: 0 gives 0, 0.5 gives 0.75 and 1 gives 1. Inputs above 1 would turn back
    /// down, which is why callers clamp with Min or branch before that point.
    /// </summary>
    private static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
}
