/*
 * Builds every gore clip in code from a fixed seed and plays them as short-lived 3D sound objects
 * at a world position. Each clip is made by adding layered noise, tone and pop pieces into a float
 * buffer at 32000 samples per second; that buffer then gets an echo, soft clipping, normalising
 * and an end fade. Preload fills the four clip arrays once, and Allowed calls it lazily before any
 * play, so callers need not order their calls. Groans are cut from a WAV resource on first use; a
 * groan started locally is reported with its clip index and pitch, so Replay can sound the same
 * one elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace TimelineClones;

/// <summary>The sounds gore makes, synthesised once and then reused.</summary>
internal static class GoreAudio
{
    private const int Rate = 32000;
    /// <summary>
    /// Allowed compares this cap against _played, which it resets whenever Time.frameCount moves
    /// on; a third request in one frame is dropped.
    /// </summary>
    private const int MaxPerFrame = 2;
    private static AudioClip[] _limbs;
    private static AudioClip[] _heads;
    private static AudioClip[] _hits;
    private static AudioClip[] _snaps;
    private static int _frame;
    private static int _played;
    /// <summary>
    /// Checked first in Allowed, so it silences cuts, hits and snaps whatever the GoreSound setting
    /// says; groans ignore it.
    /// </summary>
    internal static bool Muted;

    internal static void Preload()
    {
        LoadGroans();
        // A built first limb means the arrays already exist, so the seeded synthesis runs only
        // once. LoadGroans sits above this check because its own flag stops it repeating.
        if (_limbs != null && _limbs[0] != null) return;
        // Each seed starts System.Random at a fixed point, so each variant sounds the same every
        // time it is built, and different seeds give the variants within one array.
        _limbs = new[] { Limb(101), Limb(202), Limb(303), Limb(404) };
        _heads = new[] { HeadOff(11), HeadOff(12), HeadOff(13) };
        _hits = new[] { Hit(21), Hit(22), Hit(23), Hit(24) };
        _snaps = new[] { BoneSnap(31), BoneSnap(32), BoneSnap(33) };
    }

    /// <summary>Plays one clip silently so that the first real play isn't slowed down by
    /// first-use costs.</summary>
    internal static void Warm(Vector3 at)
    {
        Preload();
        var source = NewSource(at);
        source.volume = 0f;
        source.clip = _hits[0];
        source.Play();
        // The silent source lives 0.3 s, long enough for the clip to start, and then goes away
        // like the real ones.
        UnityEngine.Object.Destroy(source.gameObject, 0.3f);
    }

    internal static void Cut(Vector3 at, int part)
    {
        if (!Allowed()) return;
        // Part 2 picks from the head clips and every other part from the limb clips; parts 7 and
        // up play lower. The 2.5 s lifetime covers the longest clip (1.6 s) even at the lowest
        // pitch, 0.88 × 0.92 ≈ 0.81, which stretches it to about 1.98 s.
        Play(at, part == 2 ? _heads : _limbs, part >= 7 ? 0.88f : 1f, 2.5f);
    }

    internal static void BulletHit(Vector3 at)
    {
        // One second covers the 0.4 s hit, and also the 0.45 s snap below, at the lowest random
        // pitch of 0.92.
        if (Allowed()) Play(at, _hits, 1f, 1f);
    }

    internal static void Snap(Vector3 at)
    {
        if (Allowed()) Play(at, _snaps, 1f, 1f);
    }

    private static bool Allowed()
    {
        var setting = ClonesMod.GoreSound;
        if (Muted || setting == null || !setting.Value) return false;
        // The first call in a new frame sets _played back to 0. The count also grows on calls that
        // get rejected, but that has no effect because it is reset next frame anyway.
        if (_frame != Time.frameCount) { _frame = Time.frameCount; _played = 0; }
        if (++_played > MaxPerFrame) return false;
        Preload();
        return true;
    }

    private static void Play(Vector3 at, AudioClip[] clips, float pitch, float seconds)
    {
        var source = NewSource(at);
        // A random ±8% pitch keeps repeated plays of the same clip from sounding identical.
        source.pitch = pitch * UnityEngine.Random.Range(0.92f, 1.08f);
        source.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)],
            Mathf.Clamp01(ClonesMod.GoreVolume.Value));
        UnityEngine.Object.Destroy(source.gameObject, seconds);
    }

    private static AudioSource NewSource(Vector3 at)
    {
        // The object initializer sets position on the transform the new GameObject already has; it
        // does not replace the transform.
        var go = new GameObject("IxvaVel_GoreSound") { transform = { position = at } };
        var source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.minDistance = 1.5f;
        source.maxDistance = 60f;
        // With Doppler off, a moving player or source does not bend the pitch chosen in Play.
        source.dopplerLevel = 0f;
        return source;
    }

    // === The groaner =====================================================

    // The stretches of the recording, in seconds, that are kept as groans.
    private static readonly (float From, float To)[] GroanParts = {
        (0.15f, 0.85f), (1.20f, 2.70f), (2.80f, 7.45f), (7.95f, 8.50f), (8.90f, 9.65f) };
    /// <summary>
    /// Stays null if the resource, its data chunk or the read fails; Groan and Replay then return
    /// without sound.
    /// </summary>
    private static AudioClip[] _groans;
    private static bool _groansTried;

    /// <summary>The groans cut out of the embedded recording, each with a short fade at
    /// both ends so no edit clicks - loaded once.</summary>
    private static void LoadGroans()
    {
        if (_groansTried) return;
        // The flag is set before the attempt, so a failed load is not retried and its warning is
        // not logged again on every groan.
        _groansTried = true;
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Gore.groan.wav");
            if (stream == null) { ClonesMod.Log.Warning("The groan sound isn't in the DLL"); return; }
            var bytes = new byte[stream.Length];
            // Stream.Read may return fewer bytes than requested, so it loops until the buffer is
            // full or the stream reports no more.
            for (int got = 0; got < bytes.Length;)
            {
                int read = stream.Read(bytes, got, bytes.Length - got);
                if (read <= 0) break;
                got += read;
            }
            // Chunk walking starts at byte 12, after the RIFF header. If no fmt chunk is found,
            // 22050 is used as the rate.
            int rate = 22050, offset = -1, length = 0, at = 12;
            while (at + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
                int size = BitConverter.ToInt32(bytes, at + 4);
                // The sample rate sits 4 bytes into the fmt chunk body, which is 12 bytes from the
                // chunk id; the bounds test only ensures that many bytes exist.
                if (id == "fmt " && at + 16 <= bytes.Length) rate = BitConverter.ToInt32(bytes, at + 12);
                else if (id == "data")
                {
                    offset = at + 8;
                    // Min stops a data size larger than the file from reading past the end of the
                    // buffer.
                    length = Math.Min(size, bytes.Length - offset);
                    break;
                }
                // Chunks are padded to an even length, so an odd size skips one extra byte.
                at += 8 + size + (size & 1);
            }
            if (offset < 0) return;
            // The data is read as 16-bit mono, two bytes per sample.
            int samples = length / 2;
            var clips = new System.Collections.Generic.List<AudioClip>();
            foreach (var (begin, finish) in GroanParts)
            {
                int from = Math.Clamp((int)(begin * rate), 0, samples);
                int to = Math.Clamp((int)(finish * rate), 0, samples);
                // Stretches shorter than a tenth of a second are skipped. At 22050 Hz the first
                // part, 0.15–0.85 s, becomes samples 3307 to 18742, which passes easily.
                if (to - from < rate / 10) continue;
                var part = new float[to - from];
                // The fade is 20 ms (rate / 50, which is 441 samples at 22050 Hz) but never more
                // than a quarter of the part, and at least one sample so the division is never by
                // zero.
                int ramp = Math.Max(1, Math.Min(rate / 50, part.Length / 4));
                for (int i = 0; i < part.Length; i++)
                {
                    int byteAt = offset + (from + i) * 2;
                    // Assembles a little-endian signed 16-bit sample and scales it to the range
                    // −1..1.
                    float sample = (short)(bytes[byteAt] | bytes[byteAt + 1] << 8) / 32768f;
                    if (i < ramp) sample *= i / (float)ramp;
                    else if (i >= part.Length - ramp) sample *= (part.Length - 1 - i) / (float)ramp;
                    part[i] = sample;
                }
                var clip = AudioClip.Create("IxvaVel_Groan" + clips.Count, part.Length, 1, rate, false);
                clip.SetData(part, 0);
                // Marks the clip so that unloading unused assets does not destroy a clip that is
                // cached here and reused.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                clips.Add(clip);
            }
            _groans = clips.ToArray();
        }
        catch (Exception e) { ClonesMod.Log.Warning("Groans couldn't load: " + e.Message); }
    }

    /// <summary>Starts a random groan on the head and reports it. Null if groans are off
    /// or none could be loaded.</summary>
    internal static AudioSource Groan(Transform head, float pitch)
    {
        var setting = ClonesMod.Groans;
        if (head == null || setting == null || !setting.Value) return null;
        LoadGroans();
        if (_groans == null || _groans.Length == 0) return null;
        int clip = UnityEngine.Random.Range(0, _groans.Length);
        // The index and pitch are reported before local play, so whoever receives them can call
        // Replay with the same clip.
        ClonesMod.OnVoice(head.position, clip, pitch);
        return Voice(head, Vector3.zero, clip, pitch);
    }

    /// <summary>Plays groan number <paramref name="clip"/> at <paramref name="at"/>,
    /// as reported from elsewhere.</summary>
    internal static void Replay(Vector3 at, int clip, float pitch)
    {
        var setting = ClonesMod.Groans;
        if (setting == null || !setting.Value) return;
        LoadGroans();
        if (_groans == null || _groans.Length == 0) return;
        // Values that come from elsewhere are clamped: the index into the groans that exist here,
        // and the pitch to 0.5–2.
        Voice(null, at, Mathf.Clamp(clip, 0, _groans.Length - 1), Mathf.Clamp(pitch, 0.5f, 2f));
    }

    private static AudioSource Voice(Transform head, Vector3 at, int clip, float pitch)
    {
        var go = new GameObject("IxvaVel_Groan");
        // Parenting with worldPositionStays false puts the voice at the head's origin, so it moves
        // with the head; without a head it stays fixed at the given point.
        if (head != null) go.transform.SetParent(head, false);
        else go.transform.position = at;
        var source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;       // 3D
        source.minDistance = 1.2f;
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.dopplerLevel = 0f;
        source.clip = _groans[clip];
        source.pitch = pitch;
        source.volume = Mathf.Clamp01(ClonesMod.GroanVolume.Value);
        source.Play();
        // Lifetime is clip length divided by pitch, plus 0.3 s. A 1.5 s groan at pitch 0.75 lives
        // 2.3 s. The floor of 0.5 on the pitch keeps a very low pitch from making the object live
        // almost forever.
        UnityEngine.Object.Destroy(go, source.clip.length / Mathf.Max(pitch, 0.5f) + 0.3f);
        return source;
    }

    // === The recipe ======================================================

    private static AudioClip Limb(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[38400]; // 1.2s
        float len = 0.4f + 0.25f * Next(r);
        Tear(s, r, 0f, len, 0.9f);
        Meat(s, r, 0f, 0.4f, 0.8f);
        Thump(s, 0f, 115f, 50f, 16f, 0.7f);
        // The crack lands somewhere between 35% and 75% of the way through the tear.
        Crack(s, r, len * (0.35f + 0.4f * Next(r)), 0.75f);          // it catches on bone
        Bubbles(s, r, 0.02f, len + 0.25f, 110, 220f, 1200f, 0.14f);  // more comes out wet
        Spray(s, r, 0.08f, 0.8f, 0.12f);
        return Clip("limb" + seed, s);
    }

    private static AudioClip HeadOff(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[51200]; // 1.6s
        Crack(s, r, 0f, 1f);
        Thump(s, 0f, 140f, 42f, 13f, 1f);
        Meat(s, r, 0f, 0.3f, 1f);
        Tear(s, r, 0.01f, 0.28f, 0.6f);
        Bubbles(s, r, 0f, 0.95f, 200, 200f, 1500f, 0.17f);
        Spray(s, r, 0.03f, 1.25f, 0.2f);
        Bubbles(s, r, 0.6f, 1.45f, 14, 900f, 2300f, 0.1f);           // a little left to drain
        return Clip("head" + seed, s);
    }

    private static AudioClip Hit(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[12800]; // 0.4s - the bullet's thud
        Thump(s, 0f, 175f, 70f, 34f, 1f);
        Meat(s, r, 0f, 0.09f, 0.8f);
        Bubbles(s, r, 0f, 0.2f, 38, 300f, 1600f, 0.2f);
        return Clip("hit" + seed, s);
    }

    private static AudioClip BoneSnap(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[14400]; // 0.45s
        Crack(s, r, 0f, 1f);
        Thump(s, 0f, 150f, 70f, 30f, 0.55f);
        Meat(s, r, 0f, 0.12f, 0.45f);
        Bubbles(s, r, 0.01f, 0.14f, 14, 300f, 1100f, 0.12f);
        return Clip("snap" + seed, s);
    }

    // === Pieces ==========================================================

    private static float Next(System.Random r) => (float)r.NextDouble();
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Wet fibres going: noise through a filter that opens toward the end, plus
    /// gritty events that come faster toward the end and decay quickly.</summary>
    private static void Tear(float[] s, System.Random r, float at, float len, float level)
    {
        float lowpass = 0f, slow = 0f, grit = 0f, gritAt = 0f;
        // Grit falls to 1/e after 128 samples, which is 4 ms at this rate.
        float gritDecay = MathF.Exp(-0.0078125f); // grit decay per sample
        int start = (int)(at * Rate), count = (int)(len * Rate);
        for (int i = 0; i < count && start + i < s.Length; i++)
        {
            float t = i / (float)Rate, fraction = t / len;
            if (t >= gritAt)
            {
                grit = 0.3f + 0.7f * Next(r);
                // The gap to the next grit event shrinks from 16 ms to 4 ms over the tear, times a
                // random 0.5–1.5.
                gritAt = t + Lerp(0.016f, 0.004f, fraction) * (0.5f + Next(r));
            }
            grit *= gritDecay;
            lowpass += ((Next(r) * 2 - 1) - lowpass) * Lerp(0.2f, 0.55f, fraction);
            slow += (lowpass - slow) * 0.05f;
            // The envelope sin(π·fraction^0.7) is silent at both ends and peaks at about 37% of
            // the length. lowpass − slow removes the lowest rumble, which leaves a band of noise.
            s[start + i] += level * MathF.Sin(MathF.PI * MathF.Pow(fraction, 0.7f))
                            * (lowpass - slow) * (grit * 1.5f + 0.2f);
        }
    }

    /// <summary>Flesh: low-passed noise with a quick attack and an exponential decay.</summary>
    private static void Meat(float[] s, System.Random r, float at, float len, float level)
    {
        float lowpass = 0f;
        int start = (int)(at * Rate), count = (int)(len * Rate);
        for (int i = 0; i < count && start + i < s.Length; i++)
        {
            float t = i / (float)Rate;
            lowpass += ((Next(r) * 2 - 1) - lowpass) * 0.05f;
            // The attack is a 3 ms linear ramp. The decay reaches e^-5 ≈ 0.7% by the end of len,
            // whatever len is. The factor 4 makes up for the level lost in the heavy low-pass.
            s[start + i] += level * lowpass * 4f * MathF.Min(t / 0.003f, 1f)
                            * MathF.Exp(-t * 5f / len);
        }
    }

    /// <summary>The knock against bone: damped inharmonic tones plus a short click of
    /// noise, a few of them in a row rather than one.</summary>
    private static void Crack(float[] s, System.Random r, float at, float level)
    {
        // r.Next(3) gives 0–2, so there are 3 to 5 blows, each 0.68 times as loud as the one
        // before; a fifth blow plays at about 21%.
        int blows = 3 + r.Next(3);
        for (int blow = 0; blow < blows; blow++)
        {
            float loud = level * MathF.Pow(0.68f, blow);
            float f1 = 1150 + 350 * Next(r), f2 = 2500 + 500 * Next(r);
            float f3 = 3900 + 700 * Next(r), f4 = 560 + 160 * Next(r);
            // Start is recomputed from the advanced at, so each 90 ms blow begins 6–28 ms after
            // the previous one and they overlap.
            int start = (int)(at * Rate), count = (int)(0.09f * Rate);
            for (int i = 0; i < count && start + i < s.Length; i++)
            {
                float t = i / (float)Rate;
                float w = 2 * MathF.PI * t;
                s[start + i] += loud * (0.5f * MathF.Exp(-t * 240f) * MathF.Sin(w * f1)
                                      + 0.35f * MathF.Exp(-t * 420f) * MathF.Sin(w * f2)
                                      + 0.22f * MathF.Exp(-t * 700f) * MathF.Sin(w * f3)
                                      + 0.5f * MathF.Exp(-t * 110f) * MathF.Sin(w * f4)
                                      + 0.6f * MathF.Exp(-t * 1500f) * (Next(r) * 2 - 1));
            }
            at += 0.006f + 0.022f * Next(r);
        }
    }

    /// <summary>A low sine falling in pitch, quick eased decay.</summary>
    private static void Thump(float[] s, float at, float fromHz, float toHz, float decay, float level)
    {
        float phase = 0f;
        int start = (int)(at * Rate);
        for (int i = 0; start + i < s.Length; i++)
        {
            float t = i / (float)Rate;
            float envelope = MathF.Exp(-t * decay);
            // The loop ends when the envelope falls below 0.002, at about 6.2 / decay seconds:
            // 0.39 s for a decay of 16, 0.18 s for 34.
            if (envelope < 0.002f) break;
            // Phase is summed sample by sample, so the glide from fromHz to toHz (time constant
            // 1/28 s) stays smooth without jumps.
            phase += 2 * MathF.PI * (toHz + (fromHz - toHz) * MathF.Exp(-t * 28f)) / Rate;
            s[start + i] += level * envelope * MathF.Sin(phase);
        }
    }

    /// <summary>Soft pops in a wet sound, each a little tone with a rising pitch that fades
    /// out - bunched toward the start and quieter later, like something draining.</summary>
    private static void Bubbles(float[] s, System.Random r, float from, float to, int count,
                                float lowHz, float highHz, float level)
    {
        for (int b = 0; b < count; b++)
        {
            // Raising a uniform value to the 1.6th power bunches start times toward from; the
            // loudness line below then makes those early pops louder.
            float when = MathF.Pow(Next(r), 1.6f);
            // The frequency is spread evenly on a log scale between lowHz and highHz.
            float hz = lowHz * MathF.Pow(highHz / lowHz, Next(r));
            // Higher pops die faster: 220 Hz gives 0.05 s and 1200 Hz gives about 0.009 s, inside
            // the 8–50 ms clamp.
            float decay = Math.Clamp(11f / hz, 0.008f, 0.05f);
            float shrink = 0.5f + 1.1f * Next(r);
            float loud = level * (0.4f + 0.6f * Next(r)) * (1f - 0.6f * when);
            float phase = Next(r) * 6.28f;
            int start = (int)((from + (to - from) * when) * Rate);
            // Each pop runs for 2.2 decay times, by which point exp(-3.2t/decay) is down to about
            // e^-7.
            for (int i = 0; i < (int)(decay * 2.2f * Rate) && start + i < s.Length; i++)
            {
                float t = i / (float)Rate;
                phase += 2 * MathF.PI * hz * (1 + shrink * t / decay) / Rate;
                s[start + i] += loud * MathF.Min(t / 0.0015f, 1f) * MathF.Exp(-t * 3.2f / decay)
                                * MathF.Sin(phase);
            }
        }
    }

    /// <summary>A burst of fine drops - the wet noise that follows a big cut - with bubbles
    /// under it.</summary>
    private static void Spray(float[] s, System.Random r, float at, float len, float level)
    {
        float lowpass = 0f;
        int start = (int)(at * Rate), count = (int)(len * Rate);
        for (int i = 0; i < count && start + i < s.Length; i++)
        {
            float t = i / (float)Rate;
            float noise = Next(r) * 2 - 1;
            // Taking the noise minus its low-pass leaves only the hiss; the sine below then swells
            // it about 2.7 times a second.
            lowpass += (noise - lowpass) * 0.25f;
            float beat = 0.65f + 0.35f * MathF.Sin(t * 17f); // drops, not a hiss
            s[start + i] += level * (noise - lowpass) * beat * MathF.Min(t / 0.02f, 1f)
                            * MathF.Exp(-t * 3.2f / len);
        }
        // About 40 pops per second of spray: 32 for 0.8 s and 50 for 1.25 s.
        Bubbles(s, r, at + 0.08f, at + len, (int)(len * 40), 1200f, 3500f, level * 0.7f);
    }

    // === Assembly ========================================================

    private static AudioClip Clip(string name, float[] s)
    {
        Room(s);
        // Starting the peak above zero keeps a silent buffer from causing a division by zero
        // during normalising.
        float peak = 0.001f;
        for (int i = 0; i < s.Length; i++)
        {
            // tanh soft-clips the sum of the layers, which may add up to more than 1, before the
            // peak is measured.
            s[i] = (float)Math.Tanh(s[i] * 1.5f);
            peak = Math.Max(peak, Math.Abs(s[i]));
        }
        const int Fade = 320; // 10ms at the end
        for (int i = 0; i < s.Length; i++)
        {
            // Normalises the peak to 0.95. The fade reaches 1/320 on the last sample.
            s[i] *= 0.95f / peak;
            if (i > s.Length - Fade) s[i] *= (s.Length - i) / (float)Fade;
        }
        var clip = AudioClip.Create("IxvaVel_Gore_" + name, s.Length, 1, Rate, false);
        clip.SetData(s, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>A little room: four damped feedback echoes of different lengths, mixed in
    /// quietly.</summary>
    private static void Room(float[] s)
    {
        // Each delay is the length of one feedback echo ring; the four different lengths keep
        // their repeats from lining up.
        int[] delays = { 812, 864, 929, 986 };
        var wet = new float[s.Length];
        foreach (int length in delays)
        {
            var echo = new float[length];
            float damped = 0f;
            int slot = 0;
            for (int i = 0; i < s.Length; i++)
            {
                float v = echo[slot];
                // A one-pole low-pass in the feedback path dulls each pass around the ring, and
                // 0.62 feedback makes the echo die away.
                damped += (v - damped) * 0.55f;
                echo[slot] = s[i] + damped * 0.62f;
                slot = (slot + 1) % length;
                wet[i] += v;
            }
        }
        // The echo is added at 3.5%, before Clip's soft clipping and normalising.
        for (int i = 0; i < s.Length; i++) s[i] += wet[i] * 0.035f;
    }
}
