// Stand-in for the game's vehicles: LandVehicle, VehicleManager, wheels and paint.
using System;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string vehicleCode { get; set; }
        public string vehicleName { get; set; }
        public float vehiclePrice { get; set; }
        public bool IsPlayerOwned { get; set; }
        public StorageEntity Storage { get; set; }
        public VehicleColor Color { get; set; }
    }

    public class Wheel : MonoBehaviour
    {
        public Transform wheelModel;
        public Transform modelContainer;
        public WheelCollider wheelCollider;
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> VehiclePrefabs { get; set; } = new Il2CppSystem.Collections.Generic.List<LandVehicle>();
        public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles { get; set; } = new Il2CppSystem.Collections.Generic.List<LandVehicle>();

        public LandVehicle GetVehiclePrefab(string vehicleCode)
        {
            foreach (var v in VehiclePrefabs)
                if (v != null && string.Equals(v.vehicleCode, vehicleCode, StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        // As the game does it: the prefab must be known here and to the network's spawnable prefabs.
        public LandVehicle SpawnAndReturnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned)
        {
            var prefab = GetVehiclePrefab(vehicleCode);
            if (prefab == null) return null;
            var nob = prefab.GetComponent<NetworkObject>();
            var spawnable = InstanceFinder.NetworkManager?.SpawnablePrefabs;
            if (nob == null || spawnable == null || !spawnable.Prefabs.Contains(nob))
            {
                Console.Out.WriteLine("[FishNet] [Error] " + vehicleCode + " is not a spawnable prefab");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefab.gameObject);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.SetActive(true);
            var lv = go.GetComponent<LandVehicle>();
            lv.IsPlayerOwned = playerOwned;
            AllVehicles.Add(lv);
            return lv;
        }
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification
{
    public enum EVehicleColor { Black, White, Silver, Red, Blue, Green, Yellow, Custom }

    public class VehicleColor : MonoBehaviour
    {
        public Il2CppReferenceArray<BodyMesh> BodyMeshes { get; set; }
        public EVehicleColor DefaultColor { get; set; }

        // A vehicle comes out in its default colour.
        public void Awake() => ApplyColor(DefaultColor);

        // Gives each body mesh's paint slot its own material in the library colour.
        public void ApplyColor(EVehicleColor col)
        {
            var lib = Singleton<VehicleColors>.Instance;
            if (lib == null || BodyMeshes == null) return;
            foreach (var d in lib.colorLibrary)
            {
                if (d.color != col || col == EVehicleColor.Custom) continue;
                foreach (var b in BodyMeshes)
                {
                    if (b == null || b.Renderer == null) continue;
                    var mats = b.Renderer.sharedMaterials;
                    if (mats == null || b.MaterialIndex >= mats.Length || mats[b.MaterialIndex] == null) continue;
                    mats[b.MaterialIndex] = new Material(mats[b.MaterialIndex]) { name = mats[b.MaterialIndex].name + " (Instance)", color = d.MaterialColor };
                    b.Renderer.sharedMaterials = mats;
                }
            }
        }

        public class BodyMesh : Il2CppObjectBase
        {
            public Renderer Renderer { get; set; }
            public int MaterialIndex { get; set; }
        }
    }

    public class VehicleColors : Singleton<VehicleColors>
    {
        public Il2CppSystem.Collections.Generic.List<VehicleColorData> colorLibrary { get; set; } = new Il2CppSystem.Collections.Generic.List<VehicleColorData>();

        public class VehicleColorData : Il2CppObjectBase
        {
            public EVehicleColor color;
            public string colorName;
            public Color MaterialColor { get; set; }
        }
    }
}
