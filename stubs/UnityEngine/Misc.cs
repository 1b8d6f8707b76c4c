// Plain stand-in for Unity's Camera, Light, audio and animation components: stored values only.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        /// <summary>Set by the host.</summary>
        public static Camera main { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public partial class AudioClip : Object
    {
        public float length { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets isPlaying: no sound is played, and only Stop clears the flag, whereas in
        /// Unity isPlaying turns false by itself when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
    }

    public partial class Animation : Behaviour
    {
        public bool playAutomatically { get; set; } = true;
        public AnimationCullingType cullingType { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying { get; private set; }
        public bool Play() => isPlaying = true;
    }
}
