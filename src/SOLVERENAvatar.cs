/*
 * Binds an avatar's head and hands to tracked scene nodes and hides the owner's own body parts
 * across a cluster. Start registers a string message handler, and Update waits one frame before
 * running Init once. Init acts only for the network owner. It finds tracked nodes either by fixed
 * scene names when an SOLVEREN manager exists, or from an XR origin located by reflection when
 * none does. It then attaches a follow component to each avatar part that has a tracked node, and
 * broadcasts the names of parts to hide. Each receiver of a broadcast disables the renderers under
 * every matching descendant.
 */
using Unity.Netcode;
using UnityEngine;

using QuaviTra.Unity;

public class SOLVERENAvatar : MonoBehaviour 
{
    /// <summary>
    /// Avatar parts assigned in the inspector. Head and each hand get a follow component when a
    /// tracked node is found, while the two renderer objects are only ever hidden and never bound.
    /// </summary>
    public GameObject Head;
    public GameObject HandLeft;
    public GameObject HandLeftRenderer;
    public GameObject HandRight;
    public GameObject HandRightRenderer;

    /// <summary>
    /// Tracked sources resolved in Init. A null value means that avatar part is not bound.
    /// </summary>
    private GameObject _trackedHead = null;
    private GameObject _trackedHandLeft = null;
    private GameObject _trackedHandRight = null;

    /// <summary>
    /// _firstFrame makes Update skip its first call, and _init stops Init from running twice. Each
    /// flag only ever changes once, away from its starting value.
    /// </summary>
    private bool _firstFrame = true;
    private bool _init = false;

    /// <summary>
    /// Only the object's name is sent. Each receiver matches it against this avatar's descendants,
    /// so every descendant with that name is hidden too. An unassigned object sends nothing.
    /// </summary>
    private void HideChild(GameObject iGO)
    {
        if (iGO != null)
        {
            Cluster.BroadcastMessage(this, iGO.name);
        }
    }

    private void ClusterHideChild(string iChildName)
    {
        // Without includeInactive, inactive descendants are skipped. The avatar's own Transform is
        // included, so the root is hidden too if its name equals the message.
        var childs = gameObject.transform.GetComponentsInChildren<Transform>();
        foreach (var child in childs)
        {
            if (child.name == iChildName)
            {
                // Renderers are disabled instead of objects being deactivated, so any follow
                // component on the hidden object keeps running.
                RecDisableRenderer(child.gameObject);
            }
        }
    }
    private void RecDisableRenderer(GameObject iGO)
    {
        // This lookup returns only the first Renderer on the object. The separate
        // SkinnedMeshRenderer lookup below catches a skinned mesh that is not that first Renderer.
        var renderer = iGO.GetComponent<Renderer>();
        if(renderer != null)
            renderer.enabled = false;

        var skinnedRenderer = iGO.GetComponent<SkinnedMeshRenderer>();
        if (skinnedRenderer != null)
            skinnedRenderer.enabled = false;

        // Iterating a Transform visits all direct children, active or not, so the whole subtree is
        // reached even though ClusterHideChild matched only active objects.
        foreach (Transform child in iGO.transform) 
        {
            RecDisableRenderer(child.gameObject);
        }
    }
     
    private void Update()
    {
        // Trace: the first Update returns here, the second runs Init, and later calls do nothing
        // once _init is true.
        if (_firstFrame)
        {
            _firstFrame = false;
            return;
        }

        if(!_init)
            Init();
    }

    private void Start()
    {
        // Start runs before the first Update, so this handler is registered before Init can
        // broadcast anything from this instance.
        Cluster.AddMessageHandler<string>(this, ClusterHideChild);
    }

    private void Init()
    {
        // Non-owners skip all binding and hiding, but still reach the flag at the end, so Init
        // runs at most once on every instance.
        if (GetComponent<NetworkObject>().IsOwner)
        {
            // This is skipped only when an SOLVEREN manager exists, the config is a cluster and this
            // node is a cluster client. That leaves the binding and the broadcasts to the other
            // nodes.
            if (!SOLVERENTools.GetSOLVERENManager() || !QuaviTra.SOLVEREN.ClusterMgr.IsClusterConfig() || !QuaviTra.SOLVEREN.ClusterMgr.IsClient())
            {
                if (SOLVERENTools.GetSOLVERENManager())
                {
                    // GameObject.Find searches the whole scene and returns only active objects. If
                    // several share the name, just one of them is used.
                    _trackedHead = GameObject.Find("HeadNode");
                    if (_trackedHead == null)
                    {
                        SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Warning, "[~] SOLVERENAvatar: Couldn't find 'HeadNode' to move avatar's head");
                    }

                    // The node named HandNode drives the right hand, and LeftHandNode below drives
                    // the left.
                    _trackedHandRight = GameObject.Find("HandNode");
                    if (_trackedHandRight == null)
                    {
                        SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Warning, "[~] SOLVERENAvatar: Couldn't find 'HandNode' to move avatar's right hand");
                    }

                    _trackedHandLeft = GameObject.Find("LeftHandNode");
                    if (_trackedHandLeft == null)
                    {
                        SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Warning, "[~] SOLVERENAvatar: Couldn't find 'LeftHandNode' to move avatar's left hand");
                    }
                }
                else
                {
                    // Reached only without an SOLVEREN manager. FindXRRig returns null when no XROrigin
                    // type or instance exists, and then nothing is tracked here.
                    GameObject camRig = FindXRRig();

                    if (camRig != null)
                    {
                        Camera cam = camRig.GetComponentInChildren<Camera>();
                        if (cam != null)
                        {
                            _trackedHead = cam.gameObject;
                        }
                        else
                        {
                            SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Critical, "[X] SOLVERENAvatar: Couldn't find a Camera in the XR Rig to move avatar's head");
                        }

                        // The plain controller name is tried first, with the stabilized name as
                        // fallback. RecFindChild returns the first depth-first match.
                        GameObject controller = RecFindChild(camRig, "Left Controller");
                        if(controller == null)
                        {
                            controller = RecFindChild(camRig, "Left Controller Stabilized");
                        }
                        if (controller != null)
                        {                          
                            _trackedHandLeft = controller;
                        }
                        else
                        {
                            SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Critical, "[X] SOLVERENAvatar: Couldn't find 'Left Controller' or 'Left Controller Stabilized' in the XR Rig to move avatar's left hand");
                        }

                        controller = RecFindChild(camRig, "Right Controller");
                        if (controller == null)
                        {
                            controller = RecFindChild(camRig, "Right Controller Stabilized");
                        }
                        if (controller != null)
                        {
                            _trackedHandRight = controller;
                        }
                        else
                        {
                            SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Critical, "[X] SOLVERENAvatar: Couldn't find 'Right Controller' ot 'Right Controller Stabilized' in the XR Rig to move avatar's right hand");
                        }

                        // In the XR rig path both hands are always hidden for the owner, tracked
                        // or not. In the SOLVEREN path they are hidden only when untracked.
                        HideChild(HandLeft);
                        if (HandLeftRenderer)
                        {
                            HideChild(HandLeftRenderer);
                        }

                        HideChild(HandRight);
                        if (HandRightRenderer)
                        {
                            HideChild(HandRightRenderer);
                        }
                    }
                }

                // These logs only report the sources that were found, and change no state.
                if(_trackedHead != null)
                {
                    SOLVERENTools.Log("[+] SOLVERENAvatar: Using '" + _trackedHead.name + "' to move avatar head");
                }
                if (_trackedHandLeft != null)
                {
                    SOLVERENTools.Log("[+] SOLVERENAvatar: Using '" + _trackedHandLeft.name + "' to move avatar left hand");
                }
                if (_trackedHandRight != null)
                {
                    SOLVERENTools.Log("[+] SOLVERENAvatar: Using '" + _trackedHandRight.name + "' to move avatar right hand");
                }

                if (Head == null)
                {
                    SOLVERENTools.Log(QuaviTra.VRKernel.Verbose.Critical, "[X] SOLVERENAvatar: No avatar Head found, please assign an avatar node to the Head parameter.");
                }

                // The head is hidden even when it is bound, so the owner's own head is always
                // hidden whenever Head is assigned.
                if (Head != null)
                {
                    if(_trackedHead != null)
                    {
                        // The head uses an offset of (-90, 0, 0) and the hands use (270, 0, 90); a
                        // turn of 270 about X equals -90.
                        AssociateNodes(_trackedHead, Head, new Vector3(-90.0F, 0.0F, 0.0F));
                    }              

                    HideChild(Head);
                }

                if (HandLeft != null)
                {
                    if (_trackedHandLeft != null)
                    {
                        AssociateNodes(_trackedHandLeft, HandLeft, new Vector3(270.0F, 0.0F, 90.0F));
                    }
                    else
                    {
                        // This branch hides a hand that has no tracked source, along with its
                        // renderer object if one is assigned.
                        HideChild(HandLeft);
                        if (HandLeftRenderer)
                        {
                            HideChild(HandLeftRenderer);
                        }
                    }
                }

                if (HandRight != null)
                {
                    if (_trackedHandRight != null)
                    {
                        AssociateNodes(_trackedHandRight, HandRight, new Vector3(270.0F, 0.0F, 90.0F));
                    }
                    else
                    {
                        HideChild(HandRight);
                        if (HandRightRenderer)
                        {
                            HideChild(HandRightRenderer);
                        }
                    }                      
                }
            }
        }

        // Set outside the owner check, so every instance stops calling Init after one attempt,
        // even when nothing was bound.
        _init = true;
    }

    /// <summary>
    /// With a null tracked node the avatar node is deactivated. Otherwise each call adds another
    /// SOLVERENFollowSOLVERENNode, so it must run once per avatar node.
    /// </summary>
    private void AssociateNodes(GameObject iSOLVERENNode, GameObject iAvatarNode, Vector3? iRotationOffsetsEuler = null)
    {
        // Stays zero when the caller passes no offset, although every call in Init passes one.
        Vector3 rot = Vector3.zero;

        if (iRotationOffsetsEuler != null)
            rot = (Vector3)iRotationOffsetsEuler;

        // Init checks the tracked node before each call, so this branch is not reached from there.
        if (iSOLVERENNode == null)
        {
            if (iAvatarNode != null)
                iAvatarNode.SetActive(false);
        }
        else
        {
            // AddComponent never reuses an existing follow component, which is why a second call
            // would stack another one.
            var followComp = iAvatarNode.AddComponent<SOLVERENFollowSOLVERENNode>();
            followComp.SetNode(iSOLVERENNode);

            //Manual offset
            followComp.RotationOffsetsEuler = rot;
        }
    }

    private GameObject RecFindChild(GameObject iParent, string iName)
    {
        // Pre-order search that checks the parent itself first. For example, a rig root named Left
        // Controller would be returned before any child is visited. Returns null when nothing
        // matches.
        if (iParent.name == iName)
        {
            return iParent;
        }
        foreach (Transform child in iParent.transform)
        {
            GameObject result = RecFindChild(child.gameObject, iName);
            if(result != null)
            {
                return result;
            }
        }

        return null;
    }

    private GameObject FindXRRig()
    {
        GameObject ret = null;

        string typeName = "Unity.XR.CoreUtils.XROrigin";

        // A namespace-qualified name without an assembly name is looked up only in the calling
        // assembly and the core library. The loop then tries every loaded assembly and keeps the
        // first match, so no compile-time reference to the type is needed.
        System.Type xrOriginType = System.Type.GetType(typeName);

        if (xrOriginType == null)
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                xrOriginType = assembly.GetType(typeName);
                if (xrOriginType != null)
                    break;
            }
        }

        if (xrOriginType != null)
        {
            // Returns an active instance of that type, or null if none exists. The as-cast also
            // gives null when the object found is not a MonoBehaviour.
            var xrOriginComponent = GameObject.FindFirstObjectByType(xrOriginType) as MonoBehaviour;

            if (xrOriginComponent != null)
            {
                ret = xrOriginComponent.gameObject;
            }
        }

        return ret;
    }
}
