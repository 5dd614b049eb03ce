// Stand-in for Timeline: finds the take's recorder of an entity, making one (gun, ATV or plain entity) while recording.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Timeline.WorldRecording.Utils
{
    public static class RecordingUtils
    {
        /// <summary>
        /// The recorder of the entity <paramref name="go"/> belongs to (recorded object or playback copy). With
        /// <paramref name="createIfMissing"/> and a recording running, a missing one is made and added to the take.
        /// </summary>
        public static T GetMarrowEntityRecorderFromGameObject<T>(GameObject go, bool createIfMissing) where T : MarrowEntityRecorder
        {
            if (go == null) return null;
            MarrowEntity entity = go.GetComponentInParent<MarrowEntity>(true);
            if (entity == null) return null;
            GameObject target = entity.gameObject;
            WorldPlayer player = WorldPlayer.Instance;
            if (player == null) return null;

            foreach (ObjectRecorder rec in player.Take)
                if (rec is MarrowEntityRecorder m && (m.targetObject == target || m.playbackObject == target))
                    return m as T;

            if (!createIfMissing || !WorldPlayer.recording) return null;
            Type type = typeof(T);
            if (type == typeof(MarrowEntityRecorder))
            {
                if (target.GetComponentInChildren<Gun>(true) != null) type = typeof(GunRecorder);
                else if (target.GetComponentInChildren<Atv>(true) != null) type = typeof(ATVRecorder);
            }
            var created = (T)Activator.CreateInstance(type);
            created.OnInitializedRecording(target);
            created.recording = true;
            created.initTime = WorldPlayer.playHead;
            player.AddRecorderToRecord(created);
            return created;
        }
    }
}
