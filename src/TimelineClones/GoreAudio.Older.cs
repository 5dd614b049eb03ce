using System;
using MelonLoader;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Synthesised gore sounds. A limb is a long wet rip: noise bitten off in bursts, heavy damped
/// flesh under it, a bone crack, and blood bubbling out of the opened vessels.
/// </summary>
internal static class GoreAudio
{
    private const int Rate = 32000;

    /// <summary>
    /// These are built lazily by Preload and reused for the whole session.
    /// </summary>
    private static AudioClip[] _limbs, _heads, _hits, _snaps;
    private static int _frame, _played;
    internal static bool Muted;

    private const int MaxPerFrame = 2;

    internal static void Preload()
    {
        // Skips rebuilding once the first limb clip exists.
        if (_limbs != null && _limbs[0] != null) return;
        _limbs = new[] { Limb(101), Limb(202), Limb(303), Limb(404) };
        _heads = new[] { HeadOff(11), HeadOff(12), HeadOff(13) };
        _hits = new[] { Hit(21), Hit(22), Hit(23), Hit(24) };
        _snaps = new[] { BoneSnap(31), BoneSnap(32), BoneSnap(33) };
    }

    /// <summary>Builds the clips ahead of time, so the first real cut does not stall.</summary>
    internal static void Warm(Vector3 at)
    {
        Preload();
        // Played silently and thrown away, so the first real one plays without a hitch.
        var source = NewSource(at);
        source.volume = 0f;
        source.clip = _hits[0];
        source.Play();
        UnityEngine.Object.Destroy(source.gameObject, 0.3f);
    }

    internal static void Cut(Vector3 at, int part)
    {
        if (!Allowed()) return;
        var head = part == 2;
        // Only part 2 uses the head clips. Parts 7 and up play limb clips lower, at 0.88 pitch.
        Play(at, head ? _heads : _limbs, head ? 1f : (part >= 7 ? 0.88f : 1f), 2.5f);
    }

    internal static void BulletHit(Vector3 at)
    {
        if (Allowed()) Play(at, _hits, 1f, 1f);
    }

    internal static void Snap(Vector3 at)
    {
        if (!Allowed()) return;
        Play(at, _snaps, 1f, 1f);
    }

    private static bool Allowed()
    {
        var pref = ClonesMod.GoreSound;
        if (Muted || pref == null || !pref.Value) return false;

        // Only a couple of sounds a frame, so a burst of cuts does not steal every voice.
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            _played = 0;
        }
        // Counts every attempt, so the third and later sounds in a frame are dropped rather than
        // queued.
        if (++_played > MaxPerFrame) return false;

        Preload();
        return true;
    }

    private static void Play(Vector3 at, AudioClip[] clips, float pitch, float seconds)
    {
        var source = NewSource(at);
        source.pitch = pitch * UnityEngine.Random.Range(0.92f, 1.08f);
        source.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)],
            Mathf.Clamp01(ClonesMod.GoreVolume.Value));
        // The source is destroyed after a fixed time: 2.5 s covers the 1.2 s limb and 1.6 s head
        // clips, and 1 s covers hits and snaps.
        UnityEngine.Object.Destroy(source.gameObject, seconds);
    }

    private static AudioSource NewSource(Vector3 at)
    {
        var go = new GameObject("IxvaVel_GoreSound") { transform = { position = at } };
        var source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.minDistance = 1.5f;
        source.maxDistance = 60f;
        source.dopplerLevel = 0f;
        return source;
    }

    // --- the synthesis kit ---

    private static float Next(System.Random r) => (float)r.NextDouble();
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// The sound of fibre letting go: filtered noise in bursts, one tear with an ending.
    /// </summary>
    private static void Tear(float[] s, System.Random r, float at, float len, float level)
    {
        var n = 0f;
        var lp = 0f;
        var burst = 0f;
        var nextBurst = 0f;
        // A decay of about 1/e every 128 samples, 4 ms at 32 kHz.
        var body = MathF.Exp(-1f / 128f);
        var i0 = (int)(at * Rate);
        var total = (int)(len * Rate);
        // Writing stops at the buffer's end, so a tear longer than the clip is cut short.
        for (var i = 0; i < total && i0 + i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var u = t / len;

            // Fibres releasing: amplitude bursts getting closer together towards the end,
            // each with its own decay.
            if (t >= nextBurst)
            {
                burst = 0.3f + 0.7f * Next(r);
                // The gap between bursts shrinks from 8..24 ms at the start to 2..6 ms at the end.
                nextBurst = t + Lerp(0.016f, 0.004f, u) * (0.5f + Next(r));
            }
            burst *= body;

            // Brighter as the strip thins toward the tip.
            n += ((Next(r) * 2f - 1f) - n) * Lerp(0.20f, 0.55f, u);
            // Subtracting this slow low-pass from n leaves the high band of the noise.
            lp += (n - lp) * 0.05f;

            // The half-sine envelope is zero at both ends, so the tear starts and finishes silent.
            s[i0 + i] += level * MathF.Sin(MathF.PI * MathF.Pow(u, 0.7f))
                         * (n - lp) * (burst * 1.5f + 0.2f);
        }
    }

    /// <summary>Heavy damped flesh: low-passed noise with a quick attack, dying away over its length.</summary>
    private static void Meat(float[] s, System.Random r, float at, float len, float level)
    {
        var n = 0f;
        var i0 = (int)(at * Rate);
        var total = (int)(len * Rate);
        for (var i = 0; i < total && i0 + i < s.Length; i++)
        {
            var t = i / (float)Rate;
            n += ((Next(r) * 2f - 1f) - n) * 0.05f;
            s[i0 + i] += level * n * 4f * MathF.Min(t / 0.003f, 1f) * MathF.Exp(-t * 5f / len);
        }
    }

    /// <summary>
    /// Bone cracking: three to five cracks, each a set of fast-decaying inharmonic partials over
    /// a noise burst, each quieter than the one before and a few milliseconds after it.
    /// </summary>
    private static void Crack(float[] s, System.Random r, float at, float level)
    {
        var count = 3 + r.Next(3);
        for (var c = 0; c < count; c++)
        {
            var g = level * MathF.Pow(0.68f, c);            // successive cracks fade

            var f1 = 1150f + 350f * Next(r);
            var f2 = 2500f + 500f * Next(r);
            var f3 = 3900f + 700f * Next(r);
            var fRin = 560f + 160f * Next(r);

            var i0 = (int)(at * Rate);
            // Each crack lasts 90 ms, 2880 samples.
            var total = 90 * Rate / 1000;
            for (var i = 0; i < total && i0 + i < s.Length; i++)
            {
                var t = i / (float)Rate;
                var w = 2 * MathF.PI * t;
                s[i0 + i] += g * (
                    0.50f * MathF.Exp(-t * 240) * MathF.Sin(w * f1) +
                    0.35f * MathF.Exp(-t * 420) * MathF.Sin(w * f2) +
                    0.22f * MathF.Exp(-t * 700) * MathF.Sin(w * f3) +
                    0.50f * MathF.Exp(-t * 110) * MathF.Sin(w * fRin) +
                    0.60f * MathF.Exp(-t * 1500) * (Next(r) * 2f - 1f));
            }

            // The next crack starts 6 to 28 ms after this one.
            at += 0.006f + 0.022f * Next(r);
        }
    }

    /// <summary>
    /// A thump: a damped sinusoid swept down hard from <c>fromHz</c> to <c>toHz</c> in the
    /// first instant, then held until it dies away.
    /// </summary>
    private static void Thump(float[] s, float at, float fromHz, float toHz, float decay, float level)
    {
        var p = 0f;
        var i0 = (int)(at * Rate);
        for (var i = 0; i < s.Length - i0; i++)
        {
            var t = i / (float)Rate;
            var env = MathF.Exp(-t * decay);
            // Stops once the envelope is below 0.002. With decay 16 that takes about 0.39 s.
            if (env < 0.002f) break;
            var f = toHz + (fromHz - toHz) * MathF.Exp(-t * 28f);
            p += 2 * MathF.PI * f / Rate;
            s[i0 + i] += level * env * MathF.Sin(p);
        }
    }

    /// <summary>
    /// Blood out of opened vessels: each bubble is a short damped tone rising in pitch.
    /// <c>from</c>/<c>to</c> - where in the clip, in seconds, the bubbles fall;
    /// <c>count</c> - bubbles, each with its own pitch, length and loudness;
    /// <c>lowHz</c>/<c>highHz</c> - the pitch range;
    /// <c>level</c> - overall loudness.
    /// </summary>
    private static void Bubbles(float[] s, System.Random r, float from, float to, int count,
        float lowHz, float highHz, float level)
    {
        for (var b = 0; b < count; b++)
        {
            // Most bubbles come early, while the wound is still open.
            var u = MathF.Pow(Next(r), 1.6f);
            // Pitches are spread log-uniformly between lowHz and highHz.
            var f = lowHz * MathF.Pow(highHz / lowHz, Next(r));

            // Lower bubbles last longer.
            var len = Math.Clamp(11f / f, 0.008f, 0.050f);
            var shift = 0.5f + 1.1f * Next(r);
            var lvl = level * (0.4f + 0.6f * Next(r)) * (1f - 0.6f * u);

            var p = Next(r) * 6.28f;
            var i0 = (int)((from + (to - from) * u) * Rate);
            // Runs for 2.2 bubble lengths, by which time exp(-7) leaves under 0.1% of the level.
            var total = (int)(len * 2.2f * Rate);
            for (var i = 0; i < total && i0 + i < s.Length; i++)
            {
                var t = i / (float)Rate;

                // A quick attack, then an exponential decay over the bubble's length.
                var pulse = MathF.Min(t / 0.0015f, 1f) * MathF.Exp(-t * 3.2f / len);
                p += 2 * MathF.PI * f * (1f + shift * t / len) / Rate;
                s[i0 + i] += lvl * pulse * MathF.Sin(p);
            }
        }
    }

    /// <summary>
    /// Arterial spray: high-passed noise pulsing with the heartbeat and dying away over its
    /// length, with a scatter of high bubbles over it.
    /// </summary>
    private static void Spray(float[] s, System.Random r, float at, float len, float level)
    {
        var n = 0f;
        var i0 = (int)(at * Rate);
        var total = (int)(len * Rate);
        for (var i = 0; i < total && i0 + i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var drop = (Next(r) * 2f - 1f);
            n += (drop - n) * 0.25f;
            // At 17 rad/s the pulse repeats about every 0.37 s.
            var spurt = 0.65f + 0.35f * MathF.Sin(t * 17f);   // the heartbeat
            s[i0 + i] += level * (drop - n) * spurt
                         * MathF.Min(t / 0.020f, 1f) * MathF.Exp(-t * 3.2f / len);
        }
        // One bubble for every 25 ms of spray. An 0.8 s spray gets 32.
        Bubbles(s, r, at + 0.08f, at + len, (int)(len * 40), 1200f, 3500f, level * 0.7f);
    }

    // --- building ---

    private static AudioClip Limb(int seed)
    {
        var r = new System.Random(seed);
        // 1.2 s, 38400 samples. The tear can take up to 0.65 s and the spray runs to 0.88 s.
        var s = new float[Rate * 12 / 10];
        var len = 0.40f + 0.25f * Next(r);

        Tear(s, r, 0f, len, 0.9f);     // the whole tear
        Meat(s, r, 0f, 0.40f, 0.8f);   // the flesh under it
        Thump(s, 0f, 115, 50, 16, 0.7f);
        Crack(s, r, len * (0.35f + 0.4f * Next(r)), 0.75f);   // the bone gives partway through
        Bubbles(s, r, 0.02f, len + 0.25f, 110, 220, 1200, 0.14f);   // opened vessels
        Spray(s, r, 0.08f, 0.8f, 0.12f);

        return Clip("limb" + seed, s);
    }

    /// <summary>A head coming off: bone, meat, a tear and a spray.</summary>
    private static AudioClip HeadOff(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[Rate * 16 / 10];

        Crack(s, r, 0f, 1f);
        Thump(s, 0f, 140, 42, 13, 1f);
        Meat(s, r, 0f, 0.30f, 1f);
        Tear(s, r, 0.01f, 0.28f, 0.6f);

        Bubbles(s, r, 0f, 0.95f, 200, 200, 1500, 0.17f);  // the neck oozing as the arteries drain
        Spray(s, r, 0.03f, 1.25f, 0.2f);                   // carotid

        // A later, sparser trickle.
        Bubbles(s, r, 0.6f, 1.45f, 14, 900, 2300, 0.10f);
        return Clip("head" + seed, s);
    }

    private static AudioClip Hit(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[Rate * 4 / 10];
        Thump(s, 0f, 175, 70, 34, 1f);     // 175 -> 70 Hz, decay 34
        Meat(s, r, 0f, 0.09f, 0.8f);
        Bubbles(s, r, 0f, 0.20f, 38, 300, 1600, 0.2f);   // small bubbles under the squish
        return Clip("hit" + seed, s);
    }

    /// <summary>A bone alone: a few cracks, a thud, and a little flesh and blood.</summary>
    private static AudioClip BoneSnap(int seed)
    {
        var r = new System.Random(seed);
        var s = new float[Rate * 45 / 100];
        Crack(s, r, 0f, 1f);
        Thump(s, 0f, 150, 70, 30, 0.55f);
        Meat(s, r, 0f, 0.12f, 0.45f);
        Bubbles(s, r, 0.01f, 0.14f, 14, 300, 1100, 0.12f);
        return Clip("snap" + seed, s);
    }

    /// <summary>
    /// Room ambience, soft limiting, normalising and a short fade-out, baked into each clip.
    /// </summary>
    private static AudioClip Clip(string name, float[] s)
    {
        // The room tail is added before limiting, so the limiter and normaliser see the full mix.
        Room(s);
        // A floor of 0.001 keeps a silent clip from dividing by zero.
        var peak = 0.001f;
        for (var i = 0; i < s.Length; i++)
        {
            // tanh limits the signal to within ±1 before the peak is measured.
            s[i] = (float)Math.Tanh(s[i] * 1.5f);
            peak = Math.Max(peak, Math.Abs(s[i]));
        }
        const int fade = Rate / 100; // 10 ms
        for (var i = 0; i < s.Length; i++)
        {
            // Normalised so the peak is at 0.95.
            s[i] *= 0.95f / peak;
            // The last 10 ms (320 samples) ramp linearly down to zero, so the clip never ends on a
            // click.
            if (i > s.Length - fade) s[i] *= (s.Length - i) / (float)fade;
        }
        var clip = AudioClip.Create("IxvaVel_Gore_" + name, s.Length, 1, Rate, false);
        clip.SetData(s, 0);
        // Keeps Unity's unused-asset sweep from freeing clips that are reused for the whole
        // session.
        clip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    private static void Room(float[] s)
    {
        // Four parallel feedback delays of about 25 to 31 ms with distinct lengths, so their
        // echoes do not line up.
        int[] lengths = { 812, 864, 929, 986 };
        var tail = new float[s.Length];
        foreach (var len in lengths)
        {
            var buf = new float[len];
            float damp = 0;
            var pos = 0;
            for (var i = 0; i < s.Length; i++)
            {
                var y = buf[pos];
                // The one-pole filter in the loop darkens each repeat. Feedback of 0.62 makes the
                // echoes die out.
                damp += (y - damp) * 0.55f;
                buf[pos] = s[i] + damp * 0.62f;
                pos = (pos + 1) % len;
                tail[i] += y;
            }
        }
        for (var i = 0; i < s.Length; i++) s[i] += tail[i] * 0.035f;
    }
}
