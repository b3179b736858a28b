/*
 * Prepares the Universal Render Pipeline for play mode. In Awake it switches off chosen post
 * effects on every Volume in the scene, and for kept bloom, depth of field or motion blur it asks
 * the manager for overscan instead. In Start it scans camera components by type name, disables one
 * camera controller, and injects the projective-transform and warp render features into the first
 * renderer data of the default pipeline asset. On quit it removes those features again by type
 * name.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.UI;
using System.Collections.Generic;
using System.Reflection;

namespace QuaviTra.Unity.URP
{
    [ExecuteInEditMode]
    [SOLVERENDisable(false, false, false, false, false, true)]
    public class SOLVEREN_URPSettings : MonoBehaviour
    {
        /// <summary>
        /// Overscan value sent to the manager whenever bloom, depth of field or motion blur is kept
        /// active rather than disabled.
        /// </summary>
        public uint URPOverscan = 50;
        public bool DisableVignette = true;
        public bool DisableChromaticAberration = true;
        public bool DisableLensDistortion = true;
        /// <summary>
        /// Unlike the three flags above, these three choose between two paths: true switches the
        /// effect off, false keeps it and requests URPOverscan.
        /// </summary>
        public bool DisableBloom = false;
        public bool DisableMotionBlur = false;
        public bool DisableDepthOfField = false;
        /// <summary>
        /// Gates every log line this component writes, all at level 2.
        /// </summary>
        public bool Verbose = true;

        /// <summary>
        /// Guard flags that make each render feature injection happen at most once per instance,
        /// even when several cameras carry the matching component; they are never cleared,
        /// including on quit.
        /// </summary>
        bool _projectiveTransformSetup = false;
        bool _warpSetup = false;

        private void SetupURP()
        {
            // Each Volume is checked for every effect, so one volume can trigger several overscan
            // requests; with the default of 50, a volume holding both bloom and depth of field
            // calls SetOverscan(50) twice.
            foreach (var volumeComponent in FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                string volumeName = volumeComponent.name;
                if (DisableVignette && volumeComponent.profile.TryGet(out Vignette vignette))
                {
                    if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Vignetting found on '" + volumeName + "'. Disabling.");
                    vignette.active = false;
                }
                if (DisableChromaticAberration && volumeComponent.profile.TryGet(out ChromaticAberration chromaticAberration))
                {
                    if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Chromatic aberration found on '" + volumeName + "'. Disabling.");
                    chromaticAberration.active = false;
                }

                if (volumeComponent.profile.TryGet(out Bloom bloom))
                {
                    if (DisableBloom)
                    {
                        if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Bloom found on '" + volumeName + "'. Disabling.");
                        bloom.active = false;
                    }
                    else
                    {
                        if (Verbose) SOLVERENTools.Log(2, string.Format("[ ] SOLVEREN: Bloom found on '{0}'. Requesting Overscan {1}.", volumeName, URPOverscan));
                        // Kept bloom also forces HDR compositor rendering on the manager, which
                        // the other kept effects do not.
                        SOLVERENTools.GetSOLVERENManager().advancedProperties.ForceCompositorHDRRender = true;
                        SetOverscan(URPOverscan);
                    }
                }

                if (volumeComponent.profile.TryGet(out DepthOfField depthOfField))
                {
                    if (DisableDepthOfField)
                    {
                        if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Depth Of Field found on '" + volumeName + "'. Disabling.");
                        depthOfField.active = false;
                    }
                    else
                    {
                        if (Verbose) SOLVERENTools.Log(2, string.Format("[ ] SOLVEREN: Depth Of Field found on '{0}'. Requesting Overscan {1}.", volumeName, URPOverscan));
                        SetOverscan(URPOverscan);
                    }
                }

                if (DisableLensDistortion && volumeComponent.profile.TryGet(out LensDistortion lensDistortion))
                {
                    if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Lens Distortion found on '" + volumeName + "'. Disabling.");
                    lensDistortion.active = false;
                }

                if (volumeComponent.profile.TryGet(out MotionBlur motionBlur))
                {
                    if (DisableMotionBlur)
                    {
                        if (Verbose) SOLVERENTools.Log(2, "[ ] SOLVEREN: Motion Blur found on '" + volumeName + "'. Disabling.");
                        motionBlur.active = false;
                    }
                    else
                    {
                        if (Verbose) SOLVERENTools.Log(2, string.Format("[ ] SOLVEREN: Motion Blur found on '{0}'. Requesting Overscan {1}.", volumeName, URPOverscan));
                        SetOverscan(URPOverscan);
                    }
                }
            }
        }

        private void SetupURPComponents()
        {
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                var components = camera.GetComponents<MonoBehaviour>();
                foreach (var component in components)
                {
                    // Matching is by exact full type name, so these types need not be referenced
                    // at compile time; a type with the same name in another namespace would not
                    // match.
                    if (component != null && component.GetType().FullName == "UnityTemplateProjects.SimpleCameraController")
                    {
                        component.enabled = false;
                    }

                    if (component != null && component.GetType().FullName == "SOLVERENProjectiveTransform")
                    {
                        SetupProjectiveTransformRenderFeature();
                    }

                    if (component != null && component.GetType().FullName == "SOLVERENWarperMesh")
                    {
                        SetupWarpRenderFeature();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to the manager's SetOverscanIfHigher, so repeated calls from SetupURP all go
        /// through that one method.
        /// </summary>
        private void SetOverscan(uint iOverscan)
        {
            SOLVERENTools.GetSOLVERENManager().SetOverscanIfHigher(iOverscan);
        }

        public void SetupProjectiveTransformRenderFeature()
        {
            if(_projectiveTransformSetup) { return; }
            
            // Reads the private m_RendererDataList through reflection and takes element 0, so the
            // feature always lands on the first renderer of the default pipeline asset.
            var data = GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            FieldInfo fieldInfo = data.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic);
            var forwardRendererData = (fieldInfo?.GetValue(data) as ScriptableRendererData[])[0];

            var passFeature = ScriptableObject.CreateInstance<SOLVERENProjectiveTransformPassFeature>();
            // The feature is added to the shared renderer data asset, which is why
            // OnApplicationQuit removes it again.
            forwardRendererData.rendererFeatures.Add(passFeature);
            _projectiveTransformSetup = true;
        }

        public void SetupWarpRenderFeature()
        {
            if (_warpSetup) { return; }

            var data = GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            FieldInfo fieldInfo = data.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic);
            var forwardRendererData = (fieldInfo?.GetValue(data) as ScriptableRendererData[])[0];

            var passFeature = ScriptableObject.CreateInstance<SOLVERENWarpPassFeature>();

            forwardRendererData.rendererFeatures.Add(passFeature);
            _warpSetup = true;
        }

        public void SetupURPMaterials()
        {
        }

        private void Awake()
        {
            // Without a manager nothing is changed, since SetupURP needs it for overscan and HDR
            // settings.
            if (!SOLVERENTools.GetSOLVERENManager()) return;

            // ExecuteInEditMode makes Awake and Start also run in the editor, so this check keeps
            // volumes and renderer features untouched outside play mode.
            if (Application.isPlaying)
            {
                SetupURP();
            }
        }

        private void Start()
        {
            // Runs after every Awake, so volumes are already adjusted before render features are
            // injected; unlike Awake, this path does not check for a manager.
            if (Application.isPlaying)
            {
                SetupURPComponents();
            }
        }

        private void OnApplicationQuit()
        {
            var data = GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            FieldInfo fieldInfo = data.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic);
            var rendererData = (fieldInfo?.GetValue(data) as ScriptableRendererData[])[0];
            // Matches are collected first and removed afterwards, because removing from
            // rendererFeatures while enumerating it would throw.
            var featsToRemove = new List<ScriptableRendererFeature>();
            foreach (var feat in rendererData.rendererFeatures)
            {
                // Null entries in the feature list are skipped so GetType is never called on them.
                if (feat != null)
                {
                    string typeName = feat.GetType().FullName;
                    // The names are compared with no namespace, so only types whose full name is
                    // exactly one of these two are removed.
                    if (typeName == "SOLVERENProjectiveTransformPassFeature" || typeName == "SOLVERENWarpPassFeature")
                        featsToRemove.Add(feat);
                }
            }
            foreach (var featToRemove in featsToRemove)
                rendererData.rendererFeatures.Remove(featToRemove);
        }
    }

}
