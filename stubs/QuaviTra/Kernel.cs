// Stand-in for the QuaviTra VR middleware's kernel API (QuaviTra, QuaviTra_unity3d): the kernel with
// its display, device and cluster managers, nodes (Z is up), cameras and wands. Plain: the example or
// a test fills the kernel and sets the cluster role; no tracking hardware, no cluster network.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuaviTra
{
    /// <summary>
    /// A static kernel, which must be set through SOLVEREN.Kernel before any manager shortcut is
    /// read, owns one cluster, display and device manager. Nodes and cameras are looked up by name:
    /// the first match added wins, and an unknown name gives null. Wands come by index, where
    /// GetWand gives null past the end but the Wands indexer throws. A wand reports an unknown
    /// button as not pressed, but setting one throws. The cluster role alone decides the client and
    /// server checks.
    /// </summary>
    public enum VRLogLevel { MVRLOG_LEVEL_ERROR = 0, MVRLOG_LEVEL_WARNING = 1, MVRLOG_LEVEL_INFO = 2, MVRLOG_LEVEL_VERBOSE_DEBUG = 4 }

    public class SOLVEREN
    {
        public static VRKernel Kernel { get; set; }
        public static vrClusterManager ClusterMgr => Kernel.ClusterMgr;
        public static vrDisplayManager DisplayMgr => Kernel.DisplayMgr;
        public static vrDeviceManager DeviceMgr => Kernel.DeviceMgr;
    }

    public class VRKernel
    {
        public enum Verbose { Critical = -1, Warning = 1 }

        readonly Stopwatch _clock = Stopwatch.StartNew();

        public vrClusterManager ClusterMgr { get; } = new vrClusterManager();
        public vrDisplayManager DisplayMgr { get; } = new vrDisplayManager();
        public vrDeviceManager DeviceMgr { get; } = new vrDeviceManager();
        public bool Quitting { get; set; }

        /// <summary>Milliseconds since the kernel started.</summary>
        public double GetTime() => _clock.Elapsed.TotalMilliseconds;
        public bool IsQuitting() => Quitting;
    }

    public class vrClusterManager
    {
        public enum NodeRole { Standalone, Server, Client }

        public NodeRole Role { get; set; } = NodeRole.Standalone;

        public bool IsClusterConfig() => Role != NodeRole.Standalone;
        public bool IsClient() => Role == NodeRole.Client;
        public bool IsServerOrNoClusterConfig() => Role != NodeRole.Client;
    }

    public class vrDisplayManager
    {
        readonly List<vrNode3D> _nodes = new List<vrNode3D>();
        readonly List<vrCamera> _cameras = new List<vrCamera>();

        public IReadOnlyList<vrNode3D> Nodes => _nodes;

        public vrNode3D AddNode(vrNode3D iNode) { _nodes.Add(iNode); return iNode; }
        public vrCamera AddCamera(vrCamera iCamera) { _cameras.Add(iCamera); return iCamera; }
        public vrNode3D GetNode(string iName) => _nodes.FirstOrDefault(n => n.GetName() == iName);
        public vrCamera GetCamera(string iName) => _cameras.FirstOrDefault(c => c.GetName() == iName);
    }

    public class vrDeviceManager
    {
        public class WandCollection
        {
            readonly List<vrWand> _wands;
            internal WandCollection(List<vrWand> iWands) { _wands = iWands; }
            public vrWand this[int iIndex] => _wands[iIndex];
        }

        readonly List<vrWand> _wands = new List<vrWand>();

        public WandCollection Wands => new WandCollection(_wands);
        public vrWand AddWand(vrWand iWand) { _wands.Add(iWand); return iWand; }
        public vrWand GetWand(uint iIndex) => iIndex < _wands.Count ? _wands[(int)iIndex] : null;
    }

    public struct vrVec3
    {
        public float x, y, z;
        public vrVec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct vrQuat
    {
        public float x, y, z, w;
        public vrQuat(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class vrNode3D
    {
        readonly string _name;
        vrVec3 _position;
        vrQuat _orientation;

        public vrNode3D(string iName, vrVec3 iPosition, vrQuat iOrientation)
        {
            _name = iName;
            _position = iPosition;
            _orientation = iOrientation;
        }

        public string GetName() => _name;
        public vrVec3 GetPositionWorld() => _position;
        public vrQuat GetOrientationWorld() => _orientation;
        public void SetPositionWorld(vrVec3 iPosition) => _position = iPosition;
        public void SetOrientationWorld(vrQuat iOrientation) => _orientation = iOrientation;
    }

    /// <summary>A camera's near plane and its frustum's extents on that plane.</summary>
    public class vrCamera
    {
        readonly string _name;
        readonly float _near, _left, _right, _bottom, _top;

        public vrCamera(string iName, float iNear, float iLeft, float iRight, float iBottom, float iTop)
        {
            _name = iName;
            _near = iNear;
            _left = iLeft;
            _right = iRight;
            _bottom = iBottom;
            _top = iTop;
        }

        public string GetName() => _name;
        public float GetNear() => _near;
        public float GetFrustumLeft() => _left;
        public float GetFrustumRight() => _right;
        public float GetFrustumBottom() => _bottom;
        public float GetFrustumTop() => _top;
    }

    public class vrWand
    {
        readonly bool[] _buttons = new bool[5];
        float _horizontal, _vertical;

        public bool IsButtonPressed(uint iButton) => iButton < _buttons.Length && _buttons[iButton];
        public void SetButtonPressed(uint iButton, bool iPressed) => _buttons[iButton] = iPressed;
        public float GetHorizontalAxisValue() => _horizontal;
        public float GetVerticalAxisValue() => _vertical;
        public void SetAxisValues(float iHorizontal, float iVertical) { _horizontal = iHorizontal; _vertical = iVertical; }
    }
}

namespace QuaviTra_unity3d
{
    /// <summary>The same kernel entry, as the Unity side's namespace names it.</summary>
    public class SOLVEREN : QuaviTra.SOLVEREN { }

    public enum VRClusterMessageId { MVRMSG_UserMessage = 0, MVRMSG_NetObjectSpawn, MVRMSG_NetObjectDestroy }
}
