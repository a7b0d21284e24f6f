// Stand-in for Unity's audio (AudioClip, AudioSource) and UnityEngine.Audio's mixer groups: settings kept, nothing heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new();
        // Groups whose path holds the sub-path, as Unity matches them.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; }
        internal AudioMixerGroup(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; mixer.groups.Add(this); }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        float[] data = { };
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, time;
        public AudioRolloffMode rolloffMode;
        public bool loop;
        bool playing;
        float startedAt;
        // Plays until stopped, or, when not looping, until the rest of the clip has run.
        public bool isPlaying => playing && clip && (loop || Time.time < startedAt + clip.length - time);
        /// <summary>
        /// Play only records when playback began, and nothing is heard, unlike Unity, which outputs
        /// the clip through the audio system.
        /// </summary>
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() => playing = false;
    }
}
