// Stand-in for the Universal Render Pipeline (UnityEngine.Rendering, .Universal, .UI): volumes and
// their post effects, the default pipeline asset and its renderers' feature lists. Plain: nothing
// is rendered.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Profiles keep components in a list searched by type, and a pipeline asset just holds its
    /// renderer data.
    /// </summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Adding a type that is already present appends a second one here, whereas URP's Add
        /// throws.
        /// </summary>
        public T Add<T>() where T : VolumeComponent, new()
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile;
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Vignette : VolumeComponent { }
    public class ChromaticAberration : VolumeComponent { }
    public class LensDistortion : VolumeComponent { }
    public class Bloom : VolumeComponent { }
    public class DepthOfField : VolumeComponent { }
    public class MotionBlur : VolumeComponent { }

    public class ScriptableRendererFeature : ScriptableObject { }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];

        public static UniversalRenderPipelineAsset Create(params ScriptableRendererData[] rendererData)
        {
            var asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList = rendererData;
            return asset;
        }
    }
}

namespace UnityEngine.Rendering.UI
{
    // Only so that the namespace that the parts import exists.
    public class DebugUIHandlerCanvas : MonoBehaviour { }
}
