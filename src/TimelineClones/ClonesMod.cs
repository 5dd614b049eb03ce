/*
 * Gives each replayed clone avatar a physical CloneBody and drives every clone system from
 * MelonLoader's frame callbacks. OnInitializeMelon creates the saved settings and hooks level
 * loads, which clear every per-level cache. OnLateInitializeMelon installs the recording and
 * playback hooks only when the replay module is registered, then builds the menu. Every half
 * second OnUpdate matches the replay's avatars to bodies in _bodies, keyed by avatar instance ID.
 * Every frame it copies those bodies into _live, which OnLateUpdate reuses, and runs dragging,
 * combat, recording and weapon sync. A fired gun is traced as a ray to find a clone hitbox, and
 * deaths and revivals flip GunsDown to drop or return weapons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BoneLib;
using BoneLib.Notifications;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Object = UnityEngine.Object;

namespace TimelineClones
{
    /// <summary>
    /// All state here is static, so every method below shares one set of bodies, timers and scratch
    /// lists for the whole session.
    /// </summary>
    public class ClonesMod : Wiggles.WigglesModule
    {
        public override string Name => "Timeline Clones";

        /// <summary>
        /// Assigned from LoggerInstance in OnInitializeMelon and stays null before that.
        /// </summary>
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;

        /// <summary>
        /// Every entry is null until OnInitializeMelon creates it, and each is saved under the key
        /// string given there, which is not always the field name.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled, Blood, StabSticking, CollideWithYou;
        internal static MelonPreferences_Entry<bool> IgnoreVehicles, OptimizeRendering, RagdollDrag, GrabStanding, MeleeCombat;
        internal static MelonPreferences_Entry<bool> FlyBackWhenShot, KeepMomentum;
        /// <summary>
        /// Counts are stored as floats, but the menu rounds every new value to a whole number
        /// before saving it.
        /// </summary>
        internal static MelonPreferences_Entry<float> PunchesToKill, MeleeHitsToKill;
        internal static MelonPreferences_Entry<float> HeadShotsToKill, BodyShotsToKill, LimbShotsToKill, FlyBackSpeed, MomentumBoost, BloodAmount;
        /// <summary>
        /// Percentages from 0 to 100, where 0 is fully floppy. The Stiff helper moves them in 5%
        /// steps and calls RagdollDrag.RefreshStiffness on each change.
        /// </summary>
        internal static MelonPreferences_Entry<float> StiffWhole, StiffHead, StiffSpine, StiffLeftArm, StiffRightArm, StiffLeftLeg, StiffRightLeg;
        /// <summary>
        /// The menu moves this in 10 kg steps between 10 and 300 and calls
        /// RagdollDrag.RefreshWeight after each change.
        /// </summary>
        internal static MelonPreferences_Entry<int> WeightKg;

        internal static MelonPreferences_Entry<bool> Gore, GoreBlades, GoreTear, GoreBlast;
        internal static MelonPreferences_Entry<float> GoreHeadShots, GoreLimbShots, GoreTearStrength, GoreSeconds, RegrowSeconds;
        internal static MelonPreferences_Entry<bool> RegrowLimbs;
        internal static MelonPreferences_Entry<bool> Scars, GoreSound;
        internal static MelonPreferences_Entry<bool> Injuries, BreakBones;
        internal static MelonPreferences_Entry<bool> ClonesShootYou, ClonesGrabYou, ClonesThrowYou;
        internal static MelonPreferences_Entry<bool> Groans;
        internal static MelonPreferences_Entry<float> GroanVolume;
        internal static MelonPreferences_Entry<float> CloneShotDamage;
        internal static MelonPreferences_Entry<float> BreakSpeed;
        internal static MelonPreferences_Entry<string> BreakChoice;
        internal static MelonPreferences_Entry<float> GoreVolume;
        internal static MelonPreferences_Entry<float> ShotsToInjure, PainSeconds, PainStrength;
        /// <summary>
        /// True only when gore as a whole and blade cutting are both switched on, so either toggle
        /// alone turns cutting off.
        /// </summary>
        internal static bool GoreCuts => Gore.Value && GoreBlades.Value;

        /// <summary>
        /// Keyed by Avatar.GetInstanceID(). A value is null when CloneBody.Build returned null,
        /// until the next scan's sweep removes it, so every reader skips nulls.
        /// </summary>
        private static readonly Dictionary<int, CloneBody> _bodies = new Dictionary<int, CloneBody>();
        /// <summary>
        /// _avatars and _ids are filled together by CollectCloneAvatars and read by the same index,
        /// so _ids[i] becomes the RecorderId of the body built for _avatars[i].
        /// </summary>
        private static readonly List<Il2CppSLZ.VRMK.Avatar> _avatars = new List<Il2CppSLZ.VRMK.Avatar>();
        private static readonly List<ushort> _ids = new List<ushort>();
        private static bool _timelineLoaded;
        /// <summary>
        /// Rebuilt each frame in OnUpdate from the non-null bodies, then handed to the per-frame
        /// systems and to CloneHands in OnLateUpdate. While it is empty, OnLateUpdate skips all
        /// clone work.
        /// </summary>
        private static readonly List<CloneBody> _live = new List<CloneBody>();
        /// <summary>
        /// Reusable list filled by CollectPlaybackObjects during each scan.
        /// </summary>
        private static readonly List<GameObject> _props = new List<GameObject>();

        /// <summary>
        /// Time.time values before which the next avatar scan and the next vehicle scan may not
        /// run. They start at 0, so the first of each runs at once.
        /// </summary>
        private static float _nextScan, _nextVehicleScan;
        /// <summary>
        /// Dead keys are gathered here first because a Dictionary can't be modified while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> _dead = new List<int>();

        /// <summary>
        /// Allocated on the first shot and reused after that, so a shot doesn't allocate a new hit
        /// array.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;
        /// <summary>
        /// Never reset, so the CloneHands warning is logged at most once per session.
        /// </summary>
        private static bool _handsWarned;
        /// <summary>
        /// Set on the first CarTimeline failure, at install or during a tick. From then on,
        /// OnUpdate stops calling CarTimeline.Tick for the rest of the session.
        /// </summary>
        private static bool _carsOff;

        /// <summary>
        /// Empties the caller's list first, then adds only bodies whose Avatar still exists.
        /// Unity's overloaded null check leaves out a destroyed clone even before the next scan
        /// sweeps it.
        /// </summary>
        internal static void CollectBodies(List<CloneBody> into)
        {
            into.Clear();
            foreach (var b in _bodies.Values)
                if (b != null && b.Avatar != null) into.Add(b);
        }
        /// <summary>
        /// This count can include null entries that are waiting for the next sweep.
        /// </summary>
        internal static bool HasBodies => _bodies.Count > 0;
        /// <summary>
        /// Linear search that returns the first body with a live avatar and the given recorder ID,
        /// or null when there is none.
        /// </summary>
        internal static CloneBody BodyOf(ushort recorderId)
        {
            foreach (var b in _bodies.Values)
                if (b != null && b.Avatar != null && b.RecorderId == recorderId) return b;
            return null;
        }

        /// <summary>
        /// Runs once at startup and creates every setting before any menu or tick can read one.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("TimelineClones");
            Enabled = _prefs.CreateEntry("Enabled", true, "Give Timeline clones bodies");
            Blood = _prefs.CreateEntry("Blood", true, "Blood on hits");
            BloodAmount = _prefs.CreateEntry("BloodAmount", 1f, "Blood amount");
            StabSticking = _prefs.CreateEntry("StabSticking", true, "Knives stick into clones");
            CollideWithYou = _prefs.CreateEntry("CollideWithYou", false, "Clones physically block you");
            IgnoreVehicles = _prefs.CreateEntry("IgnoreVehicles", true, "Cars pass through clones");
            OptimizeRendering = _prefs.CreateEntry("OptimizeRendering", true, "Lighter clone rendering");
            RagdollDrag = _prefs.CreateEntry("RagdollDrag", true, "Grab and drag ragdolled clones");
            GrabStanding = _prefs.CreateEntry("GrabStanding", false,
                "Also grab clones that are standing (ragdolls them)");

            // Stored under "FistMeleeCombat", not the field's name. "StiffWholeBody" and
            // "RagdollWeightKg" below also differ from their fields, and renaming any key drops
            // the value players already saved under it.
            MeleeCombat = _prefs.CreateEntry("FistMeleeCombat", false,
                "Punches and melee hits can kill clones");
            PunchesToKill        = _prefs.CreateEntry("PunchesToKill", 5f, "Punches to ragdoll a clone");
            MeleeHitsToKill      = _prefs.CreateEntry("MeleeHitsToKill", 3f, "Melee hits to ragdoll a clone");
            HeadShotsToKill      = _prefs.CreateEntry("HeadShotsToKill", 1f, "Shots to the head to kill a clone");
            BodyShotsToKill      = _prefs.CreateEntry("BodyShotsToKill", 3f, "Shots to the body to kill a clone");
            LimbShotsToKill      = _prefs.CreateEntry("LimbShotsToKill", 6f, "Shots to an arm or leg to kill a clone");

            Gore           = _prefs.CreateEntry("Gore", true, "Heads and limbs can come off clones");
            GoreHeadShots  = _prefs.CreateEntry("GoreHeadShots", 1f, "Shots on a head to blow it off");
            GoreLimbShots  = _prefs.CreateEntry("GoreLimbShots", 2f, "Shots on an arm or leg to blow it off");
            GoreBlades     = _prefs.CreateEntry("GoreBlades", true, "Blades cut limbs and heads off");
            GoreTear       = _prefs.CreateEntry("GoreTear", true, "Pull a ragdoll's limb hard to tear it off");
            GoreTearStrength = _prefs.CreateEntry("GoreTearStrength", 1.2f,
                "How hard: times the ragdoll's weight");
            GoreBlast      = _prefs.CreateEntry("GoreBlast", true, "Explosions take limbs off");
            GoreSeconds    = _prefs.CreateEntry("GoreSeconds", 30f, "Seconds a piece stays before it goes");
            RegrowLimbs    = _prefs.CreateEntry("RegrowLimbs", false, "Cut-off limbs grow back after a while (clones and players)");
            RegrowSeconds  = _prefs.CreateEntry("RegrowSeconds", 30f, "Seconds until a cut-off limb grows back");
            Scars          = _prefs.CreateEntry("Scars", true, "Hits leave wounds and scars on bodies");

            ClonesShootYou = _prefs.CreateEntry("ClonesShootYou", true, "A clone's recorded shots hurt you");
            CloneShotDamage = _prefs.CreateEntry("CloneShotDamage", 20f, "Damage a clone's shot does to you");
            ClonesGrabYou  = _prefs.CreateEntry("ClonesGrabYou", true,
                "A clone's hand closing on your arm, leg or head grabs it");
            ClonesThrowYou = _prefs.CreateEntry("ClonesThrowYou", true,
                "A clone that grabs you picks you up and throws you (off: it pulls you, and a yank rips the limb off)");
            Groans = _prefs.CreateEntry("Groans", true, "Injured clones groan while they're down");
            GroanVolume = _prefs.CreateEntry("GroanVolume", 0.9f, "How loud the groans are");
            BreakBones = _prefs.CreateEntry("BreakBones", true,
                "A ragdolled clone landing hard on an arm or leg breaks it");
            BreakSpeed = _prefs.CreateEntry("BreakSpeed", 8f, "How hard a clone has to land for a bone to break (m/s)");
            // Holds the name of a CloneBreak.Chosen value, written by the menu's enum callback
            // through v.ToString().
            BreakChoice = _prefs.CreateEntry("BreakChoice", "LeftArm", "Which bone the menu breaks");
            GoreSound      = _prefs.CreateEntry("GoreSound", true, "Tearing and snapping sounds when something comes off");
            GoreVolume     = _prefs.CreateEntry("GoreVolume", 1f, "How loud gore sounds are");

            Injuries      = _prefs.CreateEntry("Injuries", true,
                "Shot but not dead: a clone goes down in pain, curling up, covering the wound and rolling around");
            ShotsToInjure = _prefs.CreateEntry("ShotsToInjure", 2f, "Shots before a clone goes down injured");
            PainSeconds   = _prefs.CreateEntry("PainSeconds", 15f,
                "How long an injured clone stays in pain before it goes limp");
            PainStrength  = _prefs.CreateEntry("PainStrength", 1f,
                "How hard an injured clone curls up and rolls around");
            FlyBackWhenShot = _prefs.CreateEntry("FlyBackWhenShot", false,
                "The shot that kills a clone throws it back, the way the bullet was going");
            FlyBackSpeed    = _prefs.CreateEntry("FlyBackSpeed", 7f, "How fast a clone flies back when shot (m/s)");
            KeepMomentum    = _prefs.CreateEntry("KeepMomentum", false,
                "A clone shot dead while walking or running flies on the way it was going");
            MomentumBoost = _prefs.CreateEntry("MomentumBoost", 3f,
                "A clone shot while moving flies this many times faster than it was going");

            // All seven stiffness entries default to 0, the same state the menu's "All Floppy"
            // reset returns to.
            StiffWhole   = _prefs.CreateEntry("StiffWholeBody", 0f, "Ragdoll stiffness, whole body (0-100%)");
            StiffHead    = _prefs.CreateEntry("StiffHead", 0f, "Ragdoll stiffness, head/neck (0-100%)");
            StiffSpine   = _prefs.CreateEntry("StiffSpine", 0f, "Ragdoll stiffness, spine (0-100%)");
            StiffLeftArm = _prefs.CreateEntry("StiffLeftArm", 0f, "Ragdoll stiffness, left arm (0-100%)");
            StiffRightArm = _prefs.CreateEntry("StiffRightArm", 0f, "Ragdoll stiffness, right arm (0-100%)");
            StiffLeftLeg = _prefs.CreateEntry("StiffLeftLeg", 0f, "Ragdoll stiffness, left leg (0-100%)");
            StiffRightLeg = _prefs.CreateEntry("StiffRightLeg", 0f, "Ragdoll stiffness, right leg (0-100%)");
            WeightKg = _prefs.CreateEntry("RagdollWeightKg", 30, "How much a ragdolled clone weighs (kg)");

            // On each level load, blood and gore warming starts again and every per-level cache is
            // emptied, since their bodies and effects belonged to the old level's objects. Gun and
            // car state is cleared only when the replay module is present.
            Hooking.OnLevelLoaded += _ =>
            {
                PreloadBlood();
                _bodies.Clear();
                CloneBody.ResetLevelCaches();
                CloneGore.Clear();
                BrokenBones.Clear();
                CloneAttack.Clear();
                BloodFx.Clear();
                TimelineClones.RagdollDrag.Clear();
                CloneHands.Clear();
                RagdollTimeline.Clear();
                if (_timelineLoaded) ClearGuns();
            };
            // Every gun shot in the game reaches OnGunFired after the shot, and that method
            // returns at once when there is nothing to hit.
            Hooking.OnPostFireGun += OnGunFired;
        }

        public override void OnLateInitializeMelon()
        {
            // Decided once per session. Without the replay module, the only things still active
            // are the scar patch, BrokenBones.LateTick, blood warm-up and the menu, because every
            // other tick and hook checks this flag.
            _timelineLoaded = Wiggles.WigglesModule.RegisteredMelons.Any(m => m.Info.Name == "Timeline");

            // A hit's mark lasts. Putting it on the game's own impact means a
            // clone wears a wound for whatever hits it, not only the ones this
            // mod kills it with.
            try
            {
                // The scar patch is installed whether or not the replay module is present. If the
                // method can't be found or patched, only a warning is logged.
                var m = AccessTools.Method(typeof(ImpactProperties), "ReceiveAttack");
                if (m != null) Wiggles.Patches.Prefix("scars-attack", m,
                    typeof(TimelineClones.Scars), "AttackPrefix", () => Scars.Value);
            }
            catch (Exception e) { Log.Warning("Wounds from the game's own hits unavailable: " + e.Message); }

            if (!_timelineLoaded)
            {
                // The menu is still built below, so its settings can be changed even though no
                // clone bodies will appear.
                Log.Warning("Timeline isn't installed — Timeline Clones does nothing without it.");
            }
            else
            {
                // Each installer has its own try, so one failure leaves the others working. Only
                // the car installer also records its failure, in _carsOff, because OnUpdate would
                // otherwise call CarTimeline.Tick every frame.
                try { BloodTimeline.Register(); }
                catch (Exception e) { Log.Warning("Blood recording unavailable: " + e.Message); }

                try { TimelineClones.GoreTimeline.Register(); }
                catch (Exception e) { Log.Warning("Gore recording unavailable: " + e.Message); }

                try { VoiceTimeline.Register(); }
                catch (Exception e) { Log.Warning("Voice recording unavailable: " + e.Message); }

                try
                {
                    RagdollTimeline.Install(HarmonyInstance);
                }
                catch (Exception e) { Log.Warning("Ragdoll drag recording unavailable: " + e.Message); }

                try { CloneBody.InstallStabHook(); }
                catch (Exception e) { Log.Warning("Clone stab hook unavailable: " + e.Message); }

                try { CarTimeline.Install(); }
                catch (Exception e) { _carsOff = true; Log.Warning("Timeline car fixes unavailable: " + e.Message); }

                try { TimelineAudio.Install(); }
                catch (Exception e) { Log.Warning("Timeline audio fixes unavailable: " + e.Message); }
            }

            // Built in every case, after all the hooks, so menu callbacks that touch RagdollDrag
            // or CloneBreak have their state in place.
            CreateMenu();
        }

        /// <summary>
        /// BrokenBones runs on every frame. The clone steps run only while the replay module is
        /// present, bodies are enabled, and the last OnUpdate pass found at least one live body.
        /// </summary>
        public override void OnLateUpdate()
        {
            // Placed before the guard so it runs even without clones, and its exceptions are
            // swallowed silently.
            try { BrokenBones.LateTick(); } catch { }
            if (!_timelineLoaded || !Enabled.Value || _live.Count == 0) return;
            try { TimelineClones.CloneGuns.LateTick(); } catch { }
            try { CloneGore.LateTick(); } catch { }
            // Only the first CloneHands failure is logged. Later ones return silently, so a
            // failure that repeats every frame doesn't flood the log.
            try { CloneHands.LateUpdate(_live); }
            catch (Exception e)
            {
                if (_handsWarned) return;
                _handsWarned = true;
                Log.Warning("Clone hands: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the blood and gore assets when a level loads and schedules WarmBlood for 1.5
        /// seconds later. If a build step throws, no warm-up is scheduled and only a warning is
        /// logged.
        /// </summary>
        private static void PreloadBlood()
        {
            try
            {
                BloodFx.EnsureBuilt();
                GoreKit.Preload();
                // Warmed a moment later from the update loop.
                _warmAt = UnityEngine.Time.time + 1.5f;
            }
            catch (Exception e) { Log.Warning("Couldn't prepare blood yet: " + e.Message); }
        }

        /// <summary>
        /// Spawns blood and gore once near the player, so their first real use in the level doesn't
        /// stall. The first successful run of the session also prepares the effect and clone types
        /// and rehearses a first cut.
        /// </summary>
        private static void WarmBlood()
        {
            var head = Player.Head;
            // Returns without clearing _warmAt, so OnUpdate calls this again every frame until the
            // player's head exists.
            if (head == null) return;
            // Cleared before the work so that a throw below isn't retried every frame; warming
            // therefore happens at most once per level load.
            _warmAt = 0;

            var sw = Stopwatch.StartNew();
            try
            {
                // The Prepare calls run only until the first rehearsal succeeds, since _rehearsed
                // is never reset by level loads.
                if (!_rehearsed)
                {
                    Wiggles.Safe.Prepare(typeof(BloodFx), typeof(GoreKit), typeof(GoreArt), typeof(GoreAudio));
                    if (_timelineLoaded) PrepareClones();
                }

                // Half a metre in front of the head, so the warm-up effect is made where the
                // player's camera is.
                var where = head.position + head.forward * 0.5f;
                BloodFx.Warm(where);
                GoreKit.Warm(where);
                Log.Msg($"Blood and gore ready ({sw.ElapsedMilliseconds} ms)");

                // The first cut a fight makes takes a second or two to stop: the
                // look the level is rendered with gets set up the first time a
                // body is cut, so the first limb off in a level is the slow one,
                // and how slow depends on the level's lighting. Doing one now,
                // somewhere they aren't, meets that.
                if (!_rehearsed)
                {
                    _rehearsed = true;
                    // Passes the player's avatar when a rig exists and null when it doesn't, and
                    // GoreKit.Rehearse receives whichever one it is.
                    GoreKit.Rehearse(Player.RigManager ? Player.RigManager.avatar : null);
                    Log.Msg($"First-cut rehearsal done ({sw.ElapsedMilliseconds} ms)");
                    // Sent only with the first rehearsal, so the player sees it once per session
                    // and not on every level.
                    Notifier.Send(new Notification
                    {
                        Title = "Timeline Colliders 1.7.0",
                        Message = "Blood and gore loaded.",
                        PopupLength = 4f,
                        ShowTitleOnPopup = true,
                    });
                }
            }
            catch (Exception e) { Log.Warning("Couldn't prepare blood yet: " + e.Message); }
        }

        /// <summary>
        /// Session-wide flag: once set, later level loads only warm the effects and skip the type
        /// preparation and the rehearsal.
        /// </summary>
        private static bool _rehearsed;
        /// <summary>
        /// Time.time at which WarmBlood is due. A value of 0 means none is pending.
        /// </summary>
        private static float _warmAt;
        /// <summary>
        /// Only called when the replay module is present, since these types belong to the clone
        /// systems.
        /// </summary>
        private static void PrepareClones()
        {
            Wiggles.Safe.Prepare(
                typeof(CloneGore), typeof(CloneDamage), typeof(CloneMelee),
                typeof(CloneBody), typeof(RagdollDrag), typeof(CloneWrithe));
        }

        /// <summary>
        /// Runs once per frame. Deferred warm-up, weapon upkeep, car fixes and gore playback happen
        /// every frame, and the avatar scan happens every half second.
        /// </summary>
        public override void OnUpdate()
        {
            // It can only run once a level is in, so the level load itself is too
            // soon for it.
            if (_warmAt > 0 && UnityEngine.Time.time >= _warmAt) WarmBlood();
            if (!_timelineLoaded) return;

            // Runs even while clone bodies are disabled, and its exceptions are swallowed without
            // logging.
            try { TimelineClones.CloneGuns.Maintain(); } catch { }

            // After a throw here, _carsOff keeps this from running again this session, so the
            // warning appears once.
            if (!_carsOff) try { CarTimeline.Tick(); }
                catch (Exception e) { _carsOff = true; Log.Warning("Timeline car fixes off: " + e.Message); }

            // Gore playback follows the replay playhead every frame, even when no bodies exist
            // yet.
            if (Enabled.Value)
            try { CloneGore.Tick(RagdollTimeline.PlayHead); }
            catch (Exception e) { Log.Warning("Clone gore: " + e.Message); }

            // One try wraps this whole chain, so a throw in any step skips the steps after it for
            // that frame, and every such failure is logged under the same message.
            if (Enabled.Value && _bodies.Count > 0)
            {
                try
                {
                    _live.Clear();
                    foreach (var b in _bodies.Values)
                    {
                        if (b == null) continue;
                        _live.Add(b);
                        // Velocity is sampled at the current playhead before drag, fists and melee
                        // read the bodies.
                        b.TrackVelocity(RagdollTimeline.PlayHead);
                    }
                    // The playback recorders tick after the interaction systems, and SyncGuns
                    // comes last, so it sees this frame's deaths, drags and breaks.
                    TimelineClones.RagdollDrag.Update(_live);
                    CloneFists.Update(_live);
                    CloneMelee.Update(_live);
                    CloneBreak.HandTick(_live);
                    CloneBody.UpdateStabs();
                    RagdollTimeline.Tick();
                    BloodTimeline.Tick();
                    TimelineClones.GoreTimeline.Tick();
                    VoiceTimeline.Tick();
                    SyncGuns(_live);
                }
                catch (Exception e) { Log.Warning("Ragdoll drag failed: " + e.Message); }
            }
            else _live.Clear(); // the bodies are gone, so late update has none left to drive

            // Everything below runs at most twice a second. For example, a scan at time 10.2 sets
            // the next one to 10.7.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;

            try
            {
                // While disabled, existing bodies are destroyed and nothing is rebuilt.
                // Re-enabling lets the next scan build bodies again for the avatars still playing.
                if (!Enabled.Value) { if (_bodies.Count > 0) RemoveAll(); return; }

                TimelineAccess.CollectCloneAvatars(_avatars, _ids);
                for (int i = 0; i < _avatars.Count; i++)
                {
                    var avatar = _avatars[i];
                    // Instance IDs are unique among live objects, so one avatar keeps the same
                    // body across scans.
                    int id = avatar.GetInstanceID();
                    if (!_bodies.TryGetValue(id, out var b))
                    {
                        // Build runs once per new avatar. A null result is stored, then removed by
                        // the sweep below, so a failed build is tried again on the next scan.
                        b = CloneBody.Build(avatar);
                        _bodies[id] = b;
                    }
                    // RecorderId is refreshed on every scan, not only at build, so it always
                    // matches the replay's current pairing.
                    if (b != null) b.RecorderId = _ids[i];
                }

                // Drops bodies that failed to build or whose avatar Unity has destroyed, so no
                // later pass meets their stale keys.
                _dead.Clear();
                foreach (var kv in _bodies)
                    if (kv.Value == null || kv.Value.Avatar == null) _dead.Add(kv.Key);
                foreach (int id in _dead) _bodies.Remove(id);

                // Keep clones out of playback props (and fresh spawns).
                if (_bodies.Count > 0)
                {
                    // Repeated on every scan, so props that appeared since the last one are
                    // covered.
                    TimelineAccess.CollectPlaybackObjects(_props);
                    foreach (var b in _bodies.Values)
                    {
                        if (b == null) continue;
                        foreach (var p in _props) b.IgnoreProp(p);
                    }
                }

                // Cars: pass through clones. Scan occasionally (new cars spawn).
                if (IgnoreVehicles.Value && Time.time >= _nextVehicleScan && _bodies.Count > 0)
                {
                    // The 10-second timer is only pushed ahead while cars are set to pass through
                    // and bodies exist. A new car can therefore go up to ten seconds before clones
                    // ignore it.
                    _nextVehicleScan = Time.time + 10f;
                    ScanVehicles();
                }
            }
            catch (Exception e) { Log.Warning($"Clone scan failed: {e.Message}"); }
        }

        /// <summary>
        /// Treats the nearest parent Rigidbody of every Seat in the scene as a vehicle and has
        /// every clone body ignore it. Seats without a parent Rigidbody are skipped.
        /// </summary>
        private static void ScanVehicles()
        {
            foreach (var seat in Object.FindObjectsOfType<Seat>())
            {
                var rb = seat != null ? seat.GetComponentInParent<Rigidbody>() : null;
                if (rb == null) continue;
                foreach (var b in _bodies.Values) b?.IgnoreVehicle(rb);
            }
        }

        /// <summary>
        /// Destroys every body and empties the map. The next scan rebuilds bodies for any avatars
        /// still playing, provided the Enabled setting is on.
        /// </summary>
        private static void RemoveAll()
        {
            foreach (var b in _bodies.Values) b?.Destroy();
            _bodies.Clear();
        }

        // The game fires a gun straight forward from its fire point like a ray,
        // so mimic that: first thing along the barrel, and a clone hitbox is the
        // one worth reporting.
        private static void OnGunFired(Gun gun)
        {
            // A shot costs nothing here without the replay module, with clones disabled, or with
            // no bodies.
            if (!_timelineLoaded || !Enabled.Value || _bodies.Count == 0) return;
            if (gun == null || gun.firePointTransform == null) return;
            try
            {
                CloneAttack.CloneFired(gun);
                var origin = gun.firePointTransform.position;
                var dir = gun.firePointTransform.forward;
                // Holds up to 16 hits, and RaycastNonAlloc fills at most that many per shot.
                _hits ??= new Il2CppStructArray<RaycastHit>(16);
                // Up to 300 units along the barrel with the given layer mask. Triggers are
                // ignored, so only solid colliders can stop the shot.
                int n = Physics.RaycastNonAlloc(origin, dir, _hits, 300f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                RaycastHit hit = default;
                float best = float.MaxValue;
                // RaycastNonAlloc doesn't sort its results, so this keeps the hit with the
                // smallest distance. For example, hits at 4.2 and 1.7 leave the one at 1.7.
                for (int i = 0; i < n; i++)
                {
                    var h = _hits[i];
                    if (h.collider == null || h.distance >= best) continue;
                    // Hits on the firing gun's own colliders are skipped, so the barrel can't
                    // block its own shot.
                    if (h.collider.GetComponentInParent<Gun>() == gun) continue;
                    best = h.distance;
                    hit = h;
                }
                // The nearest solid thing decides the shot: if it isn't a clone hitbox, nothing
                // happens, even if a clone stands behind it. The Il2Cpp type lookup below also
                // needs CloneHitbox to be injected first.
                if (hit.collider == null || !CloneHitbox.Injected) return;
                var c = hit.collider.GetComponent(Il2CppType.Of<CloneHitbox>());
                var box = c != null ? c.TryCast<CloneHitbox>() : null;
                if (box == null) return;
                // Blood is sprayed at 1.3 times the base amount along the bullet's direction.
                // Damage is then applied with a scale of 1 at the hit point.
                BloodFx.Hit(hit.point, dir, hit.normal, 1.3f);
                CloneDamage.Shot(box, dir, hit.point, 1f);
            }
            catch (Exception e) { Log.Warning("Shot check failed: " + e.Message); }
        }

        /// <summary>
        /// Runs once per death: GunsDown guards against repeats until OnCloneRevived clears it.
        /// </summary>
        internal static void OnCloneDied(CloneBody body)
        {
            if (!_timelineLoaded || body == null || body.GunsDown) return;
            body.GunsDown = true;
            try
            {
                // The groan's pitch is picked at random between 1.04 and 1.14, and a failure to
                // play it is ignored, so the weapon drop still happens.
                if (body.HeadBone != null)
                    GoreAudio.Groan(body.HeadBone, UnityEngine.Random.Range(1.04f, 1.14f));
            }
            catch { }
            // The playhead at the moment of death lets SyncGuns tell when the replay has been
            // rewound to before it.
            body.DownTime = RagdollTimeline.PlayHead;
            try { DropGuns(body); }
            catch (Exception e) { Log.Warning("Dropping a dead clone's weapon failed: " + e.Message); }
        }

        /// <summary>
        /// Mirrors OnCloneDied: it acts only on a body whose guns are down and returns its weapons
        /// once.
        /// </summary>
        internal static void OnCloneRevived(CloneBody body)
        {
            if (!_timelineLoaded || body == null || !body.GunsDown) return;
            body.GunsDown = false;
            try { ReturnGuns(body); }
            catch (Exception e) { Log.Warning("Giving a clone its weapon back failed: " + e.Message); }
        }

        // Called once a frame with the live clone bodies.
        private static void SyncGuns(List<CloneBody> bodies)
        {
            foreach (var b in bodies)
            {
                if (b == null || b.Avatar == null) continue;
                // A clone counts as down when it has died or when the replay has it ragdolled at
                // its recorder ID.
                bool down = b.Dead || RagdollTimeline.IsRagdolled(b.RecorderId);
                // Rewinding past the death undoes it, unless the clone is being dragged right now.
                // For example, with DownTime 12.0 a playhead of 11.85 is below 11.9 and revives
                // the clone, but 11.95 leaves it down.
                if (b.GunsDown && RagdollTimeline.PlayHead < b.DownTime - 0.1f
                    && !TimelineClones.RagdollDrag.IsLive(b.RecorderId))
                {
                    down = false;
                    b.Dead = false;
                }
                // The same 0.1-second rewind margin applies to broken bones: going back before
                // BrokenTime makes CloneBreak forget the break.
                if (b.Broken != 0 && RagdollTimeline.PlayHead < b.BrokenTime - 0.1f
                    && !TimelineClones.RagdollDrag.IsLive(b.RecorderId))
                    CloneBreak.Forget(b);

                // A nonzero result of masking Broken with 0x50 is folded into armOff. It therefore
                // disarms the clone exactly as a cut-off arm does.
                bool armOff = CloneGore.ArmOff(b) || (b.Broken & 0x50) != 0;

                // Only changes of state call out: a clone that goes down or loses an arm drops its
                // guns once, and it gets them back when neither holds any more.
                if (down | armOff)
                {
                    if (!b.GunsDown) OnCloneDied(b);
                }
                else if (b.GunsDown) OnCloneRevived(b);

                // The voice is silenced for a clone that is dead with Hp at or below 0.5, or one
                // the replay itself marks as dead.
                bool voiceDead = (b.Dead && b.Hp <= 0.5f) || RagdollTimeline.DeadInReplay(b.RecorderId);
                if (b.GunsDown)
                    try { TimelineClones.CloneGuns.Sweep(bodies); }
                    catch (Exception e) { Log.Warning("Clone weapon drop: " + e.Message); }
                // Live clones that were never muted skip this. Otherwise the mute state is sent at
                // once when it changes and re-sent every half second while it lasts, and a failed
                // send is ignored.
                if (voiceDead || b.VoiceMuted)
                {
                    if (voiceDead != b.VoiceMuted || Time.time >= b.NextVoiceCheck)
                    {
                        b.NextVoiceCheck = Time.time + 0.5f;
                        try { RagdollTimeline.SetVoiceMuted(b.RecorderId, voiceDead); } catch { }
                        b.VoiceMuted = voiceDead;
                    }
                }
            }
        }

        // ---- recording ----

        internal static void OnBlood(Vector3 point, Vector3 dir, Vector3 normal, float amount)
        {
            // Every recorder entry point does nothing without the replay module and swallows its
            // own exceptions, so a recording failure never interrupts the effect that called it.
            if (!_timelineLoaded) return;
            try { RecordBlood(point, dir, normal, amount); } catch { }
        }
        private static void RecordBlood(Vector3 p, Vector3 d, Vector3 n, float a)
        {
            BloodTimeline.Record(p, d, n, a);
        }

        internal static void OnVoice(Vector3 at, int clip, float pitch)
        {
            if (!_timelineLoaded) return;
            try { RecordVoice(at, clip, pitch); } catch { }
        }
        private static void RecordVoice(Vector3 at, int clip, float pitch)
        {
            VoiceTimeline.Record(at, clip, pitch);
        }
        /// <summary>
        /// Records gore under a recorder ID, a part index, the piece's velocity and its gib, so
        /// playback can reproduce the piece.
        /// </summary>
        internal static void OnGore(ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
        {
            if (!_timelineLoaded) return;
            try { RecordGore(rig, part, velocity, gib); } catch { }
        }
        private static void RecordGore(ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
        {
            TimelineClones.GoreTimeline.Record(rig, part, velocity, gib);
        }

        /// <summary>
        /// Hands over every body, not just the one that died, along with the dead one.
        /// </summary>
        private static void DropGuns(CloneBody body)
        {
            TimelineClones.CloneGuns.OnDeath(body, _bodies.Values);
        }

        /// <summary>
        /// Physics-rate ticks for weapons, writhing, breaks, grabs and broken bones. Each has its
        /// own try, so one failure doesn't stop the rest.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (!_timelineLoaded) return;
            // Exceptions from the weapon and floor steps are swallowed without a log, unlike the
            // other fixed ticks.
            try { FixedGuns(); } catch { }
            try { CloneWrithe.FixedTick(); }
            catch (Exception e) { Log.Warning("Injured clone: " + e.Message); }
            try { CloneBreak.Tick(); }
            catch (Exception e) { Log.Warning("Broken bone: " + e.Message); }
            try { CloneAttack.Tick(); }
            catch (Exception e) { Log.Warning("Clone grab: " + e.Message); }
            try { BrokenBones.FixedTick(); }
            catch (Exception e) { Log.Warning("Broken bone: " + e.Message); }
        }
        private static void FixedGuns()
        {
            TimelineClones.CloneGuns.FixedTick(Time.fixedDeltaTime);
            // Runs after the weapon step within the same physics tick.
            TimelineClones.RagdollDrag.FloorGuard();
        }

        private static void ReturnGuns(CloneBody body)
        {
            TimelineClones.CloneGuns.OnRevive(body);
        }

        /// <summary>
        /// Called on level load, and also resets the car fixes' per-level state.
        /// </summary>
        private static void ClearGuns()
        {
            TimelineClones.CloneGuns.Clear();
            CarTimeline.Clear();
        }


        // ---- menu ----

        private static void Save() => _prefs.SaveToFile(false);

        /// <summary>
        /// Builds the menu once. Each callback writes its setting, saves the file at once, and
        /// sometimes refreshes the running systems so the change applies to clones that already
        /// exist.
        /// </summary>
        private static void CreateMenu()
        {
            var page = Wiggles.IxvaVel.Menu.CreatePage("Timeline Clones", new Color(0.85f, 0.1f, 0.1f));
            // Turning clones off destroys their bodies right away instead of waiting for the next
            // scan.
            page.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); if (!v) RemoveAll(); });
            page.CreateBool("Blood", Color.white, Blood.Value, v => { Blood.Value = v; Save(); });
            page.CreateFloat("Blood Amount", Color.white, BloodAmount.Value, 0.25f, 0.25f, 3f, v => { BloodAmount.Value = v; Save(); });
            page.CreateBool("Stab Sticking", Color.white, StabSticking.Value, v => { StabSticking.Value = v; Save(); });
            page.CreateBool("Clones Block You", Color.white, CollideWithYou.Value, v =>
            {
                CollideWithYou.Value = v; Save();
                // Existing bodies are dropped here and rebuilt by the next half-second scan, since
                // the avatars are still playing.
                RemoveAll(); // respawn under new layer settings
            });
            page.CreateBool("Cars Pass Through", Color.white, IgnoreVehicles.Value, v => { IgnoreVehicles.Value = v; Save(); });
            page.CreateBool("Optimize Clones", Color.white, OptimizeRendering.Value, v => { OptimizeRendering.Value = v; Save(); });
            page.CreateBool("Drag Ragdolled Clones", Color.white, RagdollDrag.Value, v => { RagdollDrag.Value = v; Save(); });
            page.CreateBool("Grab Standing Clones Too", Color.white, GrabStanding.Value, v => { GrabStanding.Value = v; Save(); });
            page.CreateFunction("Clear Blood", Color.yellow, BloodFx.Clear);
            // Weight changes are pushed to the ragdolls at once through RefreshWeight.
            page.CreateInt("Ragdoll Weight (kg)", Color.white, WeightKg.Value, 10, 10, 300,
                v => { WeightKg.Value = v; Save(); TimelineClones.RagdollDrag.RefreshWeight(); });

            var melee = page.CreatePage("Fist & Melee Combat", new Color(1f, 0.35f, 0.35f));
            melee.CreateBool("Fist & Melee Combat", Color.white, MeleeCombat.Value, v => { MeleeCombat.Value = v; Save(); });
            // The slider can land between whole numbers, so the value is rounded before it is
            // stored. For example, 3.4 is saved as 3.
            melee.CreateFloat("Punches To Ragdoll", Color.white, PunchesToKill.Value, 1f, 1f, 20f, v => { PunchesToKill.Value = Mathf.Round(v); Save(); });
            melee.CreateFloat("Melee Hits To Ragdoll", Color.white, MeleeHitsToKill.Value, 1f, 1f, 20f, v => { MeleeHitsToKill.Value = Mathf.Round(v); Save(); });

            var shots = page.CreatePage("Shots To Kill", new Color(1f, 0.45f, 0.45f));
            shots.CreateFloat("Head Shots", Color.white, HeadShotsToKill.Value, 1f, 1f, 20f, v => { HeadShotsToKill.Value = Mathf.Round(v); Save(); });
            shots.CreateFloat("Body Shots", Color.white, BodyShotsToKill.Value, 1f, 1f, 30f, v => { BodyShotsToKill.Value = Mathf.Round(v); Save(); });
            shots.CreateFloat("Arm / Leg Shots", Color.white, LimbShotsToKill.Value, 1f, 1f, 40f, v => { LimbShotsToKill.Value = Mathf.Round(v); Save(); });

            var reactions = page.CreatePage("Shot Reactions", new Color(1f, 0.7f, 0.35f));
            reactions.CreateBool("Fly Back When Shot", Color.white, FlyBackWhenShot.Value, v => { FlyBackWhenShot.Value = v; Save(); });
            reactions.CreateFloat("Fly Back Speed (m/s)", Color.white, FlyBackSpeed.Value, 1f, 1f, 30f, v => { FlyBackSpeed.Value = Mathf.Round(v); Save(); });
            reactions.CreateBool("Fly On When Running", Color.white, KeepMomentum.Value, v => { KeepMomentum.Value = v; Save(); });
            reactions.CreateFloat("Running Boost (x)", Color.white, MomentumBoost.Value, 0.5f, 0.5f, 8f, v => { MomentumBoost.Value = v; Save(); });
            reactions.CreateBool("Injuries", Color.white, Injuries.Value, v => { Injuries.Value = v; Save(); });
            reactions.CreateFloat("Shots To Injure", Color.white, ShotsToInjure.Value, 1f, 1f, 10f, v => { ShotsToInjure.Value = Mathf.Round(v); Save(); });
            reactions.CreateFloat("Pain Lasts (seconds)", Color.white, PainSeconds.Value, 5f, 5f, 120f, v => { PainSeconds.Value = v; Save(); });
            reactions.CreateFloat("Pain Strength (x)", Color.white, PainStrength.Value, 0.25f, 0.25f, 3f, v => { PainStrength.Value = v; Save(); });
            reactions.CreateBool("Groans", Color.white, Groans.Value, v => { Groans.Value = v; Save(); });
            reactions.CreateFloat("Groan Volume", Color.white, GroanVolume.Value, 0.1f, 0.1f, 1f, v => { GroanVolume.Value = v; Save(); });

            var gore = page.CreatePage("Gore", new Color(0.8f, 0.1f, 0.1f));
            gore.CreateBool("Gore", Color.white, Gore.Value, v => { Gore.Value = v; Save(); });
            gore.CreateFloat("Shots To Blow Head Off", Color.white, GoreHeadShots.Value, 1f, 1f, 20f, v => { GoreHeadShots.Value = Mathf.Round(v); Save(); });
            gore.CreateFloat("Shots To Blow Limb Off", Color.white, GoreLimbShots.Value, 1f, 1f, 20f, v => { GoreLimbShots.Value = Mathf.Round(v); Save(); });
            gore.CreateBool("Blades Cut Limbs Off", Color.white, GoreBlades.Value, v => { GoreBlades.Value = v; Save(); });
            gore.CreateBool("Pull To Tear Limbs Off", Color.white, GoreTear.Value, v => { GoreTear.Value = v; Save(); });
            gore.CreateFloat("Tear Strength (x weight)", Color.white, GoreTearStrength.Value, 0.2f, 0.2f, 6f,
                v => { GoreTearStrength.Value = v; Save(); });
            gore.CreateFloat("Pieces Last (seconds)", Color.white, GoreSeconds.Value, 5f, 5f, 180f, v => { GoreSeconds.Value = v; Save(); });
            gore.CreateBool("Limbs Regrow", Color.white, RegrowLimbs.Value, v => { RegrowLimbs.Value = v; Save(); });
            gore.CreateFloat("Regrow After (seconds)", Color.white, RegrowSeconds.Value, 5f, 5f, 600f,
                v => { RegrowSeconds.Value = v; Save(); });
            gore.CreateBool("Wounds & Scars", Color.white, Scars.Value, v =>
            {
                Scars.Value = v; Save();
                if (!v) TimelineClones.Scars.Clear();
            });
            gore.CreateBool("Gore Sounds", Color.white, GoreSound.Value, v => { GoreSound.Value = v; Save(); });
            gore.CreateFloat("Gore Volume", Color.white, GoreVolume.Value, 0.1f, 0.1f, 1f, v => { GoreVolume.Value = v; Save(); });

            var bones = page.CreatePage("Broken Bones", new Color(0.9f, 0.85f, 0.7f));
            bones.CreateBool("Falls Break Bones", Color.white, BreakBones.Value, v => { BreakBones.Value = v; Save(); });
            // Moves in 1 m/s steps from a minimum of 2 up to 30.
            bones.CreateFloat("Break Speed (m/s)", Color.white, BreakSpeed.Value, 1f, 2f, 30f,
                v => { BreakSpeed.Value = v; Save(); });
            // The enum's starting value comes from CloneBreak.Chosen, while the choice is saved as
            // a string in BreakChoice.
            bones.CreateEnum("Bone", Color.white, CloneBreak.Chosen, v =>
            {
                BreakChoice.Value = v.ToString(); Save();
            });
            // Applies the bone chosen above to the nearest clone, on demand.
            bones.CreateFunction("Break It On Nearest Clone", Color.red, () => CloneBreak.BreakNearest());

            var fight = page.CreatePage("Clones Fight Back", new Color(1f, 0.4f, 0.3f));
            fight.CreateBool("Clones Shoot You", Color.white, ClonesShootYou.Value, v => { ClonesShootYou.Value = v; Save(); });
            // Can be set to 0, in 5-point steps up to 100.
            fight.CreateFloat("Shot Damage", Color.white, CloneShotDamage.Value, 5f, 0f, 100f, v => { CloneShotDamage.Value = v; Save(); });
            fight.CreateBool("Clones Grab You", Color.white, ClonesGrabYou.Value, v => { ClonesGrabYou.Value = v; Save(); });
            fight.CreateBool("Clones Pick You Up & Throw", Color.white, ClonesThrowYou.Value, v => { ClonesThrowYou.Value = v; Save(); });

            var stiff = page.CreatePage("Ragdoll Stiffness", new Color(1f, 0.6f, 0.2f));
            Stiff(stiff, "Whole Body %", StiffWhole);
            Stiff(stiff, "Head %", StiffHead);
            Stiff(stiff, "Spine %", StiffSpine);
            Stiff(stiff, "Left Arm %", StiffLeftArm);
            Stiff(stiff, "Right Arm %", StiffRightArm);
            Stiff(stiff, "Left Leg %", StiffLeftLeg);
            Stiff(stiff, "Right Leg %", StiffRightLeg);
            // Zeroes all seven stiffness settings, saves once, then refreshes the ragdolls once,
            // instead of once per setting.
            stiff.CreateFunction("All Floppy (reset)", Color.yellow, () =>
            {
                foreach (var e in new[] { StiffWhole, StiffHead, StiffSpine, StiffLeftArm, StiffRightArm, StiffLeftLeg, StiffRightLeg })
                    e.Value = 0f;
                Save();
                TimelineClones.RagdollDrag.RefreshStiffness();
            });
        }

        /// <summary>
        /// Adds one stiffness slider (5% steps, 0 to 100) that saves its entry and refreshes
        /// ragdoll stiffness on every change.
        /// </summary>
        private static void Stiff(BoneLib.BoneMenu.Page page, string name, MelonPreferences_Entry<float> entry)
            => page.CreateFloat(name, Color.white, entry.Value, 5f, 0f, 100f, v =>
            {
                entry.Value = v; Save();
                TimelineClones.RagdollDrag.RefreshStiffness();
            });
    }
}
