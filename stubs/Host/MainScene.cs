// Stand-in for the game's Main scene: ground at the dealership site, vehicles, managers, UI and weather.
using System.Collections.Generic;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Weather;
using Il2CppTMPro;
using UnityEngine;

namespace HostStandIn
{
    public static class MainScene
    {
        // The other dealership's site, where the showroom goes. The map is laid out in the site's
        // own axes (x across, z towards the street), turned by SiteYaw like the showroom.
        public static readonly Vector3 Site = new Vector3(-57.94f, 0f, -22.27f);
        public const float SiteYaw = 150f, GroundTop = -2.53f, StartBalance = 50000f;
        public const string HudText = "$50,000";

        public static readonly (string code, string name, int price, EVehicleColor color)[] Cars =
        {
            ("Hatchback", "Hatchback", 12000, EVehicleColor.Blue),   // has a LODGroup with Body_LOD1
            ("Sedan", "Family Sedan", 18500, EVehicleColor.Silver),  // one is parked in the scene
            ("Van", "Delivery Van", 21000, EVehicleColor.White),
            ("Pickup", "Work Pickup", 24000, EVehicleColor.Red),
            ("Coupe", "Sport Coupe", 46000, EVehicleColor.Yellow),
            ("Police_Cruiser", "Police Cruiser", 30000, EVehicleColor.Black),
            ("Cyber_Truck", "Cyber Truck", 80000, EVehicleColor.Silver),
            ("Scrapper", "Old Scrapper", 0, EVehicleColor.Green),
        };

        public static readonly (EVehicleColor color, string name, Color rgb)[] Palette =
        {
            (EVehicleColor.Black, "Black", new Color(0.04f, 0.04f, 0.05f)),
            (EVehicleColor.White, "White", new Color(0.9f, 0.9f, 0.9f)),
            (EVehicleColor.Silver, "Silver", new Color(0.6f, 0.62f, 0.65f)),
            (EVehicleColor.Red, "Red", new Color(0.65f, 0.06f, 0.06f)),
            (EVehicleColor.Blue, "Blue", new Color(0.08f, 0.2f, 0.55f)),
            (EVehicleColor.Green, "Green", new Color(0.1f, 0.38f, 0.16f)),
            (EVehicleColor.Yellow, "Yellow", new Color(0.92f, 0.74f, 0.12f)),
            (EVehicleColor.Custom, "Custom", Color.white),
        };

        // Game assets: made once, they outlive scene loads.
        static Material lit, glass, groundMat, tyreMat;
        static Mesh bodyMesh, tyreMesh;
        static TMP_FontAsset font;
        static List<LandVehicle> prefabs;

        // World position of a point in site coordinates.
        public static Vector3 SitePoint(float x, float y, float z) => Site + Quaternion.Euler(0f, SiteYaw, 0f) * new Vector3(x, y, z);

        public static void Build()
        {
            if (prefabs == null) MakeAssets();

            // Ground, in site coordinates. A river 38 m wide runs behind the site (z -50 to -12, bed
            // at y -7) across the whole map; a 6 m gap with nothing under it (x 44 to 50, z -12 to
            // 30) opens off the river beside the site.
            var map = new GameObject("Map").transform;
            map.position = Site;
            map.rotation = Quaternion.Euler(0f, SiteYaw, 0f);
            Block(map, "Terrain site", -150f, 44f, -12f, 150f, GroundTop);
            Block(map, "Terrain east", 50f, 150f, -12f, 150f, GroundTop);
            Block(map, "Terrain gap end", 44f, 50f, 30f, 150f, GroundTop);
            Block(map, "Terrain far bank", -150f, 150f, -150f, -50f, GroundTop);
            Block(map, "River bed", -150f, 150f, -50f, -12f, -7f);
            var atm = Block(map, "ATM", -30.5f, -29.5f, 4f, 4.6f, GroundTop + 2f, 2f);
            atm.layer = 9;
            atm.AddComponent<InteractableObject>().SetMessage("Use ATM");

            // The other dealership, which the showroom replaces.
            var dealer = Root("CarDealership", 0f, 1f);
            Block(dealer.transform, "Building", -7f, 7f, -5f, 5f, GroundTop + 4.5f, 4.5f);
            Block(Root("CarDealerComputer", 1f, 2.2f).transform, "Monitor", -0.5f, 0.5f, -0.2f, 0.2f, GroundTop + 1.4f, 0.6f);

            // Managers; the colour library and the network come before the parked car wakes.
            var colors = new GameObject("VehicleColors").AddComponent<VehicleColors>();
            foreach (var (c, n, rgb) in Palette)
                colors.colorLibrary.Add(new VehicleColors.VehicleColorData { color = c, colorName = n, MaterialColor = rgb });
            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            var vm = new GameObject("VehicleManager").AddComponent<VehicleManager>();
            foreach (var p in prefabs)
            {
                vm.VehiclePrefabs.Add(p);
                net.SpawnablePrefabs.AddObject(p.GetComponent<NetworkObject>());
            }
            vm.SpawnAndReturnVehicle("Sedan", SitePoint(24f, GroundTop, 14f), Quaternion.Euler(0f, SiteYaw, 0f), false);
            new GameObject("MoneyManager").AddComponent<MoneyManager>().onlineBalance = StartBalance;

            // Weather: a sheltered warehouse known to the weather system, and the rain.
            var shelter = new GameObject("Warehouse shelter");
            shelter.transform.position = SitePoint(-60f, GroundTop + 3f, 30f);
            var strip = Child(shelter.transform, "Enclosure").AddComponent<BasicEnclosure>();
            strip._size = new Vector3(20f, 6f, 12f);
            strip._collisionLayers = 1;
            strip._backRadius = 2f;
            strip._frontRadius = 4f;
            var enclosure = shelter.AddComponent<WeatherEnclosure>();
            enclosure._enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();
            enclosure._enclosures.Add(strip);
            enclosure._stereoPanLimit = 0.6f;
            enclosure._blendChangeSpeed = 1.5f;
            new GameObject("EnvironmentManager").AddComponent<EnvironmentManager>()._weatherEnclosures.Add(enclosure);
            EnvironmentHandler.RegisterEnclosure(enclosure);

            // The player, far from the site; its camera is the main camera.
            var player = Root("Player", -100f, 60f);
            var cam = Child(player.transform, "Main Camera");
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<PlayerCamera>();
            var rain = Child(cam.transform, "Rain").AddComponent<RainController>();
            rain.particleEffects = new Il2CppReferenceArray<GameObject>(new[] { Effect(rain.transform, "Rain particles") });
            rain.visualEffects = new Il2CppReferenceArray<GameObject>(new[] { Effect(rain.transform, "Rain splashes") });

            // HUD with the game's font.
            var hud = new GameObject("HUD");
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var text = Child(hud.transform, "Balance").AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = 24f;
            text.text = HudText;

            // Storage menu: 20 tiles in a 5-column grid, hidden until a storage opens.
            var menuGo = new GameObject("StorageMenu");
            menuGo.AddComponent<Canvas>();
            var menu = menuGo.AddComponent<StorageMenu>();
            var container = Child(menuGo.transform, "Container");
            var grid = Child(container.transform, "Slots").AddComponent<UnityEngine.UI.GridLayoutGroup>();
            grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 5;
            var tiles = new ItemSlotUI[StorageMenu.MenuSlots];
            for (int i = 0; i < tiles.Length; i++) tiles[i] = Child(grid.transform, "ItemSlot " + (i + 1)).AddComponent<ItemSlotUI>();
            menu.SlotsUIs = new Il2CppReferenceArray<ItemSlotUI>(tiles);
            menu.SlotGridLayout = grid;
            menu.Container = container;
            container.SetActive(false);
        }

        static void MakeAssets()
        {
            var urp = Shader.Find("Universal Render Pipeline/Lit");
            lit = new Material(urp) { name = "Vehicle_Body" };
            glass = new Material(urp) { name = "Glass", renderQueue = 3000, color = new Color(0.6f, 0.7f, 0.8f, 0.3f) };
            glass.SetFloat("_Surface", 1f);
            groundMat = new Material(lit) { name = "Ground", color = new Color(0.35f, 0.33f, 0.3f) };
            tyreMat = new Material(lit) { name = "Tyre", color = new Color(0.05f, 0.05f, 0.05f) };
            font = new TMP_FontAsset { name = "Game Font SDF" };
            tyreMesh = PrimitiveMesh(PrimitiveType.Cylinder);
            // The body: a 1.8 x 1.4 x 4.3 m box standing on y 0.
            var cube = PrimitiveMesh(PrimitiveType.Cube);
            Vector3[] v = cube.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], new Vector3(1.8f, 1.4f, 4.3f)) + new Vector3(0f, 0.7f, 0f);
            bodyMesh = new Mesh { name = "Body" };
            bodyMesh.vertices = v;
            bodyMesh.normals = cube.normals;
            bodyMesh.triangles = cube.triangles;
            bodyMesh.RecalculateBounds();
            prefabs = new List<LandVehicle>();
            foreach (var c in Cars) prefabs.Add(Car(c.code, c.name, c.price, c.color, c.code == "Hatchback"));
        }

        // A game vehicle prefab: body, 4 wheels, boot storage, paint, physics and network object.
        static LandVehicle Car(string code, string name, int price, EVehicleColor color, bool lod)
        {
            var root = new GameObject(code);
            root.SetActive(false);
            var paint = new Material(lit) { name = code + "_Paint" };
            foreach (var p in Palette) if (p.color == color) paint.color = p.rgb;
            var body = Part(root.transform, "Body", bodyMesh, paint);
            var box = body.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.7f, 0f);
            box.size = new Vector3(1.8f, 1.4f, 4.3f);
            if (lod)
            {
                var low = Part(root.transform, "Body_LOD1", bodyMesh, paint);
                root.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.25f, new Renderer[] { body }), new LOD(0.02f, new Renderer[] { low }) });
            }
            string[] corners = { "FL", "FR", "RL", "RR" };
            for (int i = 0; i < 4; i++)
            {
                var w = Child(root.transform, "Wheel_" + corners[i]).transform;
                w.localPosition = new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0.35f, i < 2 ? 1.35f : -1.35f);
                var tyre = Part(w, "Tyre", tyreMesh, tyreMat).transform;
                tyre.localRotation = Quaternion.Euler(0f, 0f, 90f);
                tyre.localScale = new Vector3(0.7f, 0.125f, 0.7f);
                var wc = Child(w, "WheelCollider").AddComponent<WheelCollider>();
                wc.radius = 0.35f;
                var wheel = w.gameObject.AddComponent<Wheel>();
                wheel.wheelModel = tyre;
                wheel.modelContainer = w;
                wheel.wheelCollider = wc;
            }
            var trunk = Child(root.transform, "Trunk");
            trunk.transform.localPosition = new Vector3(0f, 0.9f, -1.8f);
            var vc = root.AddComponent<VehicleColor>();
            vc.BodyMeshes = new Il2CppReferenceArray<VehicleColor.BodyMesh>(new[] { new VehicleColor.BodyMesh { Renderer = body, MaterialIndex = 0 } });
            vc.DefaultColor = color;
            root.AddComponent<Rigidbody>();
            root.AddComponent<NetworkObject>();
            var lv = root.AddComponent<LandVehicle>();
            lv.vehicleCode = code;
            lv.vehicleName = name;
            lv.vehiclePrice = price;
            lv.Storage = trunk.AddComponent<StorageEntity>();
            lv.Color = vc;
            Engine.MakeAsset(root);
            root.SetActive(true);
            return lv;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(go);
            return mesh;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // A root object at a site point on the ground, turned like the site.
        static GameObject Root(string name, float x, float z)
        {
            var go = new GameObject(name);
            go.transform.position = SitePoint(x, GroundTop, z);
            go.transform.rotation = Quaternion.Euler(0f, SiteYaw, 0f);
            return go;
        }

        static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = Child(parent, name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            return r;
        }

        static GameObject Effect(Transform parent, string name)
        {
            var go = Child(parent, name);
            go.AddComponent<MeshRenderer>().sharedMaterial = glass;
            return go;
        }

        // A box of ground (or a building) with its top at world height top, from x0..x1, z0..z1 of
        // its parent's space; the parent must be at y 0, or its height is added.
        static GameObject Block(Transform parent, string name, float x0, float x1, float z0, float z1, float top, float depth = 2f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3((x0 + x1) / 2f, top - parent.position.y - depth / 2f, (z0 + z1) / 2f);
            go.transform.localScale = new Vector3(x1 - x0, depth, z1 - z0);
            go.GetComponent<MeshRenderer>().sharedMaterial = groundMat;
            return go;
        }
    }
}
