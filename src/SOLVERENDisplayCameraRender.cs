/*
 * Sends a named scene camera's output into an offscreen render texture and shows that texture on
 * an unlit quad parented to the camera, sized to fill the camera's frustum at a fixed distance.
 * Start finds the camera, builds the texture and quad, and places the quad from frustum extents
 * read through QuaviTra. Global pre- and post-render hooks hide the quad only while that camera
 * renders, so it stays out of its own texture but other cameras still see it.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SOLVERENDisplayCameraRender : MonoBehaviour
{
    public int XResolution = 1920;
    public int YResolution = 1200;
    public string Camera = "VPCamera";

    private UnityEngine.Camera m_Camera;

    private RenderTexture m_RT;
    private GameObject m_Quad;

    public void OnEnable()
    {
        UnityEngine.Camera.onPreRender += CameraPreRender;
        UnityEngine.Camera.onPostRender += CameraPostRender;
    }

    public void OnDisable()
    {
        UnityEngine.Camera.onPreRender -= CameraPreRender;
        UnityEngine.Camera.onPostRender -= CameraPostRender;
    }

    public void CameraPreRender(UnityEngine.Camera cam)
    {
        if (cam == m_Camera)
        {
            m_Quad.GetComponent<Renderer>().enabled = false;
        }
    }

    public void CameraPostRender(UnityEngine.Camera cam)
    {
        if (cam == m_Camera)
        {
            m_Quad.GetComponent<Renderer>().enabled = true;
        }
    }

    void Start()
    {
        GameObject cameraObject = UnityEngine.GameObject.Find(Camera);
        // If no object has that name, or it has no Camera component, m_Camera stays null, Start
        // sets up nothing, and the render hooks never match.
        m_Camera = cameraObject != null ? cameraObject.GetComponent<UnityEngine.Camera>() : null;

        if (m_Camera != null )
        {
            m_RT = new UnityEngine.RenderTexture(XResolution, YResolution, 24);
            m_RT.Create();

            m_Camera.enabled = true;

            m_Camera.targetTexture = m_RT;

            // Create a quad to represent the texture and place it in the frustum

            m_Quad =  UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Quad);
            var r = m_Quad.GetComponent<Renderer>();
            r.material = new UnityEngine.Material( UnityEngine.Shader.Find("Unlit/AlwaysOnTopUnlitShader"));
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.motionVectorGenerationMode = UnityEngine.MotionVectorGenerationMode.ForceNoMotion;
            r.allowOcclusionWhenDynamic = false;
            
            m_Quad.GetComponent<Renderer>().material.mainTexture = m_RT;

            m_Quad.transform.parent = m_Camera.gameObject.transform;
            m_Quad.transform.localRotation = UnityEngine.Quaternion.identity;

            QuaviTra.vrCamera SOLVERENCamera = QuaviTra.SOLVEREN.DisplayMgr.GetCamera(m_Camera.name);

            float depth = 30;
            // Similar triangles scale the near-plane extent out to the plane at depth; for
            // example, left -0.1 at near 0.1 gives L = -30 at depth 30.
            float L = (SOLVERENCamera.GetFrustumLeft() / SOLVERENCamera.GetNear()) * depth;
            float R = (SOLVERENCamera.GetFrustumRight() / SOLVERENCamera.GetNear()) * depth;
            
            float width = R - L;
            // This is the midpoint of L and R; an off-axis frustum with L -30 and R 10 gives width
            // 40 and centre -10.
            float center_x = width / 2.0f + L;

            float T = (SOLVERENCamera.GetFrustumTop() / SOLVERENCamera.GetNear()) * depth;
            float B = (SOLVERENCamera.GetFrustumBottom() / SOLVERENCamera.GetNear()) * depth;
            
            float height = T - B;
            float center_y = height / 2.0f + B;

            // A primitive quad is one unit square, so this scale makes it cover the frustum's
            // cross-section at that depth exactly.
            m_Quad.transform.localScale = new UnityEngine.Vector3(width, height, 1);
            m_Quad.transform.localPosition = new UnityEngine.Vector3(center_x, center_y, depth);
        }
    }

    void Update()
    {
    }
}
