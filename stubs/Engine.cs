// Stand-in for the engine's player loop and scene management: the host's levers over the stand-in Unity.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostStandIn;

public static class Engine
{
    // Bumped by any change that can move, add, remove or reshape something in the scene.
    internal static int Version;
    internal static void Changed() => Version++;

    // Moves Time forward by one frame of dt seconds.
    public static void Advance(float dt)
    {
        Time.deltaTime = dt;
        Time.unscaledDeltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.realtimeSinceStartup += dt;
        Time.frameCount++;
    }

    // Turns go's whole hierarchy into a prefab asset: out of the scene, never awoken, invisible to
    // finds and physics; Instantiate of it gives a scene object.
    public static void MakeAsset(GameObject go)
    {
        if (go.transform.parent != null) go.transform.SetParent(null, true);
        go.asset = true;
        go.dontDestroy = false;
        Changed();
    }

    // Destroys every scene object that is not under a DontDestroyOnLoad root.
    public static void UnloadScene()
    {
        foreach (var g in Registry.Live().OfType<GameObject>().ToArray())
            if (!g.destroyed && g.transform.parent_ is null && !g.asset && !g.dontDestroy) Object.Destroy(g);
        Changed();
    }
}
