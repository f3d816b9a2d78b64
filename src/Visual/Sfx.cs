/*
 * Play is the only path to sound: its first call runs Init, which synthesises one clip per Sound
 * value into _clips, or sets _off so later cues return at once. Each cue then builds a throwaway
 * GameObject with an AudioSource, plays it, and schedules its destruction. The hearing range and
 * volume for a cue come from the MaxDist and Gain tables, indexed by the Sound value. The SFX
 * mixer group is looked up lazily through the Group property.
 */
using System;
using System.Reflection;
using BattleArena.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace BattleArena.Visual
{
    // The arena's sound cues. The clips are synthesised once, on first use, as mono PCM
    // from SoundSynth, and each cue plays as a short-lived 3D source at its position,
    // routed through the game's SFX mixer group once that group has been found.
    public static class Sfx
    {
        private static AudioClip[] _clips;
        private static bool _init, _off;
        private static AudioMixerGroup _group;
        private static float _groupSearch;
        private static MethodInfo _setData;

        public static void Horn(Vector3 at, bool start) => Play(start ? Sound.HornStart : Sound.HornCall, at);

        public static void Tick(Vector3 at) => Play(Sound.Knock, at);

        public static void Gate(Vector3 at, GateStyle style, bool opening) =>
            Play(style == GateStyle.Portcullis ? Sound.Winch : Sound.Creak, at);

        private static void Init()
        {
            // Set first, so Init runs only once: a headless exit or an exception still counts as
            // done and is not retried.
            _init = true;
            try
            {
                // A Null graphics device marks a process without rendering, so no clips are made.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    _off = true;
                    return;
                }
                int rate = AudioSettings.outputSampleRate;
                // Any reported rate outside 22050–96000 falls back to 44100; a reported 0 becomes
                // 44100.
                if (rate < 22050 || rate > 96000) rate = 44100;
                // SetData is resolved by reflection through its (float[], int) overload; if it is
                // not found, clips are still created but receive no samples.
                _setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(float[]), typeof(int) }, null);
                int len = Enum.GetValues(typeof(Sound)).Length;
                _clips = new AudioClip[len];
                for (int i = 0; i < len; i++)
                {
                    // The cast expects the Sound values to run 0 to len-1 without gaps; each sound
                    // gets its own seed, for example 9 for index 2.
                    float[] data = SoundSynth.Render((Sound)i, rate, 7 + i);
                    AudioClip clip = AudioClip.Create("BA_" + ((Sound)i), data.Length, 1, rate, false);
                    _setData?.Invoke(clip, new object[] { data, 0 });
                    // Keeps the clips from being unloaded as unused assets.
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _clips[i] = clip;
                }
            }
            catch (Exception e)
            {
                _off = true;
                BattleArenaPlugin.Log.LogWarning("Arena sounds could not be made: " + e.Message);
            }
        }

        // The game's SFX mixer group, looked up at most every two seconds until found.
        private static AudioMixerGroup Group
        {
            get
            {
                // _groupSearch starts at 0, so the first call searches; until a group is found,
                // this returns null.
                if (_group != null || Time.unscaledTime < _groupSearch) return _group;
                _groupSearch = Time.unscaledTime + 2f;
                AudioMan man = AudioMan.instance;
                if (man != null && man.m_masterMixer != null)
                {
                    foreach (AudioMixerGroup g in man.m_masterMixer.FindMatchingGroups("Master"))
                    {
                        if (g != null && g.name == "SFX")
                        {
                            _group = g;
                            break;
                        }
                    }
                }
                return _group;
            }
        }

        // Hearing range and volume per sound.
        private static readonly float[] MaxDist = { 90, 90, 40, 45, 25 };
        /// <summary>
        /// Both tables need one entry per Sound value, because Play indexes them by (int)s.
        /// </summary>
        private static readonly float[] Gain = { 0.9f, 0.9f, 0.65f, 0.7f, 0.6f };

        public static void Play(Sound s, Vector3 at)
        {
            if (!_init) Init();
            // Cues are dropped while the game's AudioMan does not exist.
            if (_off || _clips == null || AudioMan.instance == null) return;
            AudioClip clip = _clips[(int)s];
            if (clip == null) return;
            try
            {
                GameObject go = new GameObject("BA_Sound_" + s) { transform = { position = at } };
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                // This may still be null, in which case the source plays without a mixer group.
                src.outputAudioMixerGroup = Group;
                src.spatialBlend = 1;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 6;
                src.maxDistance = MaxDist[(int)s];
                src.dopplerLevel = 0;
                src.volume = Gain[(int)s];
                // Adds up to ±2% pitch jitter so that repeated cues do not sound identical.
                src.pitch = 1 + UnityEngine.Random.Range(-0.02f, 0.02f);
                src.Play();
                // The extra half second covers the slight pitch change; a 1.2 s clip is destroyed
                // after 1.7 s.
                UnityEngine.Object.Destroy(go, clip.length + 0.5f);
            }
            catch (Exception e)
            {
                BattleArenaPlugin.Log.LogWarning("Sound: " + e.Message);
            }
        }
    }
}
