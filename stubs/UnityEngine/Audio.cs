// Stand-in for Unity's AudioSource and audio mixer (no sound is played): only the routing to a mixer
// group is held.
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }

    public class AudioMixerGroup : Object
    {
    }
}
