// Stand-in for UnityEngine: AudioClip holding its samples and AudioSource keeping its settings and play state. A
// playing source's time runs on unscaled game time at its pitch (worked out when read, so no per-frame hook) and
// stops at the clip's end; one-shots are recorded in UnityEngine.StandIn.AudioShots. Nothing is heard.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = Array.Empty<float>();

        private AudioClip() { }   // for Create and Instantiate

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples frames of the given channels at frequency Hz.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping round past the end of the clip.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int start = offsetSamples * channels, n = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < n; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from frame offsetSamples on, wrapping round past the end of the clip.</summary>
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int start = offsetSamples * channels, n = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < n; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        internal override void AfterInstantiate(Object original) => m_Data = (float[])m_Data.Clone();
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_Doppler = 1f;
        private bool m_Playing;
        private double m_Time, m_Clock;

        public bool mute { get; set; }
        public bool loop { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public float volume { get => m_Volume; set => m_Volume = Math.Clamp(value, 0f, 1f); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Math.Clamp(value, 0f, 1f); }
        public float dopplerLevel { get => m_Doppler; set => m_Doppler = Math.Clamp(value, 0f, 5f); }

        /// <summary>The clip; changing it stops playback.</summary>
        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                Stop();
                m_Clip = value;
            }
        }

        /// <summary>Playback speed (and pitch), -3 to 3; time played so far keeps the old rate.</summary>
        public float pitch
        {
            get => m_Pitch;
            set
            {
                Advance();
                m_Pitch = Math.Clamp(value, -3f, 3f);
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return m_Playing;
            }
        }

        /// <summary>Playback position in seconds; setting it seeks (within the clip).</summary>
        public float time
        {
            get
            {
                Advance();
                return (float)m_Time;
            }
            set
            {
                Advance();
                m_Time = Math.Clamp((double)value, 0d, m_Clip != null ? m_Clip.length : 0d);
            }
        }

        /// <summary>Starts the clip from its beginning (nothing when there is no clip or the source is disabled).</summary>
        public void Play()
        {
            if (m_Clip == null || !isActiveAndEnabled) return;
            m_Playing = true;
            m_Time = m_Pitch < 0f ? m_Clip.length : 0d;
            m_Clock = Time.unscaledTime;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Time = 0d;
        }

        /// <summary>Fires the clip once at volumeScale over this source's volume; recorded in AudioShots.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            if (!isActiveAndEnabled) return;
            AudioShots.Record(new AudioShot(this, clip, volumeScale, Time.time));
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>Brings the play position up to the present unscaled game time.</summary>
        private void Advance()
        {
            double now = Time.unscaledTime, elapsed = now - m_Clock;
            m_Clock = now;
            if (!m_Playing) return;
            if (!IsAlive(this) || !isActiveAndEnabled || m_Clip == null || m_Clip.length <= 0f) { Stop(); return; }
            if (elapsed <= 0d) return;
            double length = m_Clip.length;
            m_Time += elapsed * m_Pitch;
            if (m_Time >= 0d && m_Time < length) return;
            if (loop) m_Time = ((m_Time % length) + length) % length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer group an AudioSource can route to (only its name is kept).</summary>
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>One AudioSource.PlayOneShot call; At is Time.time when it was played.</summary>
    public readonly record struct AudioShot(AudioSource Source, AudioClip Clip, float VolumeScale, float At);

    /// <summary>Stand-in only: the one-shots played so far (AudioSource.PlayOneShot), oldest first.</summary>
    public static class AudioShots
    {
        private static readonly List<AudioShot> s_Shots = new();

        public static IReadOnlyList<AudioShot> All
        {
            get { lock (s_Shots) return s_Shots.ToArray(); }
        }

        public static int Count
        {
            get { lock (s_Shots) return s_Shots.Count; }
        }

        public static void Clear()
        {
            lock (s_Shots) s_Shots.Clear();
        }

        internal static void Record(AudioShot shot)
        {
            lock (s_Shots) s_Shots.Add(shot);
        }
    }
}
