using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MelonLoader;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones
{
    /// <summary>
    /// Keeps the recorded voices and the reference track in step with the
    /// playhead instead of jumping at every small drift.
    /// </summary>
    internal static class TimelineAudio
    {
        // Drift allowed before the audio jumps back to the playhead.
        private const float JumpWhenOff = 0.35f;

        // Voices: sped up up to 3% to close lag, slowed down if we are ahead.
        private const float NudgeFrom = 0.06f;
        private const float NudgeUntil = 0.02f;
        private const float Nudge = 0.03f;

        private static FieldInfo _voiceField;

        internal static void Install()
        {
            _voiceField = typeof(RigmanagerRecorder).GetField("voiceSource",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // Voices: their 0.1s jump limit is widened, and the clip is
            // followed at pitch by the playhead.
            var voice = AccessTools.Method(typeof(RigmanagerRecorder), "UpdateVoiceSource");
            // A missing method just means the patch is not added.
            if (voice != null)
            {
                // The pitch postfix is attached only when the voice field was found, because it
                // reads that field.
                Wiggles.Patches.Add("clones-voice-sync", h => h.Patch(voice,
                    transpiler: Hook("VoiceCode"),
                    postfix: _voiceField != null ? Hook("AfterVoice") : null));
            }

            // Track: its jump limit is widened as well.
            var update = AccessTools.Method(typeof(WorldPlayer), "Update");
            if (update != null)
            {
                Wiggles.Patches.Add("clones-track-sync", h => h.Patch(update,
                    transpiler: Hook("TrackCode")));
            }
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(TimelineAudio).GetMethod(name,
                BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static IEnumerable<CodeInstruction> VoiceCode(IEnumerable<CodeInstruction> code)
        {
            var instructions = new List<CodeInstruction>(code);
            int found = 0;
            CodeInstruction limit = null;
            foreach (var instr in instructions)
            {
                if (instr.opcode != OpCodes.Ldc_R8) continue;
                // The limit is a double here, so it is matched with a tolerance rather than by
                // exact equality.
                if (!(instr.operand is double v) || System.Math.Abs(v - 0.1) > 1e-6) continue;
                limit = instr;
                found++;
            }
            // Exactly one match counts as the expected code, and only then is it widened.
            if (found == 1) limit.operand = (double)JumpWhenOff;
            ClonesMod.Log.Msg(found == 1 ? "Timeline voices: jump limit widened" :
                $"Timeline voices: unexpected code ({found} limits found), left as is");
            return instructions;
        }

        private static IEnumerable<CodeInstruction> TrackCode(IEnumerable<CodeInstruction> code)
        {
            var instructions = new List<CodeInstruction>(code);
            var limits = new List<CodeInstruction>();
            foreach (var instr in instructions)
            {
                if (instr.opcode != OpCodes.Ldc_R4) continue;
                // The track compares floats, so the float form of 0.1 is matched.
                if (!(instr.operand is float v) || !(Mathf.Abs(v - 0.1f) < 1e-5f)) continue;
                limits.Add(instr);
            }

            // Only the second of the two limits is widened.
            if (limits.Count == 2) limits[1].operand = JumpWhenOff;
            ClonesMod.Log.Msg(limits.Count == 2 ? "Timeline reference track: jump limit widened" :
                $"Timeline reference track: unexpected code ({limits.Count} limits found), left as is");
            return instructions;
        }

        private static void AfterVoice(RigmanagerRecorder __instance)
        {
            try
            {
                // The field is typed loosely, so anything other than an AudioSource is skipped.
                var source = _voiceField.GetValue(__instance) as AudioSource;
                if (source == null || !source.isPlaying) return;
                float timeScale = Time.timeScale;
                float diff = source.time - WorldPlayer.playHead;
                // A pitch away from the time scale means a nudge is already running. Nudging then
                // stops only below 0.02s of drift, but starts only above 0.06s, so it does not
                // flicker near one threshold.
                bool nudging = Mathf.Abs(source.pitch - timeScale) > 0.005f;
                float target = timeScale;
                if (Mathf.Abs(diff) > (nudging ? NudgeUntil : NudgeFrom))
                {
                    // A positive diff means the voice is ahead, so it is slowed. At time scale 1,
                    // 0.1s ahead gives pitch 0.97. Drift past 0.35s is left to the jump.
                    target = timeScale * (diff > 0f ? 1.0f - Nudge : 1.0f + Nudge);
                }
                // Pitch is written only when it really changes, not every frame.
                if (Mathf.Abs(source.pitch - target) > 0.001f) source.pitch = target;
            }
            catch
            {
            }
        }
    }
}
