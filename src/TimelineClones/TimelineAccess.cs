/*
 * Reads Timeline's world player to gather what its playback recorders are showing: the objects of
 * entity recorders, and the visible clone avatars with their recorder ids. Each method empties its
 * output lists first and returns them empty when there is no player or no recorder list.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using Timeline;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline.WorldRecording.Utils;
using Wiggles;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace TimelineClones
{
    /// <summary>How this reaches the private parts of Timeline.</summary>
    internal static class TimelineAccess
    {
        internal static void CollectPlaybackObjects(List<GameObject> into)
        {
            // Cleared before the checks, so a reused list never keeps objects from an earlier
            // call.
            into.Clear();

            WorldPlayer player = WorldPlayer.Instance;
            if (player == null || player.playbackRecorders == null) return;

            foreach (ObjectRecorder rec in player.playbackRecorders)
            {
                // Skips other recorder kinds, and entity recorders whose playback object doesn't
                // exist yet.
                if (rec is MarrowEntityRecorder entity && entity.playbackObject != null)
                    into.Add(entity.playbackObject);
            }
        }

        /// <summary>Clone avatars Timeline is showing, with their ids.</summary>
        internal static void CollectCloneAvatars(List<Avatar> into, List<ushort> ids)
        {
            into.Clear();
            ids.Clear();

            WorldPlayer player = WorldPlayer.Instance;
            if (player == null || player.playbackRecorders == null) return;

            foreach (ObjectRecorder rec in player.playbackRecorders)
            {
                // Hidden avatars (inactive in the hierarchy) are left out.
                if (rec is RigmanagerRecorder clone
                    && clone.currentPlaybackAvatar != null
                    && clone.currentPlaybackAvatar.gameObject.activeInHierarchy)
                {
                    // Both lists grow together, so index i in one matches index i in the other.
                    into.Add(clone.currentPlaybackAvatar);
                    ids.Add(clone.recorderID);
                }
            }
        }
    }
}
