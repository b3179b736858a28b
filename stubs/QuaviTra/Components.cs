// Stand-in for the QuaviTra SDK's Unity side (QuaviTra.Unity and its components in the global
// namespace): the manager, tools, cluster messages, node following, actors, wands and the render
// pass features. Plain: messages are delivered on this node only; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviTra;
using QuaviTra.Unity;
using QuaviTra_unity3d;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;

namespace QuaviTra.Unity
{
    public static class SOLVERENTools
    {
        /// <summary>The scene's manager; with check_enabled, only while it is enabled.</summary>
        public static SOLVERENManager GetSOLVERENManager(bool check_enabled = true)
        {
            SOLVERENManager manager = UnityEngine.Object.FindFirstObjectByType<SOLVERENManager>();
            return manager != null && (!check_enabled || manager.enabled) ? manager : null;
        }

        public static bool WillSOLVERENManagerBeDisabled(bool check_enabled = true)
        {
            SOLVERENManager manager = GetSOLVERENManager(check_enabled);
            return manager != null && !manager.enabled;
        }

        /// <summary>The SDK disables the components marked [SOLVERENDisable] for some platforms; none here.</summary>
        public static void SOLVERENDisableAttributes(bool iDisable) { }

        public static void Log(int iLevel, string iText)
        {
            if (iLevel <= (int)VRLogLevel.MVRLOG_LEVEL_ERROR)
                Debug.LogError(iText);
            else if (iLevel == (int)VRLogLevel.MVRLOG_LEVEL_WARNING)
                Debug.LogWarning(iText);
            else
                Debug.Log(iText);
        }

        public static void Log(VRKernel.Verbose iLevel, string iText) => Log((int)iLevel, iText);
        public static void Log(string iText) => Log((int)VRLogLevel.MVRLOG_LEVEL_INFO, iText);
    }

    /// <summary>Cluster messages: a broadcast reaches, on this node, the handlers that the same component registered for that id.</summary>
    public static class Cluster
    {
        static readonly Dictionary<(object, byte), List<Delegate>> s_Handlers = new Dictionary<(object, byte), List<Delegate>>();

        public static void AddMessageHandler<T>(Component iComponent, Action<T> iHandler,
            byte iMessageId = (byte)VRClusterMessageId.MVRMSG_UserMessage, bool iDeliverOnThisNode = true)
        {
            if (!iDeliverOnThisNode)
                return;
            if (!s_Handlers.TryGetValue((iComponent, iMessageId), out List<Delegate> handlers))
                s_Handlers[(iComponent, iMessageId)] = handlers = new List<Delegate>();
            handlers.Add(iHandler);
        }

        public static void BroadcastMessage<T>(Component iComponent, T iMessage,
            byte iMessageId = (byte)VRClusterMessageId.MVRMSG_UserMessage)
        {
            if (iComponent && s_Handlers.TryGetValue((iComponent, iMessageId), out List<Delegate> handlers))
                foreach (Action<T> handler in handlers.OfType<Action<T>>().ToArray())
                    handler(iMessage);
        }
    }
}

/// <summary>The SDK's manager. It keeps one scene GameObject per kernel node, at the node's pose turned to Unity's Y-up.</summary>
public class SOLVERENManager : MonoBehaviour
{
    public class AdvancedProperties
    {
        public bool ForceCompositorHDRRender;
    }

    public AdvancedProperties advancedProperties = new AdvancedProperties();
    public uint Overscan { get; private set; }

    readonly Dictionary<vrNode3D, GameObject> _nodeObjects = new Dictionary<vrNode3D, GameObject>();

    public void SetOverscanIfHigher(uint iOverscan)
    {
        if (iOverscan > Overscan)
            Overscan = iOverscan;
    }

    void Awake() => Update();

    void Update()
    {
        foreach (vrNode3D node in QuaviTra.SOLVEREN.DisplayMgr.Nodes)
        {
            if (!_nodeObjects.TryGetValue(node, out GameObject go))
                _nodeObjects[node] = go = new GameObject(node.GetName());
            vrVec3 p = node.GetPositionWorld();
            vrQuat q = node.GetOrientationWorld();
            go.transform.position = new Vector3(p.x, p.z, p.y);
            go.transform.rotation = new Quaternion(q.x, q.z, q.y, -q.w);
        }
    }
}

/// <summary>Each frame its object takes the node's world position, and its rotation times the offset.</summary>
public class SOLVERENFollowSOLVERENNode : MonoBehaviour
{
    public Vector3 RotationOffsetsEuler;
    GameObject _node;

    public void SetNode(GameObject iNode) => _node = iNode;

    void Update()
    {
        if (_node == null)
            return;
        transform.position = _node.transform.position;
        transform.rotation = _node.transform.rotation * Quaternion.Euler(RotationOffsetsEuler);
    }
}

/// <summary>The SDK raises SOLVERENWandButton (button, pressed) on a wand button over the actor.</summary>
public class SOLVERENActor : MonoBehaviour
{
    public bool Grabable;
    public UnityEvent<int, bool> SOLVERENWandButton = new UnityEvent<int, bool>();
}

public class SOLVERENClusterObject : MonoBehaviour { }
public class SOLVERENWand : MonoBehaviour { }
public class SOLVERENProjectiveTransform : MonoBehaviour { }
public class SOLVERENWarperMesh : MonoBehaviour { }
public class SOLVERENProjectiveTransformPassFeature : ScriptableRendererFeature { }
public class SOLVERENWarpPassFeature : ScriptableRendererFeature { }

/// <summary>Marks a component that the SDK disables on some platforms.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SOLVERENDisableAttribute : Attribute
{
    public SOLVERENDisableAttribute(params bool[] iPlatforms) { }
}
