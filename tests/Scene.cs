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
    public static List<string> Load(Action iChange = null, bool iWithManager = true, VRKernel iKernel = null)
    {
        var log = new List<string>();
        Application.isEditor = false;
        SOLVEREN.Kernel = iKernel ?? ExampleScene.CreateKernel();
        Application.logMessageReceived += (condition, stackTrace, type) => log.Add(condition);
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
