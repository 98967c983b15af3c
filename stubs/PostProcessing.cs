// Stand-in for the engine's post-processing stack as the game uses it: the behaviour on the camera,
// its profile and the bloom model. It draws nothing; it only holds what the game and the plug-in write.
namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public sealed class PostProcessingProfile : Object
    {
        public BloomModel bloom;
    }

    public sealed class BloomModel
    {
        public bool enabled;
        public Settings settings;

        public struct BloomSettings
        {
            public float intensity;
            public float threshold;
            public float softKnee;
            public float radius;
            public bool antiFlicker;
        }

        public struct LensDirtSettings
        {
            public Texture texture;
            public float intensity;
        }

        public struct Settings
        {
            public BloomSettings bloom;
            public LensDirtSettings lensDirt;
        }
    }
}
