/*
 * Checks that the camera-render component makes VPCamera draw into a 1280 by 800 texture. The
 * texture is shown on a quad parented to that camera, using an always-on-top unlit shader. The
 * quad is disabled only while VPCamera itself renders. If the component names a camera that does
 * not exist, no quad or texture is made and nothing throws.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class CameraRenderTests
{
    [Fact]
    public void CameraRendersOntoAQuadInItsFrustumHiddenOnlyFromItself()
    {
        Scene.Load();
        var shownDuringRender = new Dictionary<string, bool>();
        // Records, per camera name, whether the quad's renderer was enabled just before that
        // camera rendered. The handler is removed in finally because onPreRender is static and
        // would otherwise reach later tests.
        Camera.CameraCallback watch = cam => shownDuringRender[cam.name] = GameObject.Find("Quad").GetComponent<Renderer>().enabled;
        Camera.onPreRender += watch;
        try { Scene.Frames(1); }
        finally { Camera.onPreRender -= watch; }

        Camera camera = Scene.Find<Camera>("VPCamera");
        GameObject quad = GameObject.Find("Quad");
        Assert.Same(camera.transform, quad.transform.parent);
        Assert.Equal((1280, 800), (camera.targetTexture.width, camera.targetTexture.height));
        Material material = quad.GetComponent<Renderer>().material;
        Assert.Equal("Unlit/AlwaysOnTopUnlitShader", material.shader.name);
        Assert.Same(camera.targetTexture, material.mainTexture);
        // A 39 by 24 quad placed 30 units ahead of the camera, offset by (4.5, 3).
        Scene.Near(39.0f, 24.0f, 1.0f, quad.transform.localScale);
        Scene.Near(4.5f, 3.0f, 30.0f, quad.transform.localPosition);
        Assert.False(shownDuringRender["VPCamera"]);
        Assert.True(shownDuringRender["Main Camera"]);
        // The renderer is enabled again once the frame ends.
        Assert.True(quad.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void MissingCameraChangesNothing()
    {
        // The camera name is changed before Awake, so the component's lookup fails.
        var log = Scene.Load(() => Scene.Find<SOLVERENDisplayCameraRender>("CameraRender").Camera = "NoSuchCamera");
        Scene.Frames(2);

        Assert.Null(GameObject.Find("Quad"));
        Assert.Null(Scene.Find<Camera>("VPCamera").targetTexture);
        Assert.DoesNotContain(log, line => line.StartsWith("Exception: "));
    }
}
