using System;
using System.Collections.Generic;
using System.Linq;
using QuaviTra;
using UnityEngine;
using Xunit;

// The player and the SDK's kernel are one per process, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the example scene through the player, with a test's changes made before Awake.</summary>
public static class Scene
{
    static List<string> s_Log = new List<string>();

    static Scene()
    {
        Application.logMessageReceived += (condition, stackTrace, type) => s_Log.Add(type == LogType.Exception ? "Exception: " + condition : condition);
    }

    /// <summary>Returns the log lines of the load and of the frames that follow.</summary>
    public static List<string> Load(Action iChange = null, bool iWithManager = true, VRKernel iKernel = null)
    {
        var log = s_Log = new List<string>();
        Application.isEditor = false;
        SOLVEREN.Kernel = iKernel ?? ExampleScene.CreateKernel();
        Player.LoadScene(() =>
        {
            ExampleScene.Build(iWithManager);
            iChange?.Invoke();
        });
        return log;
    }

    /// <summary>The example's kernel without one of its nodes.</summary>
    public static VRKernel KernelWithout(string iNodeName)
    {
        VRKernel full = ExampleScene.CreateKernel();
        var kernel = new VRKernel();
        foreach (vrNode3D node in full.DisplayMgr.Nodes)
            if (node.GetName() != iNodeName)
                kernel.DisplayMgr.AddNode(node);
        kernel.DisplayMgr.AddCamera(full.DisplayMgr.GetCamera("VPCamera"));
        kernel.DeviceMgr.AddWand(full.DeviceMgr.GetWand(0));
        kernel.DeviceMgr.AddWand(full.DeviceMgr.GetWand(1));
        return kernel;
    }

    public static void Frames(int iCount)
    {
        for (int i = 0; i < iCount; ++i)
            Player.Frame();
    }

    public static T Find<T>(string iName) => GameObject.Find(iName).GetComponent<T>();

    public static void Near(float iX, float iY, float iZ, Vector3 iActual)
    {
        Assert.Equal(iX, iActual.x, 3);
        Assert.Equal(iY, iActual.y, 3);
        Assert.Equal(iZ, iActual.z, 3);
    }

    /// <summary>Names of the enabled renderers under the object.</summary>
    public static string[] Shown(GameObject iRoot)
        => iRoot.GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.name).ToArray();
}
