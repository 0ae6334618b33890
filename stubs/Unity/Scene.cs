// Stand-in for UnityEngine.SceneManagement.Scene (valid for scene objects, not for prefab assets).
namespace UnityEngine.SceneManagement;

public struct Scene
{
    readonly int handle;
    internal Scene(int handle) { this.handle = handle; }
    public bool IsValid() => handle != 0;
}
