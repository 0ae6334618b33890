/*
 * Checks that custom cars are built from glb model files on a donor vehicle, and registered with
 * the vehicle manager and network prefabs. Also checks their wheels are fitted and their paint is
 * mapped to a stock colour, and that vehicle storages grow to 40 slots with the storage menu sized
 * to match. Each test first runs Host.Start, then inspects hidden templates, the host's Report and
 * Log text, and the VehicleManager and StorageMenu singletons. Loading the Main scene again checks
 * that registration and menu growth repeat for the new scene.
 */
using System;
using System.Linq;
using HostStandIn;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;
using Xunit;
using Grid = UnityEngine.UI.GridLayoutGroup;

namespace Tests
{
    // Jobs 6, 7 and 10 and the wheel fit of issue 4, through the custom cars of tests/Host.cs.
    public class VehicleTests
    {
        /// <summary>
        /// Expression-bodied, so Vm and Menu are read on every use and give the new scene's
        /// instances after a scene load.
        /// </summary>
        static VehicleManager Vm => NetworkSingleton<VehicleManager>.Instance;
        static StorageMenu Menu => Singleton<StorageMenu>.Instance;
        /// <summary>
        /// Corner order matches the index i passed to wheelPart and the quadrant table below.
        /// </summary>
        static readonly string[] Corners = { "FL", "FR", "RL", "RR" };

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, which the templates are; an unknown
        /// key gives null instead of throwing.
        /// </summary>
        static GameObject Template(string key) => Resources.FindObjectsOfTypeAll<GameObject>()
            .First(g => g.name == "GARVOLIX custom vehicle templates").transform.Find(key)?.gameObject;

        /// <summary>
        /// Searches inactive children too; Single fails the test when the name matches no mesh or
        /// more than one.
        /// </summary>
        static MeshFilter Part(Transform root, string name) =>
            root.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == name);

        /// <summary>
        /// The count must be exactly one, so a NetworkObject added twice to the spawnable prefabs
        /// fails this check just as a missing one does.
        /// </summary>
        static bool Registered(LandVehicle lv) => Vm.VehiclePrefabs.Contains(lv)
            && InstanceFinder.NetworkManager.SpawnablePrefabs.Prefabs.Count(n => n == lv.GetComponent<NetworkObject>()) == 1;

        /// <summary>
        /// Tolerance of 0.002 either way, so an expected 0.9 accepts 0.898 up to 0.902.
        /// </summary>
        static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.002f, expected + 0.002f);

        // A vehicle made in the scene, with the game's default boot, that wakes now.
        static StorageEntity WakeVehicle()
        {
            var car = new GameObject("Kart");
            // The car stays inactive until its boot child exists, so its components wake with the
            // storage already in place.
            car.SetActive(false);
            car.AddComponent<LandVehicle>().vehicleCode = "Kart";
            var boot = new GameObject("Boot");
            boot.transform.SetParent(car.transform);
            StorageEntity s = boot.AddComponent<StorageEntity>();
            car.SetActive(true);
            // Added to AllVehicles directly, as nothing else lists it.
            Vm.AllVehicles.Add(car.GetComponent<LandVehicle>());
            return s;
        }

        /// <summary>
        /// Uses activeSelf, counting the tiles the menu switched on itself.
        /// </summary>
        static int ActiveTiles() => Menu.SlotsUIs.Count(u => u.gameObject.activeSelf);

        [Fact]
        public void CustomCarIsBuiltAndRegisteredInEveryMainLoad()
        {
            Host.Start();
            GameObject t = Template("jj_long");
            // The template is inactive in the hierarchy, so it stays out of play.
            Assert.False(t.activeInHierarchy);
            LandVehicle lv = t.GetComponent<LandVehicle>();
            Assert.Equal(("jj_long", "Long Tourer", 95000f), (lv.vehicleCode, lv.vehicleName, lv.vehiclePrice));
            // The glb's node tree under the model root, named after the file.
            Transform model = t.transform.Find("long");
            // Expects the body node plus one node per wheel name, all under Car.
            foreach (string n in new[] { "Car/Body/Body" }.Concat(Glb.WheelNames.Select(w => "Car/" + w)))
                Assert.NotNull(model.Find(n));
            // Only enabled renderers are counted; the sorted distinct names must be exactly the
            // two GARVOLIX materials.
            var mats = t.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).Select(r => r.sharedMaterial).ToList();
            Assert.Equal(new[] { "GARVOLIX BodyPaint", "GARVOLIX Tyre" }, mats.Select(m => m.name).Distinct().OrderBy(s => s));
            var tex = (Texture2D)mats.First(m => m.name == "GARVOLIX BodyPaint").GetTexture("_BaseMap");
            // The paint texture's bytes must equal the PNG in the glb.
            Assert.Equal(Glb.Png, tex.data);
            Assert.True(Registered(lv));
            Assert.Contains("Long Tourer: built from long.glb on Sedan", Host.Report);

            // A new scene brings a new vehicle list and network manager: registered again, and spawnable.
            Game.LoadScene("Main");
            // The condition is never true, so this runs frames for the full second.
            Game.RunUntil(() => false, 1f);
            Assert.True(Registered(lv));
            Assert.True(Registered(Template("jj_merged").GetComponent<LandVehicle>()));
            Assert.NotNull(Vm.SpawnAndReturnVehicle("jj_long", Vector3.zero, Quaternion.identity, false));
        }

        [Fact]
        public void MissingOrBrokenModelIsReportedAndNotBuilt()
        {
            Host.Start();
            Assert.Contains("Ghost: model file missing", Host.Report);
            Assert.Contains("Broken: could not be built", Host.Report);
            Assert.Contains("broken.glb is not a binary glTF", Host.Report);
            // Neither failed key may appear among the prefabs.
            foreach (string key in new[] { "jj_ghost", "jj_broken" })
                Assert.DoesNotContain(Vm.VehiclePrefabs, v => v.vehicleCode == key);
        }

        // Each corner's model wheel hangs under the donor tyre there, at its height and axle, the
        // model scaled by the wheelbase ratio k and the collider taking the model tyre's radius.
        static void AssertFitted(string key, string file, float k, Func<int, string> wheelPart)
        {
            GameObject t = Template(key);
            Transform car = t.transform;
            // k is read from the model root's x scale.
            Near(k, car.Find(file).localScale.x);
            for (int i = 0; i < 4; i++)
            {
                Transform donor = car.Find("Wheel_" + Corners[i]);
                MeshFilter part = Part(car, wheelPart(i));
                Assert.True(part.transform.IsChildOf(donor.Find("Tyre")), key + " " + Corners[i]);
                // The mesh bounds centre goes from the part's local space to world space, then
                // into car space, giving the wheel centre relative to the car.
                Vector3 c = car.InverseTransformPoint(part.transform.TransformPoint(part.sharedMesh.bounds.center));
                Near(donor.localPosition.y, c.y);
                Near(donor.localPosition.z, c.z);
                // The sign of the donor's x picks the side, so a left donor at negative x expects
                // -Track/2·k.
                Near(Mathf.Sign(donor.localPosition.x) * Glb.Track / 2 * k, c.x);
                Near(k, part.transform.lossyScale.x);
                Near(k, part.transform.lossyScale.y);
                // For jj_long, k = 2.7/3.0 = 0.9, so the collider radius must be 0.9 × Radius.
                Near(Glb.Radius * k, donor.GetComponentInChildren<WheelCollider>(true).radius);
            }
        }

        [Fact]
        public void ModelWheelsAreFittedToTheDonorWheels()
        {
            Host.Start();
            // Separate wheels on a 3.0 m wheelbase, on the Sedan's 2.7 m.
            AssertFitted("jj_long", "long", 2.7f / 3.0f, i => Glb.WheelNames[i]);
            // Merged wheels are cut out of the body first; what is left of it is the box alone.
            Assert.Contains("Split 1 combined meshes into four wheels", Host.Report);
            // Maps corner index to wheel number: FL→2, FR→3, RL→0, RR→1.
            int[] quadrant = { 2, 3, 0, 1 };
            AssertFitted("jj_merged", "merged", 1f, i => "GARVOLIX wheel " + quadrant[i] + " Body");
            // 36 triangle indices make 12 triangles, the two per face of a six-faced box.
            Assert.Equal(36, Part(Template("jj_merged").transform.Find("merged"), "Body").sharedMesh.triangles.Length);
        }

        [Fact]
        public void PaintPartsBecomeBodyMeshesInTheNearestStockColour()
        {
            Host.Start();
            GameObject t = Template("jj_long");
            VehicleColor vc = t.GetComponent<VehicleColor>();
            MeshRenderer paint = Part(t.transform.Find("long"), "Body").GetComponent<MeshRenderer>();
            Assert.Equal("GARVOLIX BodyPaint", paint.sharedMaterial.name);
            VehicleColor.BodyMesh only = Assert.Single(vc.BodyMeshes);
            Assert.Same(paint, only.Renderer);
            Assert.Equal(0, only.MaterialIndex);
            Color m = paint.sharedMaterial.GetColor("_BaseColor");
            // Nearest by squared RGB distance, with Custom left out because it is not a stock
            // colour.
            var nearest = MainScene.Palette.Where(p => p.color != EVehicleColor.Custom)
                .OrderBy(p => Mathf.Pow(p.rgb.r - m.r, 2) + Mathf.Pow(p.rgb.g - m.g, 2) + Mathf.Pow(p.rgb.b - m.b, 2)).First();
            Assert.NotEqual(EVehicleColor.Silver, nearest.color); // the donor Sedan's own
            Assert.Equal(nearest.color, vc.DefaultColor);
            // A car bought from the template comes out in that colour on its paint part.
            LandVehicle bought = Vm.SpawnAndReturnVehicle("jj_long", Vector3.zero, Quaternion.identity, true);
            Assert.Equal(nearest.rgb, Part(bought.transform.Find("long"), "Body").GetComponent<MeshRenderer>().sharedMaterial.color);

            // A paint word no part has: reported, and the donor's paint left as it was.
            Assert.Contains("Merged Roadster: no parts use a paint material named Chrome; can't be repainted", Host.Report);
            VehicleColor coupe = Template("jj_merged").GetComponent<VehicleColor>();
            Assert.All(coupe.BodyMeshes, b => Assert.DoesNotContain("GARVOLIX", b.Renderer.sharedMaterial.name));
            Assert.Equal(EVehicleColor.Yellow, coupe.DefaultColor);
        }

        [Fact]
        public void EveryVehicleStorageHoldsFortySlots()
        {
            Host.Start();
            // Every prefab must have 40 slots shown in 5 rows.
            Assert.All(Vm.VehiclePrefabs, v => Assert.Equal((40, 5), (v.Storage.SlotCount, v.Storage.DisplayRowCount)));
            LandVehicle parked = Vm.AllVehicles.Single(v => v.vehicleCode == "Sedan");
            Assert.Equal(40, parked.Storage.ItemSlots.Count);
            // A vehicle that wakes after the build has them at once.
            LandVehicle van = Vm.SpawnAndReturnVehicle("Van", Vector3.zero, Quaternion.identity, true);
            Assert.Equal(40, van.Storage.ItemSlots.Count);
            // So does one that no prefab sized.
            Assert.Equal(40, WakeVehicle().ItemSlots.Count);
            // The menu's tiles are grown once; a vehicle boot shows all 40 in 8 columns.
            Assert.Equal(1, Host.Count(Host.Log, "Storage menu: 20 -> 40 slot tiles"));
            Assert.Equal(40, Menu.SlotsUIs.Length);
            Game.OpenStorage(van.Storage);
            Game.Frame();
            Assert.Equal(40, ActiveTiles());
            // The last tile must be bound to the boot's last slot.
            Assert.Equal(van.Storage.ItemSlots[39], Menu.SlotsUIs[39].assignedSlot);
            Assert.Equal((Grid.Constraint.FixedColumnCount, 8), (Menu.SlotGridLayout.constraint, Menu.SlotGridLayout.constraintCount));
        }

        [Fact]
        public void SlotListsGrowToFortyAndNeverShrink()
        {
            Host.Start();
            LandVehicle parked = Vm.AllVehicles.Single(v => v.vehicleCode == "Sedan");
            // Keeps the first three slots so the test can see growth append after them and leave
            // them in place.
            var kept = parked.Storage.ItemSlots.ToArray().Take(3).ToArray();
            parked.Storage.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            foreach (var s in kept) parked.Storage.ItemSlots.Add(s);
            StorageEntity crate = new GameObject("Crate").AddComponent<StorageEntity>();
            StorageEntity fifty = WakeVehicle();
            while (fifty.ItemSlots.Count < 50) fifty.ItemSlots.Add(new ItemSlot());
            Game.RunUntil(() => false, 1.5f);
            Assert.Equal(40, parked.Storage.ItemSlots.Count);
            Assert.Equal(kept, parked.Storage.ItemSlots.ToArray().Take(3));
            // The added slot's owner is compared by Pointer, not by wrapper reference.
            Assert.Equal(parked.Storage.Pointer, parked.Storage.ItemSlots[39].SlotOwner.Pointer);
            Assert.Equal(50, fifty.ItemSlots.Count);
            // The crate is not a vehicle, so its 20 slots stay as they are.
            Assert.Equal(20, crate.ItemSlots.Count); // not a vehicle's
        }

        [Fact]
        public void StorageMenuLaysOutBigAndSmallStorages()
        {
            Host.Start();
            LandVehicle parked = Vm.AllVehicles.Single(v => v.vehicleCode == "Sedan");
            StorageEntity crate = new GameObject("Crate").AddComponent<StorageEntity>();
            Grid grid = Menu.SlotGridLayout;
            // A boot, a small storage, then the small one again after it grew: each opening lays the tiles out anew.
            foreach (var (s, n) in new[] { (parked.Storage, 40), (crate, 20), (crate, 40) })
            {
                while (s.ItemSlots.Count < n) s.ItemSlots.Add(new ItemSlot());
                // Each pass opens the storage and runs a frame before counting tiles.
                Game.OpenStorage(s);
                Game.Frame();
                Assert.Equal(n, ActiveTiles());
                // Above 20 slots the grid uses 8 columns; 20 or fewer use 5.
                Assert.Equal((Grid.Constraint.FixedColumnCount, n > 20 ? 8 : 5), (grid.constraint, grid.constraintCount));
                // Closing and running a frame before the next opening makes each opening lay the
                // grid out from scratch.
                Game.CloseStorage();
                Game.Frame();
            }
            // A new scene's menu is grown too, once.
            Game.LoadScene("Main");
            Game.RunUntil(() => false, 1f);
            Assert.Equal(40, Menu.SlotsUIs.Length);
            // One growth per scene's menu gives two log lines after the second load.
            Assert.Equal(2, Host.Count(Host.Log, "Storage menu: 20 -> 40 slot tiles"));
        }
    }
}
