/*
 * Draws cosmetic blood for strikes and steady bleeding: two world-space particle systems for
 * droplets and mist, plus a ring of 64 quad decals with four generated splat materials, all built
 * on first use under a root that survives scene loads. Hit and Stream are the entry points. When
 * Replaying is false they first pass the event to ClonesMod.OnBlood, with a stream sent as a
 * negative amount, so a replayed Hit with a negative amount is routed to EmitStream. Each emission
 * sets particle velocities at random, then raycasts through CastSurface and hands every hit to
 * PlaceSplat, which takes ring slots in turn and reuses the oldest. Clear hides all decals and
 * wipes live particles.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace TimelineClones;

/// <summary>
/// Pooled particle blood for replayed strikes: droplets fly with gravity and stretch with their
/// velocity, mist catches in the air, and droplets that hit something splat as flat decals laid along
/// the surface (hits that slide far along it become streaks). Cosmetic only.
/// </summary>
internal static class BloodFx
{
    /// <summary>
    /// Number of decal slots in the ring; once all are in use PlaceSplat overwrites the oldest, so
    /// at most 64 splats show at once.
    /// </summary>
    private const int PoolSize = 64;
    /// <summary>
    /// Colliders on this layer are skipped by CastSurface.
    /// </summary>
    private const int ReplayLayer = 12;
    /// <summary>
    /// The two ends of the droplet start-colour gradient; each droplet takes a random colour
    /// between them.
    /// </summary>
    private static readonly Color Arterial = new(0.30f, 0.012f, 0.012f);
    private static readonly Color Venous = new(0.12f, 0.004f, 0.006f);

    private static Transform _root;
    private static ParticleSystem _drops, _mist;
    private static Transform[] _pool;
    private static MeshRenderer[] _poolRenderers;
    /// <summary>
    /// Ring slot PlaceSplat takes next, wrapping modulo PoolSize.
    /// </summary>
    private static int _next;
    private static Material[] _splatMats; // round | elongated | streak | puddle
    /// <summary>
    /// Hit buffer reused by RaycastNonAlloc, created lazily with 12 entries; hits beyond that are
    /// not reported.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _hits;
    /// <summary>
    /// While true, Hit and Stream draw locally but skip ClonesMod.OnBlood, so replayed blood is not
    /// relayed again.
    /// </summary>
    internal static bool Replaying;

    /// <summary>
    /// Lazy one-time setup keyed on _drops; Warm, EmitStream and Hit call it before touching the
    /// particle systems or pools.
    /// </summary>
    internal static void EnsureBuilt()
    {
        if (_drops != null)
        {
            return;
        }

        var go = new GameObject("TimelineClones_Blood");
        // Keeps the root, both particle systems and every pooled decal alive across scene loads.
        Object.DontDestroyOnLoad(go);
        _root = go.transform;

        // Droplets: up to 800 live, 0.6–1.3 s life, gravity 1.6, drawn stretched by velocity.
        _drops = MakeParticles("Droplets", 800, new ParticleSystem.MinMaxCurve(0.6f, 1.3f),
            new ParticleSystem.MinMaxCurve(0.006f, 0.022f), 1.6f, new ParticleSystem.MinMaxGradient(Venous, Arterial), Dot(16, 0.9f), stretch: true);
        // Mist: up to 120 large, soft, semi-transparent puffs with almost no gravity, so they hang
        // in the air.
        _mist = MakeParticles("Mist", 120, new ParticleSystem.MinMaxCurve(0.12f, 0.3f),
            new ParticleSystem.MinMaxCurve(0.05f, 0.14f), 0.05f, new ParticleSystem.MinMaxGradient(new Color(0.28f, 0.02f, 0.02f, 0.35f),
                new Color(0.16f, 0.01f, 0.01f, 0.20f)), Dot(32, 0.5f), stretch: false);

        _splatMats = new Material[4];
        for (var i = 0; i < _splatMats.Length; i++)
        {
            // Splat materials use queue 3040, below the particles' 3050, so decals are drawn
            // before the droplets flying over them.
            _splatMats[i] = Unlit(SplatTexture(128, i), 3040);
        }

        _pool = new Transform[PoolSize];
        _poolRenderers = new MeshRenderer[PoolSize];
        for (var i = 0; i < PoolSize; i++)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Quad);
            s.name = "BloodSplat";
            // The collider is removed so decals take no part in physics or in the raycasts that
            // place later splats.
            Object.Destroy(s.GetComponent<Collider>());
            var mr = s.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            s.transform.SetParent(_root, false);
            // Slots start hidden; PlaceSplat activates them.
            s.SetActive(false);
            _pool[i] = s.transform;
            _poolRenderers[i] = mr;
        }
    }

    /// <summary>Cheap no-spawn emit + one short filler raycast, for first-run shader compilation.</summary>
    internal static void Warm(Vector3 at)
    {
        EnsureBuilt();
        // Tiny particles that live 0.1 s, enough to make each system render once.
        var warm = new ParticleSystem.EmitParams { applyShapeToPosition = false, position = at, velocity = Vector3.zero,
            startSize = 0.0005f, startLifetime = 0.1f };
        _drops.Emit(warm, 1);
        _mist.Emit(warm, 1);
        foreach (var m in _splatMats)
        {
            // A throwaway quad for each splat material gets that material drawn once; the quad is
            // destroyed after 0.3 s.
            var s = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(s.GetComponent<Collider>());
            s.GetComponent<MeshRenderer>().sharedMaterial = m;
            s.transform.position = at;
            s.transform.localScale = Vector3.one * 0.0005f;
            Object.Destroy(s, 0.3f);
        }

        // Set so the dummy calls below are not relayed through OnBlood; finally restores it even
        // if a call throws.
        Replaying = true;
        try
        {
            var far = at + Vector3.down * 3000f; // below everything; nothing real in range
            // Runs Hit and Stream end to end; both return at once if blood is turned off.
            Hit(far, Vector3.down, Vector3.up, 1f);
            Stream(far, Vector3.down, 0.5f);
        }
        finally
        {
            Replaying = false;
        }

        // One real downward cast exercises CastSurface and PlaceSplat with a splat too small to
        // see.
        if (CastSurface(at, Vector3.down, 5f, out var floor))
        {
            PlaceSplat(floor, Vector3.down, 0.0005f, 0);
            // PlaceSplat has already advanced _next, so this index is the slot it just used; for
            // example _next 0 gives slot 63.
            _pool[(_next + PoolSize - 1) % PoolSize].gameObject.SetActive(false); // immediately reusable
        }
    }

    /// <summary>Steady bleeding: a dribble, not a burst. It is relayed as a negative amount.</summary>
    internal static void Stream(Vector3 point, Vector3 dir, float pressure)
    {
        // Nothing is drawn when blood is off or pressure is zero or below; a negative value is the
        // relay encoding, not a valid input here.
        if (!ClonesMod.Blood.Value || pressure <= 0f)
        {
            return;
        }

        if (!Replaying)
        {
            // The relay reuses Hit's signature with a fixed up normal and negated pressure, which
            // Hit turns back into EmitStream on the other side.
            ClonesMod.OnBlood(point, dir, Vector3.up, -pressure);
        }

        EmitStream(point, dir, pressure);
    }

    private static void EmitStream(Vector3 point, Vector3 dir, float pressure)
    {
        EnsureBuilt();
        // Pressure above 1 is clamped here, so the relay may carry any positive value.
        pressure = Mathf.Clamp01(pressure);
        // A zero direction falls back to straight down.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        // Droplet count grows with pressure and the user amount; for example pressure 0.5 at
        // amount 1 gives round(7) = 7, kept within 1..24.
        var drops = Mathf.Clamp(Mathf.RoundToInt((2f + 10f * pressure) * ClonesMod.BloodAmount.Value), 1, 24);
        var spread = Mathf.Lerp(0.30f, 0.07f, pressure); // jet narrows with pressure
        for (var i = 0; i < drops; i++)
        {
            p.position = point + Random.insideUnitSphere * 0.008f;
            // Speed runs from 0.15 m/s at zero pressure up to 2.75–4.35 m/s at full pressure.
            p.velocity = (dir + Random.insideUnitSphere * spread).normalized * (Random.Range(2.6f, 4.2f) * pressure + 0.15f);
            p.startSize = Random.Range(0.007f, 0.02f) * (0.7f + pressure * 0.5f);
            _drops.Emit(p, 1);
        }

        // A floor spot is placed with 30% chance at zero pressure, rising to 50% at full pressure.
        if (Random.value > 0.3f + pressure * 0.2f)
        {
            return; // floor spots some beats, not all
        }

        // The drop falls somewhere near where the stream is going.
        // At higher pressure the landing point moves farther along the horizontal stream
        // direction, up to 1.1 m at full pressure.
        var parallel = Vector3.ProjectOnPlane(dir, Vector3.up) * (pressure * 1.1f);
        // The cast starts 20 cm above the offset point with ±6 cm jitter and searches 3 m down.
        if (CastSurface(point + parallel + new Vector3(Random.Range(-0.06f, 0.06f), 0f, Random.Range(-0.06f, 0.06f)) + Vector3.up * 0.2f,
            Vector3.down, 3f, out var floor))
        {
            // Asks for round (variant 0) 60% of the time, otherwise puddle (3); PlaceSplat may
            // still turn it into a streak on a steep surface.
            PlaceSplat(floor, Vector3.down, Random.Range(0.08f, 0.2f), Random.value < 0.6f ? 0 : 3);
        }
    }

    /// <summary>One strike's worth of blood: a burst, airborne mist, and decals along the blade
    /// direction (plus floor spots). Splats on a rigidbody's collider ride it as it moves.</summary>
    internal static void Hit(Vector3 point, Vector3 dir, Vector3 surfaceNormal, float amount)
    {
        if (!ClonesMod.Blood.Value)
        {
            return;
        }

        // Negative amounts come from a relayed Stream; they skip relaying and the amount scaling
        // below.
        if (amount < 0f)
        {
            EmitStream(point, dir, -amount); // a relayed stream
            return;
        }

        if (!Replaying)
        {
            ClonesMod.OnBlood(point, dir, surfaceNormal, amount); // replays don't relay
        }

        EnsureBuilt();
        // Scaled by the user setting, then clamped to 0.2–3, so even a tiny strike bleeds a little
        // and a huge one is capped.
        amount = Mathf.Clamp(amount * ClonesMod.BloodAmount.Value, 0.2f, 3f);

        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        // With no usable normal, back-spray goes back along the blade direction.
        var normal = surfaceNormal.sqrMagnitude > 0.01f ? surfaceNormal.normalized : -dir;

        // Burst: every fourth droplet sprays back off the surface, the rest ride the blade direction.
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        // For example amount 1 gives 22 droplets, of which 6 (i = 0, 4, …, 20) spray back.
        var drops = Mathf.RoundToInt(22f * amount);
        for (var i = 0; i < drops; i++)
        {
            var backSpray = i % 4 == 0;
            // Back-spray has wider jitter (0.5) and speed 1.5–3 m/s; forward droplets have jitter
            // 0.35 and speed 1.5–6 m/s.
            var d = ((backSpray ? normal : dir) + Random.insideUnitSphere * (backSpray ? 0.5f : 0.35f)).normalized * Random.Range(1.5f, backSpray ? 3f : 6f);
            p.position = point + Random.insideUnitSphere * 0.015f;
            p.velocity = d;
            p.startSize = Random.Range(0.006f, 0.022f) * (backSpray ? 0.8f : 1f);
            _drops.Emit(p, 1);
        }

        // Airborne mist.
        var m = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        // Amount 1 gives 5 puffs; the minimum amount 0.2 gives 1.
        var mists = Mathf.RoundToInt(5f * amount);
        for (var i = 0; i < mists; i++)
        {
            m.position = point;
            // Mist drifts slowly, mostly off the surface and partly along the blade.
            m.velocity = (normal * 0.6f + dir * 0.4f + Random.insideUnitSphere * 0.5f) * Random.Range(0.3f, 1.2f);
            _mist.Emit(m, 1);
        }

        // Decals: a spray fans out along the blade direction.
        var sprays = Mathf.Clamp(Mathf.RoundToInt(3f * amount), 1, 6);
        // Spray count is round(3 × amount) kept within 1..6; for example amount 3 gives 9, capped
        // at 6.
        for (var i = 0; i < sprays; i++)
        {
            // The first spray stays close to the blade direction; the others fan out more widely.
            var d = (dir + Random.insideUnitSphere * (i == 0 ? 0.05f : 0.3f)).normalized;
            // Each spray casts up to 3 m from a point 10 cm along its own direction; a miss places
            // nothing.
            if (CastSurface(point + d * 0.1f, d, 3f, out var hit))
            {
                // main spray is the big splat; the rest are satellites
                var size = (i == 0 ? Random.Range(0.18f, 0.32f) : Random.Range(0.06f, 0.16f)) * Mathf.Sqrt(amount);
                // The main splat is round or elongated at random (the integer Random.Range
                // excludes 2); satellites ask for elongated. Size scales with √amount, so amount 2
                // is about 1.41× larger.
                PlaceSplat(hit, d, size, i == 0 ? Random.Range(0, 2) : 1);
            }
        }

        // One to four puddle spots are cast straight down from within ±25 cm of the strike.
        var floorSpots = Mathf.Clamp(Mathf.RoundToInt(2f * amount), 1, 4);
        for (var i = 0; i < floorSpots; i++)
        {
            if (CastSurface(point + new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f)),
                Vector3.down, 3f, out var floor))
            {
                PlaceSplat(floor, Vector3.down, Random.Range(0.04f, 0.1f), 3);
            }
        }
    }

    /// <summary>
    /// Does nothing before EnsureBuilt has created the pool.
    /// </summary>
    internal static void Clear()
    {
        if (_pool == null)
        {
            return;
        }

        foreach (var t in _pool)
        {
            // A slot parented to a collider's object is destroyed along with that object and reads
            // as null here; PlaceSplat rebuilds it later.
            if (t != null)
            {
                t.gameObject.SetActive(false);
            }
        }

        if (_drops != null)
        {
            _drops.Clear();
        }

        if (_mist != null)
        {
            _mist.Clear();
        }
    }

    /// <summary>Lies the splat flat along the surface, rotated toward the travel direction, parented to
    /// the hit collider when it has a rigidbody, else to the pool root. Splats whose travel slides far
    /// along the surface become stretched streaks.</summary>
    private static void PlaceSplat(RaycastHit hit, Vector3 travel, float size, int variant)
    {
        // The ring slot is taken regardless of what it shows, so the oldest splat disappears
        // first.
        var i = _next;
        _next = (_next + 1) % PoolSize;
        var t = _pool[i];
        // Rebuilds a slot that was destroyed along with its former parent.
        if (t == null)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Quad);
            s.name = "BloodSplat";
            Object.Destroy(s.GetComponent<Collider>());
            _poolRenderers[i] = s.GetComponent<MeshRenderer>();
            _poolRenderers[i].shadowCastingMode = ShadowCastingMode.Off;
            _poolRenderers[i].receiveShadows = false;
            t = _pool[i] = s.transform;
        }

        var normal = hit.normal;
        var along = Vector3.ProjectOnPlane(travel, normal);
        // For unit travel, slide is the sine of the angle between travel and normal; above 0.55
        // (about 33° away from the normal) the splat becomes a streak.
        var slide = along.magnitude;
        var sliding = slide > 0.55f;
        if (sliding)
        {
            variant = 2; // a long slide along the surface reads as a streak
        }

        var attached = hit.collider.attachedRigidbody;
        // World position is kept; parenting to a collider that has a rigidbody makes the splat
        // move with that body, while everything else hangs off the root.
        t.SetParent(attached != null ? hit.collider.transform : _root, true);
        t.gameObject.SetActive(true);
        _poolRenderers[i].sharedMaterial = _splatMats[variant];
        // The 4 mm lift keeps the quad from flickering against the surface.
        t.position = hit.point + normal * 0.004f; // just off the surface
        // Orientation: up = direction of travel projected onto the surface; with no travel along it
        // any direction goes; last resort picks a perpendicular.
        var up = slide > 0.05f ? along.normalized : Vector3.ProjectOnPlane(Random.onUnitSphere, normal).normalized;
        // The random projection collapses when it lands nearly along the normal; the fallbacks
        // then try world up, and finally forward.
        if (up.sqrMagnitude < 0.01f)
        {
            up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
        }

        if (up.sqrMagnitude < 0.01f)
        {
            up = Vector3.forward;
        }

        // Forward points into the surface, so the quad's face, which looks along its local −Z,
        // faces out of it.
        t.rotation = Quaternion.LookRotation(-normal, up);
        // For example slide 0.8 gives stretch 1.6 + 1.4 × 0.8 = 2.72, so the streak is 0.6 × size
        // wide and 2.72 × size long.
        var stretch = sliding ? Mathf.Lerp(1.6f, 3f, slide) : 1f; // streaks stretch along their slide
        var parentScale = t.parent != null ? t.parent.lossyScale : Vector3.one;
        // Divides by the parent's world x scale so the splat keeps about the requested world size
        // under a uniformly scaled parent; the 0.0001 floor avoids dividing by zero.
        var inverse = 1f / Mathf.Max(Mathf.Abs(parentScale.x), 0.0001f); // undo the parent's scale
        t.localScale = new Vector3(size * (sliding ? 0.6f : 1f), size * stretch, 1f) * inverse;
    }

    /// <summary>Nearest non-trigger surface hit, skipping the replay layer and the player's own rig.</summary>
    private static bool CastSurface(Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
    {
        best = default;
        // Allocated once on first use.
        _hits ??= new Il2CppStructArray<RaycastHit>(12);
        var count = Physics.RaycastNonAlloc(origin, dir, _hits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore); // all but Ignore Raycast
        var bestDist = float.MaxValue;
        var found = false;
        var rig = Player.RigManager;
        for (var i = 0; i < count; i++)
        {
            var hit = _hits[i];
            var col = hit.collider;
            // RaycastNonAlloc returns hits in no set order, so each hit is compared against the
            // nearest one found so far.
            if (col == null || hit.distance >= bestDist)
            {
                continue;
            }

            if (col.gameObject.layer == ReplayLayer)
            {
                continue;
            }

            // Hits on the player's own rig are skipped so blood does not land on the player.
            if (rig != null && col.GetComponentInParent<RigManager>() == rig)
            {
                continue;
            }

            bestDist = hit.distance;
            best = hit;
            found = true;
        }

        // On false, best stays default and must not be used.
        return found;
    }

    /// <summary>
    /// Builds a system that is stopped, non-looping, with emission off and zero start speed, so
    /// particles appear only through Emit with explicit parameters.
    /// </summary>
    private static ParticleSystem MakeParticles(string name, int max, ParticleSystem.MinMaxCurve life,
        ParticleSystem.MinMaxCurve size, float gravity, ParticleSystem.MinMaxGradient color, Texture2D tex, bool stretch)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.maxParticles = max;
        // World simulation space makes EmitParams positions world positions, and live particles
        // stay put if their parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = life;
        main.startSize = size;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
        main.startColor = color;
        var emission = ps.emission;
        emission.enabled = false;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Unlit(tex, 3050);
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        if (stretch)
        {
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Streak length grows with speed (velocityScale 0.035) on top of a base length of 1.2
            // × size.
            r.velocityScale = 0.035f;
            r.lengthScale = 1.2f;
        }

        return ps;
    }

    private static Material Unlit(Texture2D tex, int queue)
    {
        // Tries each shader in order and uses the first one found.
        var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
        // Keeps the material from being freed by unused-asset cleanup while nothing references it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.renderQueue = queue;
        if (m.HasProperty("_MainTex"))
        {
            m.SetTexture("_MainTex", tex);
        }

        if (m.HasProperty("_BaseMap"))
        {
            m.SetTexture("_BaseMap", tex);
        }

        // A white tint leaves the texture's colour unchanged.
        if (m.HasProperty("_Color"))
        {
            m.SetColor("_Color", Color.white);
        }

        return m;
    }

    /// <summary>
    /// Radial alpha disc: r is the distance from the centre, 1 at the edge, and alpha = (1 − r)/(1
    /// − hardness) clamped. With hardness 0.9 the dot stays solid until r 0.9 and then fades; with
    /// 0.5 it starts fading at r 0.5.
    /// </summary>
    private static Texture2D Dot(int size, float hardness)
    {
        var px = new Color32[size * size];
        // Centre pixel coordinate; for example 7.5 for size 16.
        float c = (size - 1) * 0.5f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                float a = Mathf.Clamp01((1f - r) / Mathf.Max(1f - hardness, 0.05f));
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }

        return Upload(px, size);
    }

    /// <summary>Blob splat textures: 0 round, 1 elongated, 2 streak, 3 puddle.</summary>
    private static Texture2D SplatTexture(int size, int variant)
    {
        var px = new Color32[size * size];
        float mid = (size - 1) * 0.5f;
        // A fixed seed per variant makes each texture come out the same on every run.
        var seed = (uint)(9000 + variant * 7919);
        float Rand()
        {
            // Linear congruential step; the top 24 bits divided by 2^24 give a value in [0, 1).
            seed = seed * 1664525u + 1013904223u;
            return (seed >> 8) / 16777216f;
        }

        // Low-frequency angular wobble: one blob, ragged rim.
        var amps = new float[8];
        var phases = new float[8];
        for (var k = 0; k < 8; k++)
        {
            // Higher harmonics get smaller amplitudes (divided by 1 + 0.6k), so the rim wobbles in
            // large, soft lobes.
            amps[k] = (0.05f + Rand() * 0.07f) / (1f + k * 0.6f);
            phases[k] = Rand() * Mathf.PI * 2f;
        }

        // Satellite blobs around the parent.
        var satCount = variant == 2 ? 10 : variant == 1 ? 18 : 0;
        var sats = new Vector3[satCount];
        for (var i = 0; i < sats.Length; i++)
        {
            var a = Rand() * Mathf.PI * 2f;
            var rd = 0.55f + Rand() * 0.4f;
            var pos = variant == 2 ? new Vector2((Rand() - 0.5f) * 0.2f, 0.62f + Rand() * 0.33f) : new Vector2(Mathf.Cos(a) * rd, Mathf.Sin(a) * rd);
            sats[i] = new Vector3(pos.x, pos.y, 0.025f + Rand() * (variant == 2 ? 0.05f : 0.06f));
        }

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                float nx = (x - mid) / mid, ny = (y - mid) / mid;
                float shape;
                if (variant == 2)
                {
                    // Streak: a bulb with a thin tail tapering away from it.
                    float ang = Mathf.Atan2(ny + 0.35f, nx);
                    float bulb = 0.38f + 0.04f * Mathf.Sin(ang * 3f + phases[0]) + 0.025f * Mathf.Sin(ang * 7f + phases[1]);
                    float bulbR = Mathf.Sqrt(nx * nx + (ny + 0.35f) * (ny + 0.35f)) / bulb;
                    float t = Mathf.InverseLerp(-0.35f, 0.6f, ny);
                    float hw = Mathf.Lerp(0.3f, 0.015f, Mathf.Sqrt(t));
                    float wob = 0.02f * Mathf.Sin(ny * 9f + phases[2]);
                    float strR = ny > -0.35f && ny < 0.6f ? Mathf.Abs(nx - wob) / hw : 9f;
                    // The ×5 gives a soft rim: shape is full once inside 80% of the bulb or tail
                    // limit.
                    shape = Mathf.Clamp01((1f - Mathf.Min(bulbR, strR)) * 5f);
                }
                else
                {
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    // Base radius is 0.42 for puddle, 0.36 for elongated and 0.6 for round, then 8
                    // harmonics add 2 to 9 lobes.
                    float boundary = variant == 3 ? 0.42f : variant == 1 ? 0.36f : 0.6f;
                    for (var k = 0; k < 8; k++)
                    {
                        boundary += amps[k] * Mathf.Sin(ang * (k + 2) + phases[k]);
                    }

                    if (variant == 1)
                    {
                        // Adds narrow spikes only where both sines peak together; the power of 6
                        // keeps the spikes thin.
                        boundary += 0.18f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang * 3f + phases[3]) * Mathf.Sin(ang * 5f + phases[4])), 6f);
                    }

                    // The ×12 ramps alpha over about 1/12 of the radius at the rim.
                    shape = Mathf.Clamp01((boundary - r) * 12f);
                }

                foreach (var s in sats)
                {
                    float d = Mathf.Sqrt((nx - s.x) * (nx - s.x) + (ny - s.y) * (ny - s.y));
                    // Each satellite is a disc with a steep ×60 edge, merged into the shape by
                    // max.
                    shape = Mathf.Max(shape, Mathf.Clamp01((s.z - d) * 60f));
                }

                float radius = Mathf.Sqrt(nx * nx + ny * ny);
                var falloff = Mathf.Clamp01(1f - radius * 1.3f); // thick center, soft edges
                var noise = Mathf.PerlinNoise(x * 0.09f + variant * 3f, y * 0.09f);
                // Red runs 34–80 from edge to centre with a little noise, green and blue are 4% of
                // red, and alpha tops out at 240.
                float v = Mathf.Lerp(34f, 80f, falloff * 0.7f + noise * 0.3f);
                px[y * size + x] = new Color32((byte)v, (byte)(v * 0.04f), (byte)(v * 0.04f), (byte)(shape * 240f));
            }
        }

        return Upload(px, size);
    }

    private static Texture2D Upload(Color32[] px, int size)
    {
        // Mipmaps are generated; making the texture unreadable drops its CPU copy, so pixels
        // cannot be read back afterwards.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }
}
