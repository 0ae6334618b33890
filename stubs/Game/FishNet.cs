// Stand-in for FishNet: the network manager and its spawnable prefabs.
using System.Collections.Generic;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Object;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => UnityEngine.Object.FindObjectOfType<NetworkManager>();
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        // A new one with every network manager, so each scene starts with only the game's prefabs.
        public PrefabObjects SpawnablePrefabs { get; set; } = new PrefabObjects();
    }
}

namespace Il2CppFishNet.Managing.Object
{
    public class PrefabObjects : Il2CppObjectBase
    {
        public readonly List<Il2CppFishNet.Object.NetworkObject> Prefabs = new List<Il2CppFishNet.Object.NetworkObject>();

        public void AddObject(Il2CppFishNet.Object.NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (networkObject == null || (checkForDuplicates && Prefabs.Contains(networkObject))) return;
            Prefabs.Add(networkObject);
        }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour { }
}
