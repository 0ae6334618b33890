using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HostStandIn;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using Il2CppTMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    // Jobs 1-5 of GUIDE.md: the showroom build, the cars on display, the ground pads, the other
    // dealership hidden and the dry showroom, each through ShowroomMod in a stand-in Main scene.
    public class ShowroomTests
    {
        const string Root = "JJ_Luxury_Autos_Showroom";

        // The cars for sale in the stand-in (cars.json's two custom cars and the ordinary game
        // cars with a price), dearest first.
        static readonly (string key, string name, int price)[] ForSale =
        {
            ("jj_long", "Long Tourer", 95000), ("jj_merged", "Merged Roadster", 60000), ("Coupe", "Sport Coupe", 46000),
            ("Pickup", "Work Pickup", 24000), ("Van", "Delivery Van", 21000), ("Sedan", "Family Sedan", 18500),
            ("Hatchback", "Hatchback", 12000),
        };

        // Live scene objects of that name, inactive ones included.
        static GameObject[] All(string name) =>
            Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name && g.scene.IsValid()).ToArray();

        static IEnumerable<Transform> Children(Transform t)
        {
            for (int i = 0; i < t.childCount; i++) yield return t.GetChild(i);
        }

        static void Run(float seconds) => Game.RunUntil(() => false, seconds);

        static Vector3 Site(float x, float z) => MainScene.SitePoint(x, 0f, z);

        // Names of the colliders straight below a world x/z.
        static string[] Hits(Vector3 p) =>
            Physics.RaycastAll(new Vector3(p.x, 10f, p.z), Vector3.down, 30f).Select(h => h.collider.name).ToArray();

        static bool Paved(Vector3 p, string by) => Hits(p).Any(n => n.StartsWith(by));

        // ---------------- Job 1: showroom build ----------------

        [Fact]
        public void Job1_BuildsOnceInMainAndWritesTheReport()
        {
            Host.Start();
            Run(5f);

            var root = Assert.Single(All(Root));
            foreach (var part in new[] { "Building/Parking lot", "Building/Rear retaining wall", "Delivery bay",
                                         "JJ sales computer", "Sales desk", "Lights", "Rain shelter", "Display floor" })
                Assert.NotNull(root.transform.Find(part));
            Assert.Equal(1, Host.Count(Host.Log, "showroom built"));

            var report = Host.Report;
            foreach (var line in new[] { "Materials: ", "Parking lot: ", "Rear retaining wall: ", "Rain shelter: ",
                                         "Sales computer at ", "Delivery bay at " })
                Assert.Equal(1, Host.Count(report, "\n" + line));
            foreach (var (_, name, price) in ForSale)
                Assert.Equal(1, Host.Count(report, $"\n{name} ${price:N0}: "));
            Assert.DoesNotContain("FAILED", report);
        }

        [Fact]
        public void Job1_OnlyTheMainSceneGetsAShowroom()
        {
            // Another scene gets nothing, even with the vehicles, player and HUD kept from Main.
            Host.Start(build: false);
            var kept = new[] { "VehicleManager", "Player", "HUD" }.Select(GameObject.Find).ToArray();
            try
            {
                foreach (var g in kept) Object.DontDestroyOnLoad(g);
                Game.LoadScene("Menu");
                Run(5f);
                Assert.Null(Host.Showroom);
                Assert.False(File.Exists(Host.ReportPath));
            }
            finally
            {
                foreach (var g in kept) Object.Destroy(g);
            }

            // The same mod builds once Main is loaded after it.
            Game.LoadScene("Main");
            Assert.True(Game.RunUntil(() => Host.Showroom != null, 5f));
        }

        [Fact]
        public void Job1_WithoutGameTextItWaitsAMinuteThenGivesUp()
        {
            // The text comes up within the minute: the showroom is built then.
            Host.Start(build: false);
            var hud = GameObject.Find("HUD");
            hud.SetActive(false);
            Run(30f);
            Assert.Null(Host.Showroom);
            hud.SetActive(true);
            Assert.True(Game.RunUntil(() => Host.Showroom != null, 2f));

            // No text for 60 s: one error, no showroom, and none once a text turns up late.
            Host.Start(build: false);
            hud = GameObject.Find("HUD");
            hud.SetActive(false);
            Run(58f);
            Assert.DoesNotContain("no game text", Host.Log);
            Run(3f);
            Assert.Equal(1, Host.Count(Host.Log, "no game text to style the showroom with; not built"));
            hud.SetActive(true);
            Run(5f);
            Assert.Empty(All(Root));
            Assert.False(File.Exists(Host.ReportPath));
        }

        [Fact]
        public void Job1_ABuildThatThrowsIsRemovedAndReported()
        {
            // A negative width makes the pad's cell grid impossible to allocate, inside Build.
            Host.Start("[{ \"Name\": \"bad\", \"X\": -60, \"Z\": -20, \"Width\": -4 }]");
            Run(5f);

            Assert.Contains("\nFAILED: System.OverflowException", Host.Report);
            Assert.Empty(All(Root));
            Assert.Equal(1, Host.Count(Host.Log, "showroom failed"));
            // Nothing of the half-built showroom is left behind.
            Assert.Empty(All("Ground pad bad"));
        }

        // ---------------- Job 2: cars on display ----------------

        [Fact]
        public void Job2_CarsForSaleDearestFirstOnHeroesThenBays()
        {
            Host.Start();
            var floor = Host.Showroom.transform.Find("Display floor");

            // 2 hero podiums, then 12 bays; the cars in price order, empty spots after them.
            var spots = Children(floor).Where(t => t.name != "Plaque").ToArray();
            Assert.Equal(new[] { "Hero podium", "Hero podium" }.Concat(Enumerable.Repeat("Display bay", 12)), spots.Select(s => s.name));
            var shown = spots.Select(s => Children(s).FirstOrDefault(c => c.name.StartsWith("Display "))?.name.Substring(8));
            Assert.Equal(ForSale.Select(c => c.name).Concat(Enumerable.Repeat<string>(null, 7)), shown);

            // One plaque a spot: name, price and any credit of its car; COMING SOON where none.
            var plaques = Children(floor).Where(t => t.name == "Plaque")
                .Select(p => string.Join(" | ", p.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text)));
            Assert.Equal(ForSale.Select(c => c.name.ToUpperInvariant() + " | $" + c.price.ToString("N0") + (c.key == "jj_long" ? " | test model" : ""))
                                .Concat(Enumerable.Repeat("COMING SOON | Reserved for new arrivals", 7)),
                         plaques);

            // Sold in the same order: police, the other dealership's and unpriced cars neither
            // shown nor sold.
            var rows = Assert.Single(All("JJ dealer menu")).transform.Find("Panel/Car list/Content");
            Assert.Equal(ForSale.Select(c => "Car " + c.key), Children(rows).Select(r => r.name));
            foreach (var code in new[] { "Police_Cruiser", "Cyber_Truck", "Scrapper" })
                Assert.Empty(All(code + " (display copy)"));
        }

        [Fact]
        public void Job2_DisplayCopiesKeepLod0AndLongCarsShrinkToTheirBay()
        {
            Host.Start(build: false);
            var vm = NetworkSingleton<VehicleManager>.Instance;
            Transform Prefab(string code) => vm.VehiclePrefabs.First(v => v.vehicleCode == code).transform;
            // Prefabs outlive the scene: every change is undone below.
            var lod1 = Prefab("Hatchback").Find("Body_LOD1");
            var van = Prefab("Van");
            var vanScale = van.localScale;
            var lod2 = new GameObject("Body LOD2");
            try
            {
                // A lower LOD known only from its LODGroup, one known only from its name, a car
                // 6.9 m long.
                lod1.name = "Body_Far";
                lod2.AddComponent<MeshFilter>().sharedMesh = Prefab("Pickup").Find("Body").GetComponent<MeshFilter>().sharedMesh;
                lod2.AddComponent<MeshRenderer>();
                lod2.transform.SetParent(Prefab("Pickup"), false);
                van.localScale = new Vector3(1f, 1f, 1.6f);
                Assert.True(Game.RunUntil(() => File.Exists(Host.ReportPath), 5f));
            }
            finally
            {
                lod1.name = "Body_LOD1";
                Object.Destroy(lod2);
                van.localScale = vanScale;
            }

            var hatch = Assert.Single(All("Hatchback (display copy)")).transform;
            Assert.NotNull(hatch.Find("Body"));
            Assert.Null(hatch.Find("Body_Far"));
            var pickup = Assert.Single(All("Pickup (display copy)")).transform;
            Assert.NotNull(pickup.Find("Body"));
            Assert.Null(pickup.Find("Body LOD2"));

            // The van is scaled to the bay's 5.9 m, and it alone.
            Assert.Contains("\nDelivery Van: scaled to 0.86 to fit its bay", Host.Report);
            Assert.Equal(1, Host.Count(Host.Report, "to fit its bay"));
            var box = Assert.Single(All("Display Delivery Van")).GetComponent<BoxCollider>();
            Assert.InRange(box.size.z / 0.95f, 5.85f, 5.95f);
        }

        // ---------------- Job 3: ground pads ----------------

        static string Rect(string name, Vector3 at, float w, float d) =>
            FormattableString.Invariant($"{{ \"Name\": \"{name}\", \"X\": {at.x}, \"Z\": {at.z}, \"Yaw\": 150, \"Width\": {w}, \"Depth\": {d} }}");

        [Fact]
        public void Job3_PadsPaveOnlyWhereThereIsNoGroundAndBridgeNarrowGaps()
        {
            // Site layout: river z -50..-12 (bed at -7), far bank below z -50, ground beyond z -12
            // except the 6 m gap at x 44..50, z -12..30.
            var pier = Site(70f, -31f);
            string P(float dx, float dz) => FormattableString.Invariant($"[{pier.x + dx}, {pier.z + dz}]");
            Host.Start("[" + string.Join(",",
                Rect("river", Site(-80f, -46f), 20f, 12f),   // z -52..-40: 2 m of it on the far bank
                Rect("dock", Site(-120f, -41f), 20f, 10f),   // z -46..-36: 4 m short of the far bank
                Rect("yard", Site(-100f, 60f), 10f, 10f),    // all on solid ground
                $"{{ \"Name\": \"pier\", \"Points\": [{P(-10, -10)}, {P(10, -10)}, {P(-10, 10)}] }}") + "]");
            var report = Host.Report;

            // The rectangle paves its water, not the bank under it.
            var m2 = Regex.Match(report, @"\nGround pad river: (\d+) m2 of water/drop filled");
            Assert.True(m2.Success, report);
            Assert.InRange(int.Parse(m2.Groups[1].Value), 190, 210);
            Assert.True(Paved(Site(-80f, -44f), "Ground pad river"));
            Assert.False(Paved(Site(-80f, -51.25f), "Ground pad river"));
            Assert.Contains("\nGround pad yard: already solid ground, nothing added", report);
            Assert.Empty(All("Ground pad yard"));

            // The outline paves inside its polygon only, not the rest of its bounding box.
            Assert.Matches(@"\nGround pad pier: \d+ m2 of water/drop filled", report);
            Assert.True(Paved(pier + new Vector3(-5f, 0f, -5f), "Ground pad pier"));
            Assert.False(Paved(pier + new Vector3(6f, 0f, 6f), "Ground pad pier"));

            // The dock's 4 m gap to the bank is bridged; wide water, and the gap between two
            // pieces of existing ground, stay open.
            Assert.Matches(@"\nGap bridging: \d+ m2 of narrow water strips filled", report);
            Assert.True(Paved(Site(-120f, -48f), "Ground link gaps"));
            Assert.Equal(new[] { "River bed" }, Hits(Site(-80f, -26f)));
            foreach (var z in new[] { 0f, 10f, 20f })
                Assert.Empty(Hits(Site(47f, z)));
        }

        [Fact]
        public void Job3_ABrokenGroundFileIsReportedAndTheRestBuilt()
        {
            Host.Start("[{ \"Name\": \"quay\", \"Width\": ");

            var report = Host.Report;
            Assert.Contains("\nground.json could not be read: ", report);
            Assert.NotNull(Host.Showroom);
            Assert.Contains("\nParking lot: ", report);
            Assert.Contains("\nRain shelter: ", report);
            Assert.DoesNotContain("Gap bridging", report);
            Assert.DoesNotContain("FAILED", report);
        }

        // ---------------- Job 4: the other dealership ----------------

        [Fact]
        public void Job4_TheOtherDealershipIsHiddenForTwoMinutesWithOneWarning()
        {
            Host.Start(build: false);
            float loaded = Time.unscaledTime;
            Assert.True(Game.RunUntil(() => File.Exists(Host.ReportPath), 5f));
            var dealer = Assert.Single(All("CarDealership"));
            var computer = Assert.Single(All("CarDealerComputer"));
            Assert.False(dealer.activeSelf);
            Assert.False(computer.activeSelf);

            // Shown again within the first 120 s: hidden again; after them: left alone.
            computer.SetActive(true);
            Run(2.5f);
            Assert.False(computer.activeSelf);
            Run(121f - (Time.unscaledTime - loaded));
            computer.SetActive(true);
            Run(5f);
            Assert.True(computer.activeSelf);

            // A second Main with the same mod hides them again, without a second warning.
            File.Delete(Host.ReportPath);
            Game.LoadScene("Main");
            Assert.True(Game.RunUntil(() => File.Exists(Host.ReportPath), 5f));
            Run(2.5f);
            Assert.Null(GameObject.Find("CarDealership"));
            Assert.Null(GameObject.Find("CarDealerComputer"));
            Assert.Equal(1, Host.Count(Host.Log, "Rain's Car Dealership is installed"));
        }

        // ---------------- Job 5: dry showroom ----------------

        [Fact]
        public void Job5_ShelterLinkedOnceAndRainHiddenOnlyInside()
        {
            Host.Start();
            Run(5f);
            var shelter = Host.Showroom.transform.Find("Rain shelter").GetComponent<WeatherEnclosure>();
            Assert.Contains(shelter, EnvironmentHandler.Enclosures);
            Assert.Single(NetworkSingleton<EnvironmentManager>.Instance._weatherEnclosures, e => e == shelter);
            // The strips cover the interior, not the forecourt, with the game's settings.
            Assert.True(shelter.Contains(MainScene.SitePoint(-12f, -1f, -7f)) && shelter.Contains(MainScene.SitePoint(12f, 2f, 7f)));
            Assert.False(shelter.Contains(MainScene.SitePoint(0f, -1f, 14f)));
            Assert.All(shelter._enclosures, e => Assert.Equal((2f, 4f), (e._backRadius, e._frontRadius)));

            var rain = Camera.main.GetComponentInChildren<RainController>(true);
            var drops = rain.particleEffects[0].GetComponent<Renderer>();
            var splashes = rain.visualEffects[0].GetComponent<Renderer>();
            splashes.enabled = false;   // off before: stays off

            Game.MoveCamera(MainScene.SitePoint(3f, -1f, 2f));
            Run(0.5f);
            Assert.False(drops.enabled);
            drops.enabled = true;       // the weather turns it on again while inside
            Run(0.5f);
            Assert.False(drops.enabled);

            Game.MoveCamera(MainScene.SitePoint(3f, -1f, 16f));
            Run(0.5f);
            Assert.True(drops.enabled);
            Assert.False(splashes.enabled);
        }

        [Fact]
        public void Job5_AShelterTheWeatherAlreadyKnowsIsNotAddedAgain()
        {
            Host.Start(build: false);
            Assert.True(Game.RunUntil(() => File.Exists(Host.ReportPath), 5f));
            var list = NetworkSingleton<EnvironmentManager>.Instance._weatherEnclosures;
            var shelter = Host.Showroom.transform.Find("Rain shelter").GetComponent<WeatherEnclosure>();
            list.Add(shelter);
            Run(5f);

            Assert.Single(list, e => e == shelter);
            Assert.Equal(1, Host.Count(Host.Log, "Rain shelter already known"));
        }
    }
}
