using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Schedule2.Game
{
    /// <summary>Creates audio clips and fills their samples for the mod's sounds.</summary>
    internal static class Sfx
    {
        /// <summary>AudioClip.Create(name, lengthSamples, channels, frequency, stream).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            AudioClip.Create(name, lengthSamples, channels, frequency, stream);

        /// <summary>Fills a clip's samples; false when there is no clip or Unity refuses the data.</summary>
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int offset) =>
            clip != null && clip.SetData(data, offset);
    }
}
