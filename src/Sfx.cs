// The blast sounds. Each named sound is looked up in this order:
//   1) a custom WAV in the game's UserData/NorvezoSounds folder (<name>.wav)
//   2) a built-in WAV embedded in the mod's DLL (Sounds/<name>.wav)
//   3) a generated fallback
// Sound names:
//   slam.wav    — low thunder rumble
//   roar.wav    — the blast hit (bass wallop + low boom)
//   charge.wav  — the charging buildup (glitter + swell)
//   zap.wav     — tiny shock pops when blast parts hit something
// Custom files must be 16-bit PCM WAVs.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace JalriNor;

internal static class Sfx
{
    private static readonly Dictionary<string, AudioClip> clips = new();
    private static AudioSource source;

    public static void Play(string name, float volume = 1f)
    {
        try
        {
            var clip = GetClip(name);
            if (clip == null) return;
            // The source is created once and kept across scene loads. A spatial blend of 0 means
            // its position has no effect.
            if (source == null)
            {
                var go = new GameObject("NorvezoSfx");
                UnityEngine.Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.spatialBlend = 0f; // 2D
                source.playOnAwake = false;
                source.volume = 1f;
            }
            // PlayOneShot lets sounds overlap on the single source, and the volume scales only
            // this shot.
            source.PlayOneShot(clip, volume);
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"[Sfx] Couldn't play '{name}': {e.Message}");
        }
    }

    private static AudioClip GetClip(string name)
    {
        // A destroyed Unity object compares equal to null, so a cached entry that has been
        // destroyed is rebuilt rather than returned.
        if (clips.TryGetValue(name, out var cached) && cached != null) return cached;

        AudioClip clip = null;

        // 1) optional custom replacements: in the game's UserData/NorvezoSounds folder
        string gameDir = Path.GetDirectoryName(Application.dataPath);
        string custom = Path.Combine(gameDir, "UserData", "NorvezoSounds", name + ".wav");
        if (File.Exists(custom))
        {
            // A custom file that fails to parse falls through to the embedded one.
            clip = LoadWav(custom, name);
            if (clip != null) MelonLogger.Msg($"[Sfx] Using custom sound {custom}");
        }

        // 2) the built-in sound embedded in the mod's DLL
        if (clip == null)
        {
            clip = LoadEmbedded(name);
        }

        // 3) fallback: generate one of our own
        if (clip == null)
        {
            // Any name other than slam, charge or zap gets the boom.
            if (name == "slam") clip = MakeThunder(name);
            else if (name == "charge") clip = MakeCharge(name);
            else if (name == "zap") clip = MakeZap(name);
            else clip = MakeBoom(name);
        }
        // Without this flag, unloading unused assets could destroy a cached clip. The null check
        // on the cache lookup would then rebuild it on the next play.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        clips[name] = clip;
        return clip;
    }

    // A bigger takeover boom with some rumble in the tail.
    private static AudioClip MakeBoom(string name)
    {
        int sr = 44100;
        int n = (int)(sr * 0.7f);
        var data = new float[n];
        // Fixed seeds make each generated clip identical on every run.
        var rnd = new System.Random(1234);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            // Pitch falls from 140 to 35 Hz over the first 0.35 s, then holds.
            float freq = Mathf.Lerp(140f, 35f, Mathf.Min(1f, t / 0.35f));
            // Accumulating phase keeps the wave continuous while its frequency changes.
            phase += 2 * Math.PI * freq / sr;
            float body = (float)Math.Sin(phase) * Mathf.Exp(-t * 6.0f);
            float noise = (float)(rnd.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-t * 35f) * 0.8f;
            float v = (body + noise) * 2.2f;
            // Tanh soft-clips the boosted signal into (-1, 1).
            data[i] = (float)Math.Tanh(v);
        }
        var clip = AudioClip.Create("Norvezo_" + name, n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A rising charging hum + glitter:
    ///  - two detuned sawtooth voices sweeping upward
    ///  - occasional sparkly whooshes, more often as it rises
    /// </summary>
    private static AudioClip MakeCharge(string name)
    {
        int sr = 44100;
        int n = (int)(sr * 0.55f);
        var data = new float[n];
        var rnd = new System.Random(777);
        double p1 = 0, p2 = 0;
        float swish = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            float u = t / 0.55f;
            // Squaring u makes the 70→260 Hz sweep start slowly and speed up toward the end.
            float f = Mathf.Lerp(70f, 260f, u * u);
            p1 += f / sr;
            // Keeps the phase in [0, 1), so 2p-1 is a sawtooth.
            p1 -= Math.Floor(p1);
            // The 1% detune produces beating between the two voices.
            p2 += (f * 1.01f) / sr;
            p2 -= Math.Floor(p2);
            float buzz = (float)((p1 * 2.0 - 1.0) + (p2 * 2.0 - 1.0)) * 0.35f; // two detuned saws
            buzz *= Mathf.Lerp(0.3f, 1f, u);
            // The trigger chance per sample rises from 0.0006 to 0.0026. Each sparkle then decays
            // by 0.997 per sample, about 1/e after 333 samples (≈7.5 ms).
            if (rnd.NextDouble() < 0.0006 + u * 0.002) swish = 1f; // occasional sparkle
            swish *= 0.997f;
            float whoosh = (float)(rnd.NextDouble() * 2.0 - 1.0) * swish * 0.9f;
            float v = (buzz + whoosh) * 1.8f;
            data[i] = (float)Math.Tanh(v);
        }
        var clip = AudioClip.Create("Norvezo_" + name, n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>Tiny shock pop for hit parts: short zzzt-zap.</summary>
    private static AudioClip MakeZap(string name)
    {
        int sr = 44100;
        int n = (int)(sr * 0.45f);
        var data = new float[n];
        var rnd = new System.Random(999);
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            float env = Mathf.Exp(-t * 7f);
            // Time is split into 1/60 s steps, and every third step drops to 0.2 gain, giving a
            // stuttering buzz.
            bool buzz = ((int)(t * 60f) % 3) != 2;
            float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
            float sweep = Mathf.Lerp(1800f, 600f, t / 0.45f);
            phase += 2 * Math.PI * sweep / sr;
            float tone = (float)Math.Sin(phase) * 0.4f;
            float v = (noise * 0.9f + tone) * env * (buzz ? 1f : 0.2f) * 2.2f;
            data[i] = (float)Math.Tanh(v);
        }
        var clip = AudioClip.Create("Norvezo_" + name, n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>Low thunderstorm: deep sub-drum + noise-rumble layer with a long tail.</summary>
    private static AudioClip MakeThunder(string name)
    {
        int sr = 44100;
        int n = (int)(sr * 1.8f);
        var data = new float[n];
        var rnd = new System.Random(4321);
        double phase = 0;
        float lp1 = 0, lp2 = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            // noise crack with a fast decay
            float white = (float)(rnd.NextDouble() * 2.0 - 1.0);
            float rumble = white * Mathf.Exp(-t * 28f) * 1.2f;
            // sub-drum thump: low sine with fast pitched drop
            float f = Mathf.Lerp(110f, 30f, Mathf.Min(1f, t / 0.5f));
            phase += 2 * Math.PI * f / sr;
            float drum = (float)Math.Sin(phase) * Mathf.Exp(-t * 3.5f) * 1.3f;
            // gritty low-pass (makes even the noise layer a low rumble)
            lp1 += (white - lp1) * 0.02f;
            lp2 += (lp1 - lp2) * 0.05f;
            // Multiplying by 0.7 + 0.3·sin(9t) adds a slow wobble between 0.7 and 1.0.
            float gritty = lp2 * 9f * Mathf.Exp(-t * 1.6f) * (0.7f + 0.3f * Mathf.Sin(t * 9f));
            float v = (rumble + drum + gritty) * 2.0f;
            data[i] = (float)Math.Tanh(v);
        }
        var clip = AudioClip.Create("Norvezo_" + name, n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Loads a .wav from the mod's own resources (the <c>Sounds/</c> folder of this project, compiled into the DLL).
    /// Same 16-bit-PCM reader as <see cref="LoadWav"/> but reading an embedded resource instead of a file on disk.
    /// </summary>
    private static AudioClip LoadEmbedded(string name)
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using var rs = asm.GetManifestResourceStream("Sounds." + name + ".wav");
            if (rs == null) return null; // not embedded → caller falls back to generation
            // The resource is copied into memory because the parser needs a byte array.
            var ms = new MemoryStream();
            rs.CopyTo(ms);
            return ParseWav(ms.ToArray(), name, "built-in " + name + ".wav");
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"[Sfx] Built-in sound '{name}' failed: {e.Message}");
            return null;
        }
    }

    // Minimal WAV reader: 16-bit PCM wavs of any length/channels. Returns null on anything unusual.
    private static AudioClip LoadWav(string path, string name)
    {
        try
        {
            return ParseWav(File.ReadAllBytes(path), name, path);
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"[Sfx] Failed to load {path}: {e.Message}");
            return null;
        }
    }

    /// <summary>Minimal 16-bit-PCM WAV parser shared by the disk loader and the embedded-resource loader.</summary>
    private static AudioClip ParseWav(byte[] b, string name, string path)
    {
        try
        {
            int channels = 0, rate = 0, bits = 0;
            int dataStart = -1, dataLen = 0;
            // Skips the 12-byte RIFF header ("RIFF", size, "WAVE") to reach the first chunk.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    // Offsets count from the chunk id. The body starts at +8, so channels sit at
                    // +10, the sample rate at +12 and bits per sample at +22.
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data")
                {
                    dataStart = p + 8;
                    // Clamped so a truncated file reads only the bytes it actually holds.
                    dataLen = Math.Min(size, b.Length - dataStart);
                    break;
                }
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
                p += 8 + size + (size & 1);
            }
            // Rejected input returns null, so the caller moves on to the next source.
            if (bits != 16 || dataStart < 0 || channels < 1)
            {
                MelonLogger.Warning($"[Sfx] {path} must be a 16-bit PCM WAV. Using built-in sound.");
                return null;
            }
            // This counts 16-bit samples across all channels, which are interleaved. For example,
            // 4000 stereo bytes give 2000 samples, or 1000 per channel.
            int samples = dataLen / 2;
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
                data[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
            var clip = AudioClip.Create("Norvezo_" + name, samples / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"[Sfx] Failed to load {path}: {e.Message}");
            return null;
        }
    }
}
