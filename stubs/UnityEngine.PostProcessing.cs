// Stand-in for Unity's post-processing stack v1 (UnityEngine.PostProcessing), as far as BiomeLock reads its fog model.
namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile? profile;
    }

    public sealed class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new FogModel();
    }

    public sealed class FogModel
    {
        /// <summary>
        /// Settings start zeroed, so excludeSkybox is false here; Unity's FogModel defaults it to
        /// true.
        /// </summary>
        public Settings settings;

        public struct Settings
        {
            public bool excludeSkybox;
        }
    }
}
