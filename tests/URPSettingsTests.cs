/*
 * Checks the URP settings component against the example's global volume. With the manager on,
 * three of the six volume effects are turned off. The remaining Bloom, DepthOfField and MotionBlur
 * set an overscan of 50 and force HDR compositor rendering. The disable flags turn those three off
 * as well, which leaves no overscan. Two pass features are appended to the renderer data once and
 * removed again at quit, and the Main Camera's SimpleCameraController is disabled.
 */
using System.Linq;
using QuaviTra.Unity.URP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

public class URPSettingsTests
{
    /// <summary>
    /// Type names of the profile's active components, in profile order.
    /// </summary>
    static string[] Active() => Scene.Find<Volume>("Global Volume").profile.components
        .Where(c => c.active).Select(c => c.GetType().Name).ToArray();

    static SOLVERENManager Manager => Object.FindFirstObjectByType<SOLVERENManager>();

    [Fact]
    public void WithTheManagerLensEffectsAreOffAndTheOthersAskForOverscan()
    {
        Scene.Load();
        Assert.Equal(new[] { "Bloom", "DepthOfField", "MotionBlur" }, Active());
        Assert.Equal(50u, Manager.Overscan);
        Assert.True(Manager.advancedProperties.ForceCompositorHDRRender);

        Scene.Load(iWithManager: false);
        // Without the manager, all six effects stay active.
        Assert.Equal(6, Active().Length);
    }

    [Fact]
    public void DisableFlagsTurnTheirEffectsOffWithoutOverscan()
    {
        Scene.Load(() =>
        {
            SOLVEREN_URPSettings pSettings = Scene.Find<SOLVEREN_URPSettings>("URPSettings");
            pSettings.DisableBloom = true;
            pSettings.DisableDepthOfField = true;
            pSettings.DisableMotionBlur = true;
        });
        // With all three disable flags set, no effect stays active, and overscan and HDR are
        // turned off.
        Assert.Empty(Active());
        Assert.Equal(0u, Manager.Overscan);
        Assert.False(Manager.advancedProperties.ForceCompositorHDRRender);
    }

    [Fact]
    public void PassFeaturesAreAddedOnceAndRemovedAtQuit()
    {
        ScriptableRendererFeature other = null;
        // A feature added before Awake keeps its place ahead of the two appended features. Two
        // frames show that they are not added twice.
        Scene.Load(() => ExampleScene.RendererData.rendererFeatures.Add(other = ScriptableObject.CreateInstance<ScriptableRendererFeature>()));
        Scene.Frames(2);

        Assert.Equal(new[] { "ScriptableRendererFeature", "SOLVERENProjectiveTransformPassFeature", "SOLVERENWarpPassFeature" },
            ExampleScene.RendererData.rendererFeatures.Select(f => f.GetType().Name));
        Assert.False(Scene.Find<UnityTemplateProjects.SimpleCameraController>("Main Camera").enabled);

        Player.Quit();
        // After Quit, only the same extra instance remains.
        Assert.Equal(new[] { other }, ExampleScene.RendererData.rendererFeatures);
    }
}
