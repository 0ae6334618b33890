// Stand-in for UnityEngine.SceneManagement.Scene (valid for scene objects, not for prefab assets).
using HostStandIn;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    readonly int handle;
    internal Scene(int handle) { this.handle = handle; }
    public bool IsValid() => handle != 0;
    public string name => handle == 0 ? null : handle < 0 ? "DontDestroyOnLoad" : Engine.SceneName;
}
