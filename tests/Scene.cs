using System;
using System.Collections.Generic;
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
        Application.logMessageReceived += (condition, stackTrace, type) => s_Log.Add(condition);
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

    public static void Frames(int iCount)
    {
        for (int i = 0; i < iCount; ++i)
            Player.Frame();
    }

    public static T Find<T>(string iName) => GameObject.Find(iName).GetComponent<T>();
}
