/*
 * Places a furnished car showroom at a fixed world site after the Main scene loads, and turns the
 * game's vehicle list plus CustomCars entries into cars on display and a sales list. OnUpdate
 * polls until the vehicle manager, CustomCars, the player camera and a game text to copy fonts
 * from are all ready, then runs Build once. Build makes the materials first, then the shell, lot,
 * sales desk, rain shelter, display cars and lights, all parented under one root transform held in
 * frame. Every geometry helper places parts in that root's local space, so frame must be set
 * before any of them runs. Each step appends to a shared StringBuilder that WriteReport saves
 * together with CustomCars.Report. After the build, OnUpdate keeps hiding the replaced dealership
 * objects, linking the rain shelter, and hiding rain renderers while the camera is inside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Il2CppTMPro;

namespace PriviRo
{
    // Builds JJ's Luxury Autos on the site of Rain's Car Dealership: a gold and black
    // showroom with a sales desk, display podiums, a paved lot and a delivery bay.
    // Build details are written to
    //  UserData\PriviRo\showroom-report.txt
    public sealed class ShowroomMod : MelonMod
    {
        /// <summary>
        /// Name of the root object; Build looks it up with GameObject.Find and destroys any earlier
        /// copy before making a new one.
        /// </summary>
        private const string RootName = "JJ_Luxury_Autos_Showroom";
        /// <summary>
        /// Turn of the showroom around the vertical axis in degrees; every local position below is
        /// rotated by it, so showroom x and z are not world x and z.
        /// </summary>
        private const float Yaw = 150f;
        /// <summary>
        /// Only x and z are used for the root; its height comes from FloorY.
        /// </summary>
        private static readonly Vector3 Center = new Vector3(-57.94f, 0f, -22.27f); // showroom centre on the dealership site
        /// <summary>
        /// Local y 0 of the root sits at this world height, so the floor top, the lot and the
        /// labels are all measured up from it.
        /// </summary>
        private const float FloorY = -2.51f;                                        // top of the dealership floor

        // Where bought cars are delivered, next to the delivery bay.
        private static readonly Vector3 CarSpawn = new Vector3(-46.45f, -1.50f, -31.62f);
        /// <summary>
        /// Yaw in degrees handed to Sales.Init with CarSpawn; the bay markings reach the same world
        /// yaw through their own local turn.
        /// </summary>
        private const float DeliveryYaw = 210f;
        /// <summary>
        /// One entry of ground.json, filled by System.Text.Json with case-insensitive names. Width
        /// and Depth default to 64 x 44 m when the file leaves them out.
        /// </summary>
        private sealed class GroundPad
        {
            /// <summary>
            /// World x and z of the pad's centre; ignored when Points gives an outline.
            /// </summary>
            public float X { get; set; }
            public float Z { get; set; }
            /// <summary>
            /// Turn of a rectangular pad in degrees around its centre.
            /// </summary>
            public float Yaw { get; set; }
            public float Width { get; set; } = 64;
            public float Depth { get; set; } = 44;
            /// <summary>
            /// Appended to the pad's object name and its report line.
            /// </summary>
            public string Name { get; set; } = "";
            // optional outline as world x/z pairs; without it the pad
            // is Width x Depth
            public List<List<float>>? Points { get; set; }
        }

        /// <summary>
        /// One car offered for sale; game vehicles and CustomCars entries are both turned into this
        /// form, so displays, plaques and Sales share one list.
        /// </summary>
        private sealed class Listing
        {
            public string Name = "";
            /// <summary>
            /// Vehicle code or config key, passed on to Sales as the car's key.
            /// </summary>
            public string Key = "";
            /// <summary>
            /// Whole-dollar price; game prices are rounded from their float value, and listings are
            /// ordered by this field.
            /// </summary>
            public int Price;
            /// <summary>
            /// Small line printed under the price on a plaque when not empty; game vehicles leave
            /// it empty.
            /// </summary>
            public string Credit = "";
            /// <summary>
            /// Source object the display copy is built from; a null prefab leaves the bay without a
            /// car, though its plaque still names it.
            /// </summary>
            public GameObject? Prefab;
        }

        /// <summary>
        /// True only while the loaded scene is named Main; OnUpdate does nothing otherwise.
        /// </summary>
        private bool mainScene;
        /// <summary>
        /// Unscaled time before which OnUpdate skips its build and upkeep work; it advances in 0.5
        /// s steps while waiting and 2 s steps once built.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Unscaled time of the last scene load, used for the 60 s text wait and the 120 s of
        /// repeated hiding.
        /// </summary>
        private float sceneTime;
        /// <summary>
        /// Set before Build runs and also on failure, so a failed or abandoned build is not retried
        /// until the next scene load.
        /// </summary>
        private bool built;
        /// <summary>
        /// Build log shared by all build steps; Build clears it and WriteReport saves it.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Not reset on scene load, so the warning about the replaced dealership is logged at most
        /// once per game run.
        /// </summary>
        private bool rainsWarned;
        /// <summary>
        /// False until LinkShelter finds the weather system's enclosure list; AddRainShelter clears
        /// it for each new shelter.
        /// </summary>
        private bool shelterLinked;
        /// <summary>
        /// Enclosure made by AddRainShelter, kept so LinkShelter can add it to the weather system
        /// later.
        /// </summary>
        private Il2CppScheduleOne.Core.Weather.WeatherEnclosure? shelterEnclosure;

        // Materials
        private Material? matFloor, matMarble, matWall, matGloss, matGold, matCeiling, matAsphalt, matConcrete, matGlass, matLightStrip;
        /// <summary>
        /// Game text cloned by Text for every label, so labels get the game's font and material;
        /// null until OnUpdate finds one.
        /// </summary>
        private TextMeshProUGUI? template;
        /// <summary>
        /// Root transform of the current showroom; all Group, Box and Label positions are local to
        /// it, and KeepRainOut and the ground code use it to convert between world and showroom
        /// space.
        /// </summary>
        private Transform? frame;
        /// <summary>
        /// Whether the camera was inside at the last rain check; a change from false to true
        /// triggers a fresh collection of rain renderers.
        /// </summary>
        private bool cameraInside;
        /// <summary>
        /// Unscaled time of the next rain check; set to float.MaxValue after an exception, which
        /// stops the check.
        /// </summary>
        private float nextRainCheck;

        // Showroom interior: 32 m wide, 21.6 m deep, 6.6 m tall; walls 0.3 m thick.
        private const float HalfW = 16f, HalfD = 10.8f, Height = 6.6f, Wall = 0.3f;
        /// <summary>
        /// Rain renderers found on the last entry into the showroom.
        /// </summary>
        private readonly List<Renderer> rainRenderers = new List<Renderer>();
        /// <summary>
        /// Renderers turned off here, so leaving re-enables only those and not renderers the
        /// weather system had already switched off.
        /// </summary>
        private readonly List<Renderer> hiddenRain = new List<Renderer>();

        // Where the sales computer's monitor stands, in showroom coordinates.
        private static readonly Bounds ComputerBounds = new Bounds(new Vector3(-1.19f, 1.455f, -6.29f), new Vector3(1.27f, 0.75f, 0.2f));

        // Size of one paving cell in metres.
        private const float GroundCell = 0.5f;

        // Cars that Rain's Car Dealership sells; they are left out of this showroom.
        private static readonly HashSet<string> RainsCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Bugatti_Tourbillon", "GTR_R35", "GTR_R34", "Demon", "Rolls_Royce_Ghost", "driftcar",
              "supercar", "Lamborghini_Veneno", "Cyber_Truck", "Koenigsegg_CC850", "Lancia_Delta",
              "El_Camino" };

        // Storefront colours
        internal static readonly Color Gold = new Color(0.86f, 0.69f, 0.32f);
        private static readonly Color GoldDark = new Color(0.3f, 0.23f, 0.09f);
        /// <summary>
        /// Near-black base colour, also used for the ground of the marble texture.
        /// </summary>
        internal static readonly Color Ink = new Color(0.035f, 0.035f, 0.04f);

        /// <summary>
        /// Runs on every scene load. It resets the per-scene build state so the showroom is built
        /// again in a new Main scene, and drops the hidden rain renderers, whose objects belonged
        /// to the old scene.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            mainScene = sceneName == "Main";
            built = false;
            nextCheck = 0f;
            sceneTime = Time.unscaledTime;
            cameraInside = false;
            hiddenRain.Clear();
            CustomCars.OnSceneLoaded();
        }

        // While the camera is inside the showroom, hide the weather system's rain
        // renderers; show them again once it leaves.
        private void KeepRainOut()
        {
            // Throttled to five checks a second; with no showroom root there is nothing to test
            // against.
            if (frame == null || Time.unscaledTime < nextRainCheck) return;
            nextRainCheck = Time.unscaledTime + 0.2f;

            var camera = Camera.main;
            bool inside = false;
            if (camera != null)
            {
                // The camera position in showroom space, so one axis-aligned box test works
                // despite the 150 degree yaw; the box runs from 1 m below the floor up to the
                // ceiling.
                var local = frame.InverseTransformPoint(camera.transform.position);
                inside = Mathf.Abs(local.x) < HalfW && Mathf.Abs(local.z) < HalfD
                         && local.y > -1f && local.y < Height;
            }

            if (inside)
            {
                // Collecting happens only on the change from outside to inside, so
                // FindObjectsOfType runs once per entry rather than every 0.2 s.
                if (!cameraInside)
                {
                    // collect the rain renderers once on entering
                    rainRenderers.Clear();
                    // Both particle and visual effect holders are searched, inactive children
                    // included, so renderers that switch on later are already in the list.
                    foreach (var rc in Object.FindObjectsOfType<Il2CppScheduleOne.Weather.RainController>())
                    {
                        if (rc == null) continue;
                        if (rc.particleEffects != null)
                            foreach (var h in rc.particleEffects)
                                if (h != null) rainRenderers.AddRange(h.GetComponentsInChildren<Renderer>(true));
                        if (rc.visualEffects != null)
                            foreach (var h in rc.visualEffects)
                                if (h != null) rainRenderers.AddRange(h.GetComponentsInChildren<Renderer>(true));
                    }
                }
                // This runs on every check while inside, so a renderer the weather system turns
                // back on is turned off again and recorded again; a repeated entry only repeats
                // the re-enable on leaving.
                foreach (var r in rainRenderers)
                {
                    if (r != null && r.enabled)
                    {
                        r.enabled = false;
                        hiddenRain.Add(r);
                    }
                }
            }
            else if (cameraInside)
            {
                // Leaving restores just the renderers turned off here; destroyed ones are skipped
                // by the null check.
                foreach (var r in hiddenRain)
                    if (r != null) r.enabled = true;
                hiddenRain.Clear();
            }
            cameraInside = inside;
        }

        /// <summary>
        /// Called every frame. In Main the sales and custom car ticks always run, the rain check
        /// throttles itself, and the build or upkeep work below runs at most every 0.5 s or 2 s.
        /// </summary>
        public override void OnUpdate()
        {
            if (!mainScene) return;
            CustomCars.Tick();
            DealerMenu.Tick();
            try { KeepRainOut(); }
            catch (Exception ex)
            {
                // Pushing the next check to float.MaxValue stops the rain check, so the same
                // exception is logged once rather than every 0.2 s.
                nextRainCheck = float.MaxValue;
                MelonLogger.Warning("Indoor rain fix stopped: " + ex.Message);
            }
            if (Time.unscaledTime < nextCheck) return;

            try
            {
                // Once built, the upkeep runs every 2 s. The replaced dealership is hidden again
                // during the first 120 s after the scene load, so objects that activate later in
                // that window are hidden too. LinkShelter is retried until the weather system's
                // list exists.
                if (built)
                {
                    nextCheck = Time.unscaledTime + 2f;
                    if (Time.unscaledTime - sceneTime < 120f) HideRains();
                    if (!shelterLinked) LinkShelter();
                    return;
                }
                nextCheck = Time.unscaledTime + 0.5f;
                var vm = NetworkSingleton<VehicleManager>.Instance;
                // Every readiness condition must hold at once, and any miss waits another 0.5 s;
                // the vehicle prefabs must be loaded because DealerListings reads them.
                if (vm == null || vm.VehiclePrefabs == null || vm.VehiclePrefabs.Count == 0 || !CustomCars.Ready) return;
                if (PlayerSingleton<PlayerCamera>.Instance == null) return;
                var template = FindTextTemplate();
                if (template == null)
                {
                    // Give the scene a little longer to bring its texts up, then give up:
                    // without any of the game's own text the labels cannot be styled.
                    if (Time.unscaledTime - sceneTime < 60f) return;
                    // Marking built stops further attempts, so the showroom is not made in this
                    // scene.
                    built = true;
                    MelonLogger.Error("JJ's Luxury Autos: no game text to style the showroom with; not built.");
                    return;
                }
                // built is set before Build so an exception thrown inside it is not retried every
                // 0.5 s; the catch below sets it as well.
                built = true;
                this.template = template;
                // Hiding first also takes the replaced dealership's colliders out of the ground
                // raycasts that follow, since inactive objects are not hit.
                HideRains();
                Build();
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown by Build, ends the attempt; the message goes
                // to the log and to the report, which is written again with the FAILED line.
                built = true;
                MelonLogger.Error("JJ's Luxury Autos showroom failed: " + ex);
                report.AppendLine("FAILED: " + ex);
                WriteReport();
            }
        }

        // ---------------- Build ----------------

        private void Build()
        {
            // The report restarts for each build and begins with a local timestamp.
            report.Clear();
            report.AppendLine("JJ's Luxury Autos showroom " + DateTime.Now.ToString("s"));

            // Any earlier root of the same name is destroyed; Unity removes it at the end of the
            // frame, so both exist until then.
            var old = GameObject.Find(RootName);
            if (old != null) Object.Destroy(old);

            report.AppendLine($"Center {Center.x:F2},{Center.z:F2}  floorY {FloorY:F2}");

            // The root sits at floor height with the showroom yaw; frame must be set here because
            // every helper after this parents to it.
            var rootGo = new GameObject(RootName);
            rootGo.transform.position = new Vector3(Center.x, FloorY, Center.z);
            rootGo.transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
            frame = rootGo.transform;

            try
            {
                // Materials come first because every Box, Cylinder and mesh below is given one of
                // these fields.
                MakeMaterials();
                // BuildShell receives 0 as the forecourt top, so the lot is laid at -0.02 and no
                // entrance ramp is added.
                BuildShell(0f);
                // The computer and the sales desk take the same bounds, so the desk's counters,
                // plinth and feature wall line up with the monitor.
                BuildComputer(ComputerBounds);
                BuildSalesArea(ComputerBounds);
                // The shelter has its own try, so a weather system error only adds a line to the
                // report and the rest of the showroom is still built.
                try { AddRainShelter(); }
                catch (Exception ex) { report.AppendLine("Rain shelter failed: " + ex.Message); }
                // The same price-sorted list drives both the displays and the Sales catalogue.
                var listings = DealerListings();
                BuildDisplays(listings);
                BuildLights();
                Sales.Init(listings.Select(l => new Sales.Car { Key = l.Key, Name = l.Name, Price = l.Price }).ToList(),
                           CarSpawn, DeliveryYaw);
                DealerMenu.Init(template);
                MelonLogger.Msg("JJ's Luxury Autos showroom built (" + listings.Count + " cars for sale). Report: UserData/PriviRo/showroom-report.txt");
            }
            catch
            {
                // A partial showroom is removed before the exception goes up to OnUpdate, which
                // logs it.
                Object.Destroy(rootGo);
                report.AppendLine("Showroom build failed.");
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the report file reflects this attempt.
                WriteReport();
            }
        }

        // An active game text whose font our labels copy.
        private static TextMeshProUGUI? FindTextTemplate()
        {
            // Inactive or fontless texts are skipped; a null result means OnUpdate keeps waiting.
            foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                if (t != null && t.font != null && t.gameObject.activeInHierarchy)
                    return t;
            }
            return null;
        }

        // Make sure the weather system knows our rain shelter, so the showroom stays dry.
        private void LinkShelter()
        {
            // Nothing to do until AddRainShelter has made an enclosure; without the environment
            // manager or its list, the attempt repeats on the next 2 s upkeep.
            if (shelterEnclosure == null) return;
            var environment = NetworkSingleton<Il2CppScheduleOne.Weather.EnvironmentManager>.Instance;
            var list = environment != null ? environment._weatherEnclosures : null;
            if (list == null) return;
            // The enclosure is added only when missing, so it is never listed twice; either way it
            // is marked linked, and OnUpdate stops calling this.
            bool added = !list.Contains(shelterEnclosure);
            if (added) list.Add(shelterEnclosure);
            shelterLinked = true;
            MelonLogger.Msg(added ? "Rain shelter added to the weather system (it had missed the showroom)."
                                   : "Rain shelter already known to the weather system.");
        }

        // The showroom replaces Rain's Car Dealership: hide its dealership and its computer.
        private void HideRains()
        {
            // Both objects are looked up by name on every call; GameObject.Find returns only
            // active objects, and inactive ones are skipped here too, so once hidden they are left
            // alone.
            foreach (var name in new[] { "CarDealership", "CarDealerComputer" })
            {
                var d = GameObject.Find(name);
                if (d == null || !d.activeSelf) continue;
                d.SetActive(false);
                if (!rainsWarned)
                {
                    rainsWarned = true;
                    MelonLogger.Warning("Rain's Car Dealership is installed. JJ's Luxury Autos replaces it, so its dealership is hidden. " +
                                        "Remove Mods\\RainsCarMod.dll.");
                }
            }
        }

        private List<Listing> DealerListings()
        {
            // Game vehicles come first, filtered by CustomCars.IsOrdinaryGameCar and the
            // RainsCodes list, then every CustomCars entry marked for sale; the whole list is then
            // sorted by price.
            var list = new List<Listing>();
            var vm = NetworkSingleton<VehicleManager>.Instance;
            if (vm != null)
            {
                foreach (var lv in vm.VehiclePrefabs)
                {
                    if (lv == null) continue;
                    string code = lv.vehicleCode;
                    if (!CustomCars.IsOrdinaryGameCar(code)) continue;
                    // cars Rain's dealership sells are left out
                    if (RainsCodes.Contains(code)) continue;
                    // Prices are rounded to whole dollars, so 24999.6 becomes 25000; every vehicle
                    // that passes the filters is reported, even one dropped next for a price of 0
                    // or less.
                    int price = Mathf.RoundToInt(lv.vehiclePrice);
                    report.AppendLine($"Game vehicle {code} \"{lv.vehicleName}\" ${price:N0}");
                    if (price <= 0) continue;
                    list.Add(new Listing
                    {
                        Key = code,
                        Name = string.IsNullOrEmpty(lv.vehicleName) ? code : lv.vehicleName,
                        Price = price,
                        Prefab = lv.gameObject,
                    });
                }
            }
            // Custom cars use their config values as they are, with no price check, and their
            // template object as the display source.
            foreach (var c in CustomCars.Cars)
            {
                if (!c.Config.ForSale) continue;
                list.Add(new Listing { Key = c.Config.Key, Name = c.Config.Name, Price = c.Config.Price, Prefab = c.Template, Credit = c.Config.Credit });
            }
            // most expensive first: the hero podiums, then the bays
            list.Sort((a, b) => b.Price.CompareTo(a.Price));
            return list;
        }

        /// <summary>
        /// The sales computer: a desk monitor whose interaction opens the dealer menu.
        /// </summary>
        private void BuildComputer(Bounds monitor)
        {
            // The computer's root sits at the bounds centre, so the parts below are placed
            // relative to the monitor's middle.
            var go = new GameObject("JJ sales computer");
            go.transform.SetParent(frame, false);
            go.transform.localPosition = monitor.center;
            var t = go.transform;
            // With the 1.27 x 0.75 m bounds, the gold bezel is 1.30 x 0.78 m on the body's front
            // face and the screen is 1.20 x 0.68 m just ahead of it, leaving a 0.05 m gold rim.
            float w = monitor.size.x, h = monitor.size.y;
            Box(t, "Monitor body", Vector3.zero, new Vector3(w, h, 0.08f), matGloss, false);
            Box(t, "Monitor gold bezel", new Vector3(0f, 0f, 0.041f), new Vector3(w + 0.03f, h + 0.03f, 0.004f), matGold, false);
            Box(t, "Screen", new Vector3(0f, 0f, 0.045f), new Vector3(w - 0.07f, h - 0.07f, 0.004f), matGloss, false);
            Label(t, new Vector3(0f, 0.12f, 0.05f), Vector3.forward, "JJ'S LUXURY AUTOS", w - 0.16f, 0.12f, Gold, FontStyles.Bold);
            Label(t, new Vector3(0f, -0.08f, 0.05f), Vector3.forward, "BROWSE  &  BUY CARS", w - 0.30f, 0.07f, Color.white, FontStyles.Normal);
            // a gold stand and foot under the monitor
            Box(t, "Stand", new Vector3(0f, -h / 2f - 0.2f, -0.02f), new Vector3(0.1f, 0.4f, 0.06f), matGold, false);
            // The 0.4 m stand spans 0.375 to 0.775 m below the monitor centre, and the foot plate
            // sits at its lower end.
            Box(t, "Stand foot", new Vector3(0f, -h / 2f - 0.39f, 0.02f), new Vector3(0.42f, 0.02f, 0.28f), matGold, false);
            // interaction through the game's own prompt, on the layer the game's interactables use
            var box = go.AddComponent<BoxCollider>();
            // The collider covers the monitor face and is 0.14 m deep, against the body's 0.08 m.
            box.size = new Vector3(w, h, 0.14f);
            var src = Object.FindObjectOfType<InteractableObject>();
            // Without any game interactable to copy from, the object stays on the default layer.
            if (src != null) go.layer = src.gameObject.layer;
            var click = go.AddComponent<InteractableObject>();
            click.SetMessage("Browse cars");
            click.MaxInteractionRange = 3.5f;
            // The event is created when missing so AddListener has something to attach to;
            // DelegateSupport turns the managed Action into an IL2CPP UnityAction the event can
            // store.
            if (click.onInteractStart == null) click.onInteractStart = new UnityEvent();
            click.onInteractStart.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(DealerMenu.Open)));
            report.AppendLine($"Sales computer at showroom x {monitor.center.x:F2} z {monitor.center.z:F2}, interaction layer {go.layer}");
        }

        // ---------------- building ----------------

        /// <summary>Floor, roof, walls, glass storefront with its sign, the lot and the delivery bay.</summary>
        private void BuildShell(float forecourtTop)
        {
            var b = Group("Building");
            // The 0.6 m floor slab's top is at local y 0, the root's height.
            Box(b, "Floor", new Vector3(0f, -0.3f, 0f), new Vector3(32f, 0.6f, 21.6f), matMarble, true);
            // Three stacked discs, each 3 mm above the last, make a gold ring 0.15 m wide (2.1 -
            // 1.95) around marble with a gold centre.
            Cylinder(b, "Floor medallion gold", new Vector3(0f, 0.003f, 6.4f), 2.1f, 0.006f, matGold, false);
            Cylinder(b, "Floor medallion marble", new Vector3(0f, 0.006f, 6.4f), 1.95f, 0.006f, matMarble, false);
            Cylinder(b, "Floor medallion centre", new Vector3(0f, 0.009f, 6.4f), 0.5f, 0.006f, matGold, false);
            // The roof overhangs the 32 x 21.6 m interior by 0.3 m on each side, and its underside
            // sits at the 6.6 m wall height.
            Box(b, "Roof", new Vector3(0f, Height + 0.18f, 0f), new Vector3(32.6f, 0.36f, 22.2f), matWall, true);
            Box(b, "Roof gold edge", new Vector3(0f, 6.98f, 11.1f), new Vector3(32.64f, 0.06f, 0.06f), matGold, false);
            Box(b, "Ceiling", new Vector3(0f, 6.58f, 0f), new Vector3(31.9f, 0.04f, 21.5f), matCeiling, false);
            // Four strips run almost the full depth of the ceiling, 7 m apart in x.
            foreach (float x in new[] { -10.5f, -3.5f, 3.5f, 10.5f })
                Box(b, "Light strip", new Vector3(x, 6.54f, 0f), new Vector3(0.18f, 0.04f, 19.6f), matLightStrip, false);

            // side walls with two gold trim lines on each face
            foreach (float side in new[] { -1f, 1f })
            {
                // The outer face is at x ±HalfW.
                Box(b, "Side wall", new Vector3(side * (HalfW - Wall / 2f), Height / 2f, 0f), new Vector3(Wall, Height, 21.6f), matWall, true);
                // Trim lines at 0.12 m and 5 m run on both faces of each side wall, 0.01 m clear
                // of the surface; for side -1 they sit at x -16.01 outside and -15.69 inside.
                foreach (float y in new[] { 0.12f, 5f })
                    foreach (float face in new[] { -1f, 1f })
                        Box(b, "Gold trim", new Vector3(side * (HalfW - Wall / 2f) + face * (Wall / 2f + 0.01f), y, 0f), new Vector3(0.02f, 0.06f, 21.6f), matGold, false);
            }
            // The back wall's inner face is at z -10.5, and its trim at -10.49 sits just in front
            // of it.
            Box(b, "Back wall", new Vector3(0f, Height / 2f, -(HalfD - Wall / 2f)), new Vector3(32f, Height, Wall), matWall, true);
            foreach (float y in new[] { 0.12f, 5f })
                Box(b, "Gold trim", new Vector3(0f, y, -10.49f), new Vector3(31.4f, 0.06f, 0.02f), matGold, false);

            // glass storefront with the entrance in the middle
            float front = 10.7f;
            // Two 13.8 m panes span x ±2.2 to ±16 beside the 4.4 m door opening; the glass over
            // the door starts at 3 m, leaving a 3 m high opening under the door head.
            Box(b, "Glass left", new Vector3(-9.1f, 2.5f, front), new Vector3(13.8f, 5f, 0.04f), matGlass, true);
            Box(b, "Glass right", new Vector3(9.1f, 2.5f, front), new Vector3(13.8f, 5f, 0.04f), matGlass, true);
            Box(b, "Glass over door", new Vector3(0f, 4f, front), new Vector3(4.4f, 2f, 0.04f), matGlass, true);
            Box(b, "Door head", new Vector3(0f, 3f, front), new Vector3(4.6f, 0.16f, 0.22f), matGloss, false);
            // Mullions stand every 3.2 m from x -16 to 16; the 16.01 limit lets the last one
            // through despite float rounding, and the one at x 0 is skipped for the doorway,
            // leaving ten.
            for (float x = -16f; x <= 16.01f; x += 3.2f)
                if (Mathf.Abs(x) > 2.4f)
                    Box(b, "Mullion", new Vector3(x, 2.5f, front), new Vector3(0.12f, 5f, 0.22f), matGloss, false);
            foreach (float side in new[] { -1f, 1f })
            {
                // The door jambs are solid, so the walkable opening is the 4.26 m between them.
                Box(b, "Door jamb", new Vector3(side * 2.2f, 2.5f, front), new Vector3(0.14f, 5f, 0.24f), matGloss, true);
                Box(b, "Door jamb gold", new Vector3(side * 2.2f, 2.5f, front + 0.13f), new Vector3(0.04f, 5f, 0.02f), matGold, false);
            }
            Box(b, "Sill", new Vector3(0f, 0.06f, front), new Vector3(32f, 0.12f, 0.24f), matGloss, false);

            // sign band above the glass
            float band = Height - 5f;
            // The band fills the 1.6 m from the glass top to the ceiling height; the two labels
            // sit at 60 % and 22 % of it, y 5.96 and 5.35, just in front of its face.
            Box(b, "Sign band", new Vector3(0f, 5f + band / 2f, HalfD - Wall / 2f), new Vector3(32f, band, Wall), matGloss, true);
            Box(b, "Sign gold top", new Vector3(0f, 6.54f, 10.81f), new Vector3(32f, 0.06f, 0.02f), matGold, false);
            Box(b, "Sign gold bottom", new Vector3(0f, 5.06f, 10.81f), new Vector3(32f, 0.06f, 0.02f), matGold, false);
            Label(b, new Vector3(0f, 5f + band * 0.6f, 10.83f), Vector3.forward, "JJ'S LUXURY AUTOS", 18f, 0.95f, Gold, FontStyles.Bold);
            Label(b, new Vector3(0f, 5f + band * 0.22f, 10.83f), Vector3.forward, "LUXURY  |  PERFORMANCE  |  PRESTIGE", 10f, 0.3f, Gold, FontStyles.Normal);
            // The canopy reaches 1.8 m out from the storefront over the entrance at 3.6 m, with
            // its gold fascia on the outer edge at z 12.61.
            Box(b, "Canopy", new Vector3(0f, 3.6f, 11.7f), new Vector3(6.4f, 0.18f, 1.8f), matGloss, true);
            Box(b, "Canopy gold fascia", new Vector3(0f, 3.6f, 12.61f), new Vector3(6.44f, 0.2f, 0.03f), matGold, false);

            // the lot outside, level with the floor unless the forecourt lies lower
            float ground = Mathf.Abs(forecourtTop) < 0.15f ? -0.02f : forecourtTop + 0.02f;
            // The lot, the ground pads and the parking lines all use this one ground height.
            BuildLot(b, ground);
            BuildGroundPads(b, ground);
            for (int i = 0; i <= 5; i++)
                Box(b, "Parking line", new Vector3(3.2f + i * 2.6f, ground + 0.005f, 14.4f), new Vector3(0.1f, 0.01f, 5f), matGold, false);

            // A ramp is needed only when the ground lies more than 0.15 m below the floor.
            if (forecourtTop < -0.15f)
            {
                float rise = -forecourtTop;
                // The run is six times the rise, at least 1.2 m; a 0.5 m drop gives a 3 m run and
                // a slab 3.04 m long tilted about 9.5 degrees, centred halfway up and halfway out
                // from the front wall.
                float run = Mathf.Max(1.2f, rise * 6f);
                var ramp = Box(b, "Entrance ramp", Vector3.zero, new Vector3(4.4f, 0.2f, Mathf.Sqrt(run * run + rise * rise)), matConcrete, true);
                ramp.transform.localPosition = new Vector3(0f, ground + rise / 2f - 0.1f, HalfD + run / 2f);
                ramp.transform.localRotation = Quaternion.Euler(-Mathf.Atan2(rise, run) * Mathf.Rad2Deg, 0f, 0f);
                report.AppendLine($"Entrance ramp: {rise:F2} m rise over {run:F1} m");
            }

            // delivery bay markings around the spawn point of bought cars
            var local = frame!.InverseTransformPoint(CarSpawn);
            // The bay group is placed at CarSpawn converted to showroom space, laid on the ground
            // height rather than at CarSpawn's own y.
            var bay = Group("Delivery bay");
            bay.localPosition = new Vector3(local.x, ground + 0.01f, local.z);
            // 60 degrees locally plus the 150 degree showroom yaw gives the markings a world yaw
            // of 210, the same as DeliveryYaw.
            bay.localRotation = Quaternion.Euler(0f, 60f, 0f);
            Box(bay, "Line", new Vector3(-1.45f, 0f, 0f), new Vector3(0.1f, 0.01f, 6f), matGold, false);
            Box(bay, "Line", new Vector3(1.45f, 0f, 0f), new Vector3(0.1f, 0.01f, 6f), matGold, false);
            Box(bay, "Line", new Vector3(0f, 0f, -3f), new Vector3(3f, 0.01f, 0.1f), matGold, false);
            report.AppendLine($"Delivery bay at showroom x {local.x:F1} z {local.z:F1}");
        }

        /// <summary>
        /// Paves the lot around the showroom: the footprint itself plus every low spot
        /// (water or a drop) connected to it, within 38 m, and a retaining wall at the back.
        /// </summary>
        private void BuildLot(Transform parent, float top)
        {
            // Cell centres on a 76 m square grid centred on the showroom: X(0) = -37.75 and X(151)
            // = 37.75, the same mapping for rows and columns.
            float X(int i) => -38f + (i + 0.5f) * GroundCell;
            int n = 152;
            float topWorld = frame!.position.y + top;
            // low marks cells with no usable surface within 12 m below, or whose surface is over
            // 0.4 m below the lot top; paved marks cells the mesh will cover.
            var low = new bool[n, n];
            var paved = new bool[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Probes start 1.5 m above the lot top in world space, found through frame,
                    // and reach 12 m down; the showroom's own parts are ignored by Usable.
                    var surface = SurfaceAt(frame.TransformPoint(new Vector3(X(i), top + 1.5f, X(j))), 12f);
                    low[i, j] = !surface.HasValue || surface.Value < topWorld - 0.4f;
                }

            // start with the showroom's own footprint, then flood into connected low cells
            var queue = new Queue<(int, int)>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    float lx = X(i), lz = X(j);
                    // The footprint is 18 m either side in x and from 12.8 m behind the centre to
                    // 21.8 m in front; every footprint cell is paved, and only low ones seed the
                    // flood.
                    if (Mathf.Abs(lx) > 18f || lz < -12.8f || lz > 21.8f) continue;
                    paved[i, j] = true;
                    if (low[i, j]) queue.Enqueue((i, j));
                }
            int filled = 0, atLimit = 0;
            // Breadth-first flood over four neighbours. A neighbour is paved whether low or not,
            // so the paving reaches one cell onto solid ground at each edge, but only low cells
            // keep spreading; filled counts those low cells outside the footprint.
            while (queue.Count > 0)
            {
                var (ci, cj) = queue.Dequeue();
                foreach (var (ni, nj) in new[] { (ci + 1, cj), (ci - 1, cj), (ci, cj + 1), (ci, cj - 1) })
                {
                    // A step off the 152 x 152 grid counts toward atLimit, which the report reads
                    // as low ground reaching the search edge.
                    if (ni < 0 || nj < 0 || ni >= n || nj >= n) { atLimit++; continue; }
                    if (paved[ni, nj]) continue;
                    paved[ni, nj] = true;
                    if (low[ni, nj])
                    {
                        queue.Enqueue((ni, nj));
                        filled++;
                    }
                }
            }

            // nothing behind the rear wall line; the wall stands along the first row kept
            int firstRow = -1;
            // Rows whose centre z is below -20.8 are cleared; with this mapping that is rows 0 to
            // 33, so row 34, centre -20.75, is the first kept, and the wall is built along it at z
            // -20.8.
            for (int j = 0; j < n; j++)
            {
                if (X(j) < -20.8f)
                {
                    for (int i = 0; i < n; i++) paved[i, j] = false;
                }
                else if (firstRow < 0) firstRow = j;
            }
            if (firstRow >= 0) BuildRetainingWall(parent, top, -20.8f, firstRow, paved, n, GroundCell, 38f);

            // one quad per run of paved cells in a row
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Each row's runs of paved cells become one quad of four vertices and two triangles,
            // so a fully paved 152-cell row costs four vertices instead of 608.
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (!paved[i, j]) continue;
                    int end = i;
                    while (end + 1 < n && paved[end + 1, j]) end++;
                    float x0 = X(i) - GroundCell / 2f, x1 = X(end) + GroundCell / 2f;
                    float z0 = X(j) - GroundCell / 2f, z1 = X(j) + GroundCell / 2f;
                    int v = verts.Count;
                    verts.Add(new Vector3(x0, top, z0));
                    verts.Add(new Vector3(x0, top, z1));
                    verts.Add(new Vector3(x1, top, z1));
                    verts.Add(new Vector3(x1, top, z0));
                    // The corners go (x0,z0), (x0,z1), (x1,z1), (x1,z0), clockwise seen from
                    // above, so Unity renders the upper face.
                    tris.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
                    // Jumping to the run's end makes the loop's i++ start at the cell after it.
                    i = end;
                }
            }
            var mesh = new Mesh { name = "JJ parking lot" };
            // A 16-bit index buffer cannot address more than 65535 vertices, so large lots switch
            // to 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var lot = new GameObject("Parking lot");
            lot.transform.SetParent(parent, false);
            lot.AddComponent<MeshFilter>().sharedMesh = mesh;
            lot.AddComponent<MeshRenderer>().sharedMaterial = matAsphalt;
            // The same mesh serves as the collider, so the lot can be driven and walked on.
            lot.AddComponent<MeshCollider>().sharedMesh = mesh;
            report.AppendLine($"Parking lot: {filled * GroundCell * GroundCell:F0} m2 of water/drop paved up to the walls"
                              + (atLimit > 0 ? $"; reached the {38f:F0} m search limit in {atLimit} places (open water there?)" : ""));
        }

        /// <summary>A wall down to y -12 with a gold-capped curb along the back edge of the lot.</summary>
        private void BuildRetainingWall(Transform parent, float top, float z, int row, bool[,] paved, int n, float cell, float range)
        {
            // Local bottom for a wall reaching world y -12, found by subtracting the root's world
            // height.
            float bottom = -12f - frame!.position.y;
            var g = Group("Rear retaining wall", parent);
            int sections = 0;
            float length = 0f;
            for (int i = 0; i < n; i++)
            {
                // Only runs paved in the first kept row get wall sections, so the wall follows the
                // lot's back edge and has gaps where that row is not paved.
                if (!paved[i, row]) continue;
                int end = i;
                while (end + 1 < n && paved[end + 1, row]) end++;
                // Cell i covers -range + i * cell up to one cell more, matching X(i) ± 0.25 for a
                // 38 m range and 0.5 m cells.
                float x0 = -range + i * cell;
                float x1 = -range + (end + 1) * cell;
                float len = x1 - x0;
                float mid = (x0 + x1) / 2f;
                // The 0.6 m thick wall lies behind z with its top at lot level; the 0.3 m curb
                // stands on the lot just in front of z, and the gold line is on the wall's back
                // face 0.4 m down.
                Box(g, "Wall", new Vector3(mid, (top + bottom) / 2f, z - 0.3f), new Vector3(len, top - bottom, 0.6f), matWall, true);
                Box(g, "Curb", new Vector3(mid, top + 0.15f, z + 0.15f), new Vector3(len, 0.3f, 0.3f), matGloss, true);
                Box(g, "Curb gold cap", new Vector3(mid, top + 0.31f, z + 0.15f), new Vector3(len, 0.02f, 0.32f), matGold, false);
                Box(g, "Wall gold line", new Vector3(mid, top - 0.4f, z - 0.61f), new Vector3(len, 0.06f, 0.02f), matGold, false);
                sections++;
                length += len;
                i = end;
            }
            report.AppendLine($"Rear retaining wall: {length:F0} m long in {sections} section(s), 10 m behind the showroom, down to y -12");
        }

        /// <summary>
        /// Extra ground pads from UserData\PriviRo\ground.json, each either a rectangle
        /// or an outline; only cells without solid ground are paved.
        /// </summary>
        private void BuildGroundPads(Transform parent, float top)
        {
            // The file is optional; without it no extra pads are laid and no gap bridging runs.
            string path = Path.Combine(MelonEnvironment.UserDataDirectory, "PriviRo", "ground.json");
            if (!File.Exists(path)) return;
            List<GroundPad>? pads;
            try
            {
                // Names match in any case and trailing commas are allowed; any read or parse error
                // is reported and all pads are skipped.
                pads = JsonSerializer.Deserialize<List<GroundPad>>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true });
            }
            catch (Exception ex)
            {
                report.AppendLine("ground.json could not be read: " + ex.Message);
                return;
            }
            // A JSON null gives no list.
            if (pads == null) return;

            // Pads are laid at the lot's world height, not at the ground under them.
            float topWorld = frame!.position.y + top;
            var areas = new List<Bounds>();
            foreach (var pad in pads)
            {
                // Three or more points make an outline; with fewer, the pad is a rectangle from X,
                // Z, Width, Depth and Yaw.
                if (pad.Points != null && pad.Points.Count >= 3)
                {
                    var poly = new List<Vector2>();
                    foreach (var p in pad.Points)
                        if (p.Count >= 2) poly.Add(new Vector2(p[0], p[1]));
                    float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
                    foreach (var p in poly)
                    {
                        minX = Mathf.Min(minX, p.x);
                        maxX = Mathf.Max(maxX, p.x);
                        minZ = Mathf.Min(minZ, p.y);
                        maxZ = Mathf.Max(maxZ, p.y);
                    }
                    // The outline grid starts at its bounding box's lower corner with no turn, so
                    // cell offsets plus origin are world coordinates for the Inside test; a 10 x
                    // 7.3 m box gives 20 x 15 cells.
                    var origin = new Vector3(minX, topWorld, minZ);
                    PaveRegion(parent, "Ground pad " + pad.Name, origin, 0f, 0f, 0f,
                               Mathf.CeilToInt((maxX - minX) / GroundCell), Mathf.CeilToInt((maxZ - minZ) / GroundCell),
                               (x, z) => Inside(poly, origin.x + x, origin.z + z), topWorld, -0.01f, true);
                    // The areas collected here bound the region BridgeGaps scans.
                    areas.Add(new Bounds(new Vector3((minX + maxX) / 2f, topWorld, (minZ + maxZ) / 2f), new Vector3(maxX - minX, 1f, maxZ - minZ)));
                }
                else
                {
                    // A rectangle is centred on X, Z; its grid starts half the width and depth
                    // back from the centre and turns with Yaw, and the default 64 x 44 m gives 128
                    // x 88 cells.
                    var at = new Vector3(pad.X, topWorld, pad.Z);
                    PaveRegion(parent, "Ground pad " + pad.Name, at, pad.Yaw, -pad.Width / 2f, -pad.Depth / 2f,
                               Mathf.CeilToInt(pad.Width / GroundCell), Mathf.CeilToInt(pad.Depth / GroundCell),
                               (x, z) => true, topWorld, -0.01f, true);
                    // The area is a square as wide as the rectangle's diagonal, so it holds the
                    // pad at any yaw; 64 x 44 m gives a diagonal of about 77.7 m.
                    float radius = Mathf.Sqrt(pad.Width * pad.Width + pad.Depth * pad.Depth) / 2f;
                    areas.Add(new Bounds(at, new Vector3(radius * 2f, 1f, radius * 2f)));
                }
            }
            // Runs after all pads exist, so gaps between two pads can be found as well.
            BridgeGaps(parent, topWorld, areas);
        }

        /// <summary>
        /// Fills narrow open strips (up to 8 m) between our new ground and the existing
        /// ground, or between two pieces of our own.
        /// </summary>
        private void BridgeGaps(Transform parent, float topWorld, List<Bounds> areas)
        {
            // With no pads there is nothing to connect, and the lot alone is not bridged.
            if (areas.Count == 0) return;
            var all = areas[0];
            foreach (var a in areas) all.Encapsulate(a);
            // The scan also covers a 110 m square around the showroom, and Expand then grows the
            // size by 20 m in x and z, 10 m on each side.
            all.Encapsulate(new Bounds(new Vector3(frame!.position.x, topWorld, frame.position.z), new Vector3(110f, 1f, 110f)));
            all.Expand(new Vector3(20f, 0f, 20f));
            var origin = new Vector3(all.min.x, topWorld, all.min.z);
            // At least 130 m per axis, so at least 260 x 260 cells are classified by raycasts.
            int nx = Mathf.CeilToInt(all.size.x / GroundCell);
            int nz = Mathf.CeilToInt(all.size.z / GroundCell);
            // Transform changes made this frame are pushed to physics first, so Classify's
            // raycasts see the lot and pads where they now are.
            Physics.SyncTransforms();

            // 0 = nothing to stand on, 1 = our ground, 2 = existing ground
            var kind = new byte[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    kind[i, j] = (byte)Classify(origin + new Vector3((i + 0.5f) * GroundCell, 1.5f, (j + 0.5f) * GroundCell), topWorld);

            var fill = new bool[nx, nz];
            int count = 0;
            // Four axes, each walked both ways: along x, along z and the two diagonals.
            var directions = new[] { (1, 0), (0, 1), (1, 1), (1, -1) };
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    if (kind[i, j] != 0) continue;
                    foreach (var (dx, dz) in directions)
                    {
                        // Each walk checks at most 16 cells, 8 m along an axis and about 11.3 m on
                        // a diagonal. A hole is filled when one side meets our ground and the
                        // other meets existing or our ground; holes with existing ground on both
                        // sides stay open.
                        int ahead = Walk(kind, i, j, dx, dz, 16);
                        int behind = Walk(kind, i, j, -dx, -dz, 16);
                        if ((ahead == 1 && behind == 2) || (ahead == 2 && behind == 1) || (ahead == 1 && behind == 1))
                        {
                            fill[i, j] = true;
                            count++;
                            break;
                        }
                    }
                }
            }
            if (count == 0)
            {
                report.AppendLine("Gap bridging: no gaps between new and existing ground");
                return;
            }
            // The fill test gets the cell centre offset from origin, (i + 0.5) * 0.5 m, so
            // dividing by GroundCell and truncating gives i back. checkGround is off because the
            // cells are already classified, and the mesh lies 0.02 m down, below the pads' 0.01 m.
            PaveRegion(parent, "Ground link gaps", origin, 0f, 0f, 0f, nx, nz,
                       (x, z) => fill[(int)(x / GroundCell), (int)(z / GroundCell)], topWorld, -0.02f, false);
            report.AppendLine($"Gap bridging: {count * GroundCell * GroundCell:F0} m2 of narrow water strips filled between new and existing ground");
        }

        // The first ground kind met walking from a cell in one direction, 0 if none within reach.
        private static int Walk(byte[,] kind, int i, int j, int dx, int dz, int reach)
        {
            // Returns the kind of the first non-empty cell, or 0 when the walk leaves the grid or
            // passes reach cells of nothing; from (5, 5) with direction (1, -1) it checks (6, 4),
            // (7, 3) and so on.
            for (int step = 1; step <= reach; step++)
            {
                int x = i + dx * step;
                int z = j + dz * step;
                if (x < 0 || z < 0 || x >= kind.GetLength(0) || z >= kind.GetLength(1)) return 0;
                if (kind[x, z] != 0) return kind[x, z];
            }
            return 0;
        }

        /// <summary>
        /// Paves the chosen cells of a grid (plus a one cell margin) as one asphalt mesh;
        /// with checkGround only cells without solid ground count.
        /// </summary>
        private void PaveRegion(Transform parent, string name, Vector3 originPos, float yaw, float minX, float minZ, int nx, int nz,
                                Func<float, float, bool> inside, float topWorld, float yOffset, bool checkGround)
        {
            // Cell centres in the region's own frame, counted from the minX, minZ corner; the
            // inside test gets offsets from that corner.
            float Lx(int i) => minX + (i + 0.5f) * GroundCell;
            float Lz(int j) => minZ + (j + 0.5f) * GroundCell;

            // The grid comes first: a size it can't hold throws before anything is left at world
            // level, outside the showroom that a failed build removes.
            var cover = new bool[nx, nz];
            // The object is made at world level with the region's position and yaw, so
            // TransformPoint gives each cell's world position for Classify; it moves under parent
            // only at the end.
            var t = new GameObject(name).transform;
            t.position = originPos;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
            Physics.SyncTransforms();

            int cells = 0;
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    if (!inside(Lx(i) - minX, Lz(j) - minZ)) continue;
                    // With checkGround, a cell counts only where Classify finds neither our ground
                    // nor existing ground within 0.4 m of the top.
                    if (checkGround && Classify(t.TransformPoint(new Vector3(Lx(i), 1.5f, Lz(j))), topWorld) != 0) continue;
                    cells++;
                    // Each counted cell also covers its eight neighbours, giving the one-cell
                    // margin that overlaps the ground beside it; only counted cells add to the
                    // reported area.
                    for (int a = Math.Max(0, i - 1); a <= Math.Min(nx - 1, i + 1); a++)
                        for (int b = Math.Max(0, j - 1); b <= Math.Min(nz - 1, j + 1); b++)
                            cover[a, b] = true;
                }
            }
            // A region that needs nothing is destroyed, so no empty object is left behind.
            if (cells == 0)
            {
                Object.Destroy(t.gameObject);
                report.AppendLine($"{name}: already solid ground, nothing added");
                return;
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    if (!cover[i, j]) continue;
                    int end = i;
                    while (end + 1 < nx && cover[end + 1, j]) end++;
                    float x0 = Lx(i) - GroundCell / 2f, x1 = Lx(end) + GroundCell / 2f;
                    float z0 = Lz(j) - GroundCell / 2f, z1 = Lz(j) + GroundCell / 2f;
                    int v = verts.Count;
                    // Vertices sit at yOffset in the object's local space; its position already
                    // carries topWorld, so the mesh lies just below the lot top.
                    verts.Add(new Vector3(x0, yOffset, z0));
                    verts.Add(new Vector3(x0, yOffset, z1));
                    verts.Add(new Vector3(x1, yOffset, z1));
                    verts.Add(new Vector3(x1, yOffset, z0));
                    tris.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
                    i = end;
                }
            }
            var mesh = new Mesh { name = "JJ " + name };
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = matAsphalt;
            t.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Moving under parent while keeping the world pose leaves the ground where it was
            // built and ties it to the showroom root, so destroying the root removes it too.
            t.SetParent(parent, true);
            if (checkGround) report.AppendLine($"{name}: {cells * GroundCell * GroundCell:F0} m2 of water/drop filled");
        }

        // Point in polygon (x/z in the polygon's own plane), by ray crossing count.
        private static bool Inside(List<Vector2> poly, float x, float z)
        {
            // Even-odd rule: a ray from the point toward +x flips inside at each edge it crosses.
            // The first test keeps only edges that straddle z, which also keeps the division away
            // from two equal y values. For the square (0,0),(4,0),(4,4),(0,4) and the point (1,2),
            // only the edge at x 4 is crossed, so the result is true.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].y > z) != (poly[j].y > z)
                    && x < (poly[j].x - poly[i].x) * (z - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        // 1 = our own ground at this level, 2 = existing ground near it, 0 = neither.
        private int Classify(Vector3 from, float topWorld)
        {
            bool ours = false;
            float best = float.NegativeInfinity;
            // All hits within 12 m below are checked, not only the nearest, so our ground is still
            // found under or over other colliders.
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                if (col == null) continue;
                // Our objects are anything under the showroom root, or a pad still at world level.
                // Among them, only lot and ground meshes within 0.2 m of the top count as ours;
                // walls and other parts are ignored.
                if (col.transform.IsChildOf(frame) || (col.transform.parent == null && col.name.StartsWith("Ground pad")))
                {
                    if ((col.name.StartsWith("Parking lot") || col.name.StartsWith("Ground ")) && hit.point.y > topWorld - 0.2f)
                        ours = true;
                }
                else if (Usable(col) && hit.point.y > best)
                {
                    best = hit.point.y;
                }
            }
            if (ours) return 1;
            // Existing ground counts if its highest usable hit is no more than 0.4 m below the
            // top; with no usable hit, best stays at negative infinity and the result is 0.
            return best >= topWorld - 0.4f ? 2 : 0;
        }

        // Height of the first usable surface below a point, or the highest one hit.
        private float? SurfaceAt(Vector3 from, float depth)
        {
            // The nearest hit is taken if it is usable; otherwise the highest usable hit among all
            // of them, so a car or player over the ground does not hide it.
            if (Physics.Raycast(from, Vector3.down, out var first, depth, ~0, QueryTriggerInteraction.Ignore) && Usable(first.collider))
                return first.point.y;
            float best = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore))
                if (Usable(hit.collider) && hit.point.y > best) best = hit.point.y;
            // Null means no usable surface within depth, which BuildLot treats as low.
            return float.IsNegativeInfinity(best) ? null : best;
        }

        // Static world ground: no physics objects, players or parts of the showroom.
        private bool Usable(Collider? c)
        {
            // Player objects are recognised by a root name containing Player, in any case.
            return c != null && c.attachedRigidbody == null && !c.transform.IsChildOf(frame)
                   && c.transform.root.name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>The sales desk: feature wall, counters, screen plinth and rug around the computer.</summary>
        private void BuildSalesArea(Bounds monitor)
        {
            var g = Group("Sales desk");
            float cx = monitor.center.x;
            // Width used for the plinth and the counter spacing, kept between 0.6 and 2.5 m.
            float w = Mathf.Clamp(monitor.size.x, 0.6f, 2.5f);
            // feature wall just behind the monitor, its name band at least 3 m up
            float backZ = Mathf.Max(-10.3f, monitor.min.z - 0.45f);
            // With the default bounds, the wall's front is at z -6.84, 0.45 m behind the monitor;
            // the name band sits at 3 m because the monitor top plus 0.7 is only 2.53, which makes
            // the wall 3.9 m tall.
            float bandTop = Mathf.Max(monitor.max.y + 0.7f, 3.0f);
            float wallH = bandTop + 0.9f;
            // The wall is centred 0.12 m behind backZ, so its front face lies on backZ; the gold
            // frame and labels sit 0.01 and 0.03 m in front of it.
            Box(g, "Feature wall", new Vector3(cx, wallH / 2f, backZ - 0.12f), new Vector3(9.2f, wallH, 0.24f), matGloss, true);
            Box(g, "Feature frame top", new Vector3(cx, wallH - 0.04f, backZ + 0.01f), new Vector3(9.2f, 0.08f, 0.03f), matGold, false);
            foreach (float side in new[] { -1f, 1f })
                Box(g, "Feature frame side", new Vector3(cx + side * 4.56f, wallH / 2f, backZ + 0.01f), new Vector3(0.08f, wallH, 0.03f), matGold, false);
            Label(g, new Vector3(cx, bandTop, backZ + 0.03f), Vector3.forward, "JJ'S LUXURY AUTOS", 7.5f, 0.6f, Gold, FontStyles.Bold);
            Label(g, new Vector3(cx, bandTop - 0.5f, backZ + 0.03f), Vector3.forward, "SALES  &  DELIVERY", 4.0f, 0.22f, Gold, FontStyles.Normal);
            // a gold-topped counter on each side of the screen
            foreach (float side in new[] { -1f, 1f })
            {
                // Counters stand 2.2 m clear of the monitor's sides; with a width of 1.27 m and cx
                // -1.19, they are centred at x -4.03 and 1.65.
                float px = cx + side * (w / 2f + 2.2f);
                // The counter bodies are 1.04 m tall, and their gold tops are centred at 1.06 m.
                Box(g, "Counter", new Vector3(px, 0.52f, monitor.center.z), new Vector3(2.4f, 1.04f, 0.9f), matGloss, true);
                Box(g, "Counter top", new Vector3(px, 1.06f, monitor.center.z), new Vector3(2.5f, 0.05f, 1.0f), matGold, false);
            }
            // plinth under the screen
            if (monitor.min.y > 0.08f)
                Box(g, "Screen plinth", new Vector3(cx, monitor.min.y / 2f, monitor.center.z - 0.15f), new Vector3(w * 0.5f, monitor.min.y, Wall), matGloss, true);
            // a gold-edged rug in front of the desk
            Box(g, "Rug border", new Vector3(cx, 0.004f, monitor.center.z + 1.9f), new Vector3(4.8f, 0.008f, 2.4f), matGold, false);
            // The rug is 0.1 m smaller than its 4.8 x 2.4 m gold border on each side and sits
            // slightly higher, leaving a gold edge; both are centred 1.9 m in front of the
            // monitor.
            Box(g, "Rug", new Vector3(cx, 0.006f, monitor.center.z + 1.9f), new Vector3(4.6f, 0.01f, 2.2f), matGloss, false);
        }

        // ---------------- rain shelter ----------------

        // Covers the showroom interior with 1 m deep weather enclosure strips so the
        // weather system treats it as indoors; the settings come from an existing enclosure.
        private void AddRainShelter()
        {
            // A world point counts as under the roof when it lies at least 0.25 m inside the
            // interior walls, tested in showroom space.
            bool inside(float wx, float wz)
            {
                var p = frame!.InverseTransformPoint(new Vector3(wx, frame.position.y, wz));
                return Mathf.Abs(p.x) <= (HalfW - 0.25f) && Mathf.Abs(p.z) <= (HalfD - 0.25f);
            }
            // Defaults used when the scene has no enclosure with strips to copy from.
            float stereoLimit = 0.5f, blendSpeed = 2f, back = 0f, front = 0f;
            LayerMask? layers = default;
            // Only the first enclosure with at least one strip is copied; if that first strip is
            // null, its panning and blend values are kept but the layers and radii stay at the
            // defaults.
            foreach (var existing in Object.FindObjectsOfType<Il2CppScheduleOne.Core.Weather.WeatherEnclosure>())
            {
                if (existing == null || existing._enclosures == null || existing._enclosures.Count == 0) continue;
                // copy the settings of the first enclosure that has strips
                stereoLimit = existing._stereoPanLimit;
                blendSpeed = existing._blendChangeSpeed;
                var first = existing._enclosures[0];
                if (first == null) break;
                layers = first._collisionLayers;
                back = first._backRadius;
                front = first._frontRadius;
                break;
            }
            // The host starts inactive so its components do not start up before their fields are
            // set; Unity defers Awake and OnEnable until the object is active.
            var host = new GameObject("Rain shelter");
            host.SetActive(false);
            // Parenting to the root and then unparenting with the world pose kept puts the host at
            // the showroom's world position; the rotation is then cleared so strips line up with
            // world x and z.
            host.transform.SetParent(frame, false);
            host.transform.SetParent(null, true);
            host.transform.rotation = Quaternion.identity;
            var strips = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Weather.BasicEnclosure>();
            // the rotated showroom fits within this reach of its centre
            float reach = 26.8f, y = frame!.position.y + Height / 2f;
            // Rows are 1 m apart in world z, across a 53.6 m square around the centre.
            for (float z = frame.position.z - reach; z < frame.position.z + reach; z++)
            {
                float? start = null;
                // Along x, a strip opens at the first 1 m square whose four corners are all inside
                // and closes at the first one that is not; running to reach + 1 closes any strip
                // still open at the row's end. A start of 10 and a first uncovered square at 14
                // give a strip 4 m long centred on x 12.
                for (float x = frame.position.x - reach; x <= frame.position.x + reach + 1f; x++)
                {
                    bool under = inside(x, z) && inside(x + 1, z) && inside(x, z + 1) && inside(x + 1, z + 1);
                    if (under && start == null) start = x;
                    if (!under && start != null)
                    {
                        float len = x - start.Value;
                        var strip = new GameObject("Enclosure strip");
                        strip.transform.SetParent(host.transform, false);
                        // Strips are centred at half the room height above the floor, cover the
                        // full 6.6 m and run 1 m deep from z to z + 1.
                        strip.transform.position = new Vector3(start.Value + len / 2f, y, z + 0.5f);
                        var e = strip.AddComponent<Il2CppScheduleOne.Core.Weather.BasicEnclosure>();
                        e._center = Vector3.zero; e._size = new Vector3(len, Height, 1.0f);
                        e._isBlendZone = false;
                        if (layers != null) e._collisionLayers = layers.Value;
                        e._backRadius = back; e._frontRadius = front;
                        strips.Add(e);
                        start = null;
                    }
                }
            }
            // The enclosure is added while the host is still inactive, and its strip list and
            // settings are filled in before activation.
            var vol = host.AddComponent<Il2CppScheduleOne.Core.Weather.WeatherEnclosure>();
            shelterEnclosure = vol;
            shelterLinked = false;
            vol._enclosures = strips;
            vol._stereoPanLimit = stereoLimit; vol._blendChangeSpeed = blendSpeed;
            // Moving the host under the root keeps its world pose, so destroying the root also
            // removes the shelter.
            host.transform.SetParent(frame, true);
            host.SetActive(true);
            // Registration can fail without stopping the build; LinkShelter later adds the
            // enclosure to the environment manager's list if it is missing, which is why
            // shelterLinked is cleared above.
            try { Il2CppScheduleOne.Core.Weather.EnvironmentHandler.RegisterEnclosure(vol); }
            catch (Exception ex) { report.AppendLine("Rain shelter register: " + ex.Message); }
            report.AppendLine($"Rain shelter: {strips.Count} enclosure strips cover the showroom interior");
        }

        private void BuildLights()
        {
            var g = Group("Lights");
            // Point lights over the floor and the desk, two spots on the feature wall and
            // two lamps outside the storefront.
            Color warm = new Color(1f, 0.88f, 0.7f);
            // Four lamps over the display floor, one in the middle and one lower over the sales
            // desk, all pointing down with a 13 m range.
            var lamps = new[]
            {
                new Vector3(-8f, 5.8f, 6f), new Vector3(8f, 5.8f, 6f), new Vector3(-8f, 5.8f, -1f), new Vector3(8f, 5.8f, -1f),
                new Vector3(0f, 5.8f, 2.5f), new Vector3(0f, 3.6f, -4.5f),
            };
            foreach (var s in lamps) AddLight(g, s, LightType.Point, warm, 2.2f, 13f, Vector3.down);
            foreach (float side in new[] { -1f, 1f })
            {
                // The two spots at x ±11 aim down and toward the back in a 55 degree cone; the two
                // small lamps at z 12.4 stand outside the storefront.
                AddLight(g, new Vector3(side * 11f, 6f, -4.5f), LightType.Spot, warm, 6f, 12f, new Vector3(0f, -5.4f, -2.7f));
                AddLight(g, new Vector3(side * 8f, 5.8f, 12.4f), LightType.Point, warm, 1.4f, 6f, Vector3.down);
            }
        }

        // ---------------- cars for sale ----------------

        /// <summary>The cars for sale in price order: two hero podiums at the sides, then the display bays.</summary>
        private void BuildDisplays(List<Listing> listings)
        {
            var floor = Group("Display floor");
            // hero podiums: x, z and the car's yaw
            var heroes = new[] { (-11f, -7.2f, 50f), (11f, -7.2f, -50f) };

            // Twelve bays in two rows: the front row (z 7.5) faces the door, the back row
            // (z -0.3) is turned around; each car is angled 8 degrees.
            var slots = new List<(float x, float z, float yaw, bool front)>();
            // Slot order sets which car goes where: front row first, and within a row the pair
            // nearest the centre first, left before right. After the two hero cars, the third most
            // expensive goes to x -4.6 in the front row and the eighth to x 13.4.
            foreach (var (z, front) in new[] { (7.5f, true), (-0.3f, false) })
                foreach (float offset in new[] { 4.6f, 9.0f, 13.4f })
                    foreach (float side in new[] { -1f, 1f })
                        slots.Add((side * offset, z, front ? -side * 8f : 180f + side * 8f, front));

            // next walks the price-sorted listings. Two heroes and twelve bays show at most 14
            // cars, later listings get no display, and places left over get a COMING SOON plaque.
            int next = 0;
            for (int i = 0; i < heroes.Length; i++)
            {
                var (x, z, yaw) = heroes[i];
                var ped = Group("Hero podium", floor);
                ped.localPosition = new Vector3(x, 0f, z);
                Cylinder(ped, "Podium gold ring", new Vector3(0f, 0.17f, 0f), 2.85f, 0.34f, matGold, true);
                Cylinder(ped, "Podium top", new Vector3(0f, 0.185f, 0f), 2.75f, 0.34f, matGloss, false);
                var listing = next < listings.Count ? listings[next++] : null;
                // The car stands on top of the 0.34 m podium and is limited to 5.4 m in length.
                if (listing != null) PlaceCar(ped, listing, 0.36f, yaw, 5.4f);
                // the plaque stands on the room side of the podium, facing inwards
                float outward = x < 0f ? 1f : -1f;
                Plaque(floor, new Vector3(x + outward * 3.15f, 0f, z), new Vector3(outward, 0f, 0f), listing);
            }

            foreach (var (x, z, yaw, isFront) in slots)
            {
                var bay = Group("Display bay", floor);
                bay.localPosition = new Vector3(x, 0f, z);
                // Bay pads are 3.7 x 5.5 m with their top near 0.106 m, the height at which
                // PlaceCar puts the car.
                Box(bay, "Bay gold edge", new Vector3(0f, 0.05f, 0f), new Vector3(3.7f, 0.10f, 5.5f), matGold, true);
                Box(bay, "Bay top", new Vector3(0f, 0.056f, 0f), new Vector3(3.6f, 0.10f, 5.4f), matGloss, false);

                var listing = next < listings.Count ? listings[next++] : null;
                if (listing != null) PlaceCar(bay, listing, 0.106f, yaw, 5.9f);

                // plaque 3 m in front of or behind the bay
                float outward = isFront ? -3f : 3f;
                // Front row plaques at z 4.5 and back row plaques at 2.7 both stand in the aisle
                // between the rows, facing the back and the front of the room respectively.
                Plaque(floor, new Vector3(x, 0f, z + outward), new Vector3(0f, 0f, Mathf.Sign(outward)), listing);
            }
        }

        private void PlaceCar(Transform parent, Listing l, float topY, float yaw, float maxLength)
        {
            // A listing with no source object gets no car; its plaque is still placed by the
            // caller.
            if (l.Prefab == null) return;
            var anchor = Group("Display " + l.Name, parent);
            anchor.localPosition = new Vector3(0f, topY, 0f);
            anchor.localRotation = Quaternion.Euler(0f, yaw, 0f);

            // A visual-only copy of the car: meshes and materials, no physics or scripts.
            var copy = new GameObject(l.Prefab.name + " (display copy)");
            copy.transform.SetParent(anchor, false);
            // The copy keeps the prefab root's scale, and CopyVisuals gives each child its own
            // local transform, so proportions match the game car.
            copy.transform.localScale = l.Prefab.transform.localScale;
            int count = CopyVisuals(l.Prefab.transform, copy.transform, NonFirstLodRenderers(l.Prefab));
            // Measured in the anchor's space, whose axes turn with the car, so the size is the
            // car's own width, height and length.
            var bounds = LocalBounds(copy.transform, anchor);
            if (count == 0 || bounds.size == Vector3.zero)
            {
                report.AppendLine(l.Name + ": no visible meshes to display.");
                return;
            }

            // Scale down if our own measured length exceeds the bay.
            float longest = Mathf.Max(bounds.size.x, bounds.size.z);
            // A 0.4 m tolerance applies: in a 5.9 m bay a 6.2 m car stays full size, while a 6.5 m
            // car is scaled by 5.9 / 6.5 = 0.91 and measured again.
            if (longest > maxLength + 0.4f)
            {
                float s = maxLength / longest;
                copy.transform.localScale *= s;
                bounds = LocalBounds(copy.transform, anchor);
                report.AppendLine($"{l.Name}: scaled to {s:F2} to fit its bay");
            }

            // Centre it in the bay, wheels on the pad.
            copy.transform.localPosition += new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);

            // The collider sits on the anchor, matching the measured box from the pad up but 5 %
            // narrower and shorter in plan.
            var col = anchor.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, bounds.size.y / 2f, 0f);
            col.size = new Vector3(bounds.size.x * 0.95f, bounds.size.y, bounds.size.z * 0.95f);

            report.AppendLine($"{l.Name} ${l.Price:N0}: {count} parts, {bounds.size.x:F1} x {bounds.size.y:F1} x {bounds.size.z:F1} m");
        }

        /// <summary>
        /// Matches LOD, an optional underscore, space or dot, then a digit from 1 to 9, in any
        /// case: LOD1, Body_LOD_2 and lod.3 match, LOD0 does not.
        /// </summary>
        private static readonly Regex LowerLod = new Regex(@"LOD[_ .]?[1-9]", RegexOptions.IgnoreCase);

        // The display copies must use a car's own LOD0 shells: copying every level
        // renders several overlapping bodies.
        private static HashSet<IntPtr> NonFirstLodRenderers(GameObject prefab)
        {
            // Renderers are keyed by their IL2CPP Pointer, so CopyVisuals can test for the same
            // native object whichever managed wrapper it holds.
            var skip = new HashSet<IntPtr>();
            try
            {
                foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
                {
                    var lods = group.GetLODs();
                    // Level 0 is kept; every renderer listed in levels 1 and up is skipped.
                    for (int i = 1; i < lods.Length; i++)
                        foreach (var r in lods[i].renderers)
                            if (r != null) skip.Add(r.Pointer);
                }
            }
            catch (Exception ex) { MelonLogger.Warning("LOD lookup skipped: " + ex.Message); }
            // After a lookup failure, the set holds what was collected before it, and copying goes
            // on with name filtering alone.
            return skip;
        }

        private static int CopyVisuals(Transform src, Transform dst, HashSet<IntPtr> skip)
        {
            int n = 0;
            var mr = src.GetComponent<MeshRenderer>();
            var mf = src.GetComponent<MeshFilter>();
            var sk = src.GetComponent<SkinnedMeshRenderer>();
            Mesh? mesh = null;
            Renderer? rend = null;
            // A plain mesh renderer wins over a skinned one on the same object; a skinned mesh is
            // copied as a static mesh in its stored pose, and disabled or skipped renderers copy
            // nothing.
            if (mr != null && mr.enabled && mf != null && mf.sharedMesh != null && !skip.Contains(mr.Pointer))
            { mesh = mf.sharedMesh; rend = mr; }
            else if (sk != null && sk.enabled && sk.sharedMesh != null && !skip.Contains(sk.Pointer))
            { mesh = sk.sharedMesh; rend = sk; }
            if (mesh != null && rend != null)
            {
                var f = dst.gameObject.AddComponent<MeshFilter>();
                f.sharedMesh = mesh;
                var r = dst.gameObject.AddComponent<MeshRenderer>();
                // The source's materials are shared, not duplicated, so the display looks like the
                // game car.
                r.sharedMaterials = rend.sharedMaterials;
                n = 1;
            }
            for (int i = 0; i < src.childCount; i++)
            {
                var child = src.GetChild(i);
                // Inactive children are left out along with everything under them.
                if (!child.gameObject.activeSelf) continue;
                // a non-first LOD level is the same car again at a distance
                if (LowerLod.IsMatch(child.name)) continue;
                // Each child becomes a bare object with the same local transform and is then
                // filled by recursion; a branch that yields no mesh is destroyed, so the copy
                // keeps only parts that render.
                var go = new GameObject(child.name);
                go.transform.SetParent(dst, false);
                go.transform.localPosition = child.localPosition;
                go.transform.localRotation = child.localRotation;
                go.transform.localScale = child.localScale;
                int c = CopyVisuals(child, go.transform, skip);
                if (c == 0) Object.Destroy(go); else n += c;
            }
            // The count is the number of meshes copied under this node, itself included.
            return n;
        }

        /// <summary>A name and price plaque on a gold post.</summary>
        private void Plaque(Transform parent, Vector3 pos, Vector3 facing, Listing? listing)
        {
            var p = Group("Plaque", parent);
            p.localPosition = pos;
            // The plaque's forward points along facing, and Label turns its canvas the other way,
            // so the text reads from the facing side.
            p.localRotation = Quaternion.LookRotation(facing, Vector3.up);
            Box(p, "Post", new Vector3(0f, 0.45f, -0.03f), new Vector3(0.05f, 0.9f, 0.05f), matGold, false);
            Box(p, "Gold frame", new Vector3(0f, 1.0f, 0f), new Vector3(0.84f, 0.46f, 0.03f), matGold, false);
            Box(p, "Board", new Vector3(0f, 1.0f, 0.012f), new Vector3(0.80f, 0.42f, 0.03f), matGloss, false);
            // An empty place reads COMING SOON; otherwise the plaque shows the upper-case name and
            // Sales.PriceText of the price.
            string a = listing == null ? "COMING SOON" : listing.Name.ToUpperInvariant();
            string b = listing == null ? "Reserved for new arrivals" : Sales.PriceText(listing.Price);
            Label(p, new Vector3(0f, 1.08f, 0.03f), Vector3.forward, a, 0.74f, 0.17f, Gold, FontStyles.Bold);
            Label(p, new Vector3(0f, 0.91f, 0.03f), Vector3.forward, b, 0.74f, 0.12f, Color.white, FontStyles.Normal);
            // The credit line is added only when it is non-empty, as 5 cm text under the price.
            if (listing != null && listing.Credit.Length > 0)
                Label(p, new Vector3(0f, 0.82f, 0.03f), Vector3.forward, listing.Credit, 0.74f, 0.05f, Gold, FontStyles.Normal);
        }

        // ---------------- materials ----------------

        private void MakeMaterials()
        {
            // Base and glass materials come out of the running game: an opaque URP Lit
            // material for everything solid and a transparent glass one for the panes.
            Material? basisLit = null;
            Material? basisGlass = null;

            // Searches every loaded material, in the scene or not, and keeps the first match of
            // each kind.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null) continue;
                string shader = m.shader.name;
                // The lit basis must be opaque: a render queue of 2450 or less and no alpha
                // clipping.
                if (basisLit == null && shader == "Universal Render Pipeline/Lit"
                    && m.renderQueue <= 2450 && !m.IsKeywordEnabled("_ALPHATEST_ON"))
                    basisLit = m;
                // Glass must be URP Lit, in the transparent queue range from 2900, and named with
                // glass in any case.
                if (basisGlass == null && shader == "Universal Render Pipeline/Lit"
                    && m.renderQueue >= 2900 && m.name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0)
                    basisGlass = m;
            }
            report.AppendLine("Materials: base=" + (basisLit != null ? basisLit.name : "new URP Lit")
                              + " glass=" + (basisGlass != null ? basisGlass.name : "new transparent"));

            // Each material is a stripped copy of the basis with a flat colour, metallic and
            // smoothness; gold is 0.8 metallic.
            matFloor   = Lit(basisLit, "JJ floor", new Color(0.020f, 0.020f, 0.024f), 0.10f, 0.92f);
            matMarble  = MarbleFloor(basisLit);
            matWall    = Lit(basisLit, "JJ wall", new Color(0.04f, 0.04f, 0.045f), 0f, 0.35f);
            matGloss   = Lit(basisLit, "JJ gloss black", new Color(0.025f, 0.025f, 0.03f), 0.30f, 0.85f);
            matGold    = Lit(basisLit, "JJ gold", Gold, 0.8f, 0.75f);
            matCeiling = Lit(basisLit, "JJ ceiling", new Color(0.06f, 0.06f, 0.065f), 0f, 0.2f);
            matAsphalt = Lit(basisLit, "JJ asphalt", new Color(0.10f, 0.10f, 0.105f), 0f, 0.15f);
            matConcrete= Lit(basisLit, "JJ paving", new Color(0.30f, 0.30f, 0.31f), 0f, 0.2f);

            // Warm strip lighting on the ceiling, on the unlit shader so it glows.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            // Without the URP Unlit shader, the strips fall back to a plain white lit material,
            // tinted warm on the next lines.
            matLightStrip = unlit != null ? new Material(unlit) : Lit(basisLit, "JJ light", Color.white, 0, 0);
            matLightStrip.color = new Color(1f, 0.94f, 0.82f);
            // URP shaders read _BaseColor, so it is set alongside color when present.
            if (matLightStrip.HasProperty("_BaseColor")) matLightStrip.SetColor("_BaseColor", new Color(1f, 0.94f, 0.82f));

            if (basisGlass != null)
            {
                matGlass = new Material(basisGlass) { name = "JJ smoked glass" };
                // a smoked tint, keeping the source alpha within 0.2 - 0.45
                var g = matGlass.HasProperty("_BaseColor") ? matGlass.GetColor("_BaseColor") : matGlass.color;
                // Tints to a smoked grey while clamping the source alpha, so 0.1 becomes 0.2 and
                // 0.8 becomes 0.45.
                var smoked = new Color(0.35f, 0.33f, 0.30f, Mathf.Clamp(g.a, 0.20f, 0.45f));
                matGlass.color = smoked;
                if (matGlass.HasProperty("_BaseColor")) matGlass.SetColor("_BaseColor", smoked);
            }
            else
            {
                // With no game glass, a lit copy is switched to a transparent surface by hand
                // through URP's surface, blend, render type, blending and depth-write properties,
                // the transparent keyword and queue 3000.
                matGlass = Lit(basisLit, "JJ smoked glass", new Color(0.20f, 0.20f, 0.20f, 0.30f), 0.2f, 0.95f);
                matGlass.SetFloat("_Surface", 1f);
                matGlass.SetFloat("_Blend", 0f);
                matGlass.SetOverrideTag("RenderType", "Transparent");
                matGlass.SetInt("_SrcBlend", 5);
                matGlass.SetInt("_DstBlend", 10);
                matGlass.SetInt("_ZWrite", 0);
                matGlass.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                matGlass.renderQueue = 3000;
            }
        }

        // The floor material with a generated 512 px marble texture.
        private static Material MarbleFloor(Material? lit)
        {
            var m = Lit(lit, "JJ marble floor", Color.white, 0.05f, 0.94f);
            var tex = MarbleTexture(512);
            // 2.4 m slabs across the 32 m x 21.6 m floor
            var scale = new Vector2(13.333333f, 9f);
            // With a 13.33 x 9 tiling, one texture repeat covers 2.4 m of floor: 32 / 2.4 and 21.6
            // / 2.4.
            m.mainTexture = tex;
            m.mainTextureScale = scale;
            // URP materials read _BaseMap; set both
            if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", tex); m.SetTextureScale("_BaseMap", scale); }
            return m;
        }

        // Black marble with cream veins, and a thin gold edge round every slab.
        private static Texture2D MarbleTexture(int size)
        {
            // Mip maps are generated so the slab pattern stays smooth at a distance with trilinear
            // filtering.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true) { name = "JJ marble" };
            var px = new Color[size * size];

            // Three colours only: an Ink ground, cream veins, gold slab edges.
            var vein   = new Color(0.78f, 0.66f, 0.42f);
            var gold   = new Color(0.72f, 0.56f, 0.26f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel position as 0 to 1 across the slab.
                    float nx = (float)x / size, ny = (float)y / size;
                    // Perlin turbulence, then a vein threaded through it
                    float turb = 0f, amp = 1f, freq = 3f;
                    // Five octaves of Perlin noise at frequencies 3, 6, 12, 24 and 48 with halving
                    // weights; the weights add up to 1.9375, the 1.94 used below to scale the
                    // ground shade between 0.85 and 1.15 of Ink.
                    for (int o = 0; o < 5; o++)
                    {
                        turb += amp * Mathf.PerlinNoise(nx * freq + 13.7f, ny * freq + 31.1f);
                        amp *= 0.5f; freq *= 2f;
                    }
                    // v is 0 where the sine crosses zero; the 22nd power of 1 - v keeps only a
                    // narrow line there, and the 5th power adds the faint halo.
                    float v = Mathf.Abs(Mathf.Sin((nx * 2.2f + ny * 1.1f + turb * 2.8f) * Mathf.PI * 2f));
                    float veinLine = Mathf.Pow(1f - v, 22f);

                    // a sharp vein line with a faint halo around it
                    var c = Color.Lerp(Ink * (0.85f + 0.3f * turb / 1.94f), vein,
                                       Mathf.Clamp01(veinLine * 0.85f + Mathf.Pow(1f - v, 5f) * 0.08f));

                    // Distance in pixels to the nearest slab edge: the outer 2 pixels are gold and
                    // the next 2 are darkened to 60 %. Tiles placed side by side put 4 gold pixels
                    // between slabs, about 19 mm at 2.4 m per 512 pixels.
                    int edge = Mathf.Min(Mathf.Min(x, size - 1 - x), Mathf.Min(y, size - 1 - y));
                    if (edge < 2) c = gold; else if (edge < 4) c *= 0.6f;
                    c.a = 1f;
                    px[y * size + x] = c;
                }
            }
            tex.SetPixels(px);
            // Apply uploads the pixels and builds the mip chain.
            tex.Apply(updateMipmaps: true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            return tex;
        }

        internal static Material Lit(Material? basis, string name, Color color, float metallic, float smoothness)
        {
            Material m;
            // Copying the basis keeps the game's shader and its settings; without one, a new
            // material uses URP Lit or, failing that, Standard.
            if (basis != null)
                m = new Material(basis);
            else
                m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            m.name = name;

            // Strip every texture the basis carried so the flat colour shows.
            foreach (var tex in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap",
                                       "_EmissionMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap" })
                if (m.HasProperty(tex)) m.SetTexture(tex, null);
            // The matching keywords are turned off too, so the shader neither samples the removed
            // maps nor clips by alpha.
            foreach (var kw in new[] { "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_OCCLUSIONMAP", "_EMISSION",
                                       "_PARALLAXMAP", "_DETAIL_MULX2", "_ALPHATEST_ON", "_SPECGLOSSMAP" })
                m.DisableKeyword(kw);

            // Both the legacy and the URP names for colour, metallic and smoothness are set when
            // present, so the values apply under either shader.
            m.color = color;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            return m;
        }

        // ---------------- building helpers ----------------

        private Transform Group(string name, Transform? parent = null)
        {
            var go = new GameObject(name);
            // Without a parent, the group goes under the showroom root; false makes it start at
            // the parent's origin.
            go.transform.SetParent(parent ?? frame, false);
            return go.transform;
        }

        private static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat, bool solid)
        {
            // The cube primitive is 1 m each way, so localScale is the size in metres, and its
            // BoxCollider fits that size.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = size;
            // Decorative parts lose the collider and cast no shadows; solid parts keep both.
            if (!solid)
            {
                var c = go.GetComponent<Collider>();
                if (c != null) Object.Destroy(c);
            }
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            if (!solid) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // Unity's Cylinder primitive is 2 m tall and 1 m across at scale (1,1,1); a solid
        // one gets a mesh collider in place of its capsule collider.
        private static void Cylinder(Transform parent, string name, Vector3 center, float radius, float height, Material mat, bool solid)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            // A podium ring of radius 2.85 m and height 0.34 m gets the scale (5.7, 0.17, 5.7).
            go.transform.localScale = new Vector3(radius * 2f, height / 2f, radius * 2f);
            var c = go.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
            // The mesh collider uses the cylinder mesh itself, so the disc is flat where a capsule
            // collider would be rounded.
            if (solid) go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static void AddLight(Transform parent, Vector3 pos, LightType type, Color color, float intensity, float range, Vector3 aim)
        {
            var go = new GameObject(type + " light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            // Vector3.forward is the up hint because the straight-down aims are parallel to
            // Vector3.up, which would give LookRotation no usable up.
            go.transform.localRotation = Quaternion.LookRotation(aim.normalized, Vector3.forward);
            var l = go.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            if (type == LightType.Spot) l.spotAngle = 55f;
            l.shadows = LightShadows.None;
        }

        private void Label(Transform parent, Vector3 pos, Vector3 facing, string text, float width, float height, Color color, FontStyles style)
        {
            var go = new GameObject("Label " + text);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            // The canvas faces away from facing; UI is seen from its -z side, so the text reads
            // from the facing side.
            go.transform.localRotation = Quaternion.LookRotation(-facing, Vector3.up);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var rt = go.GetComponent<RectTransform>();
            // 100 canvas units per metre: an 18 m x 0.95 m label is a 1800 x 95 rect scaled by
            // 0.01.
            rt.sizeDelta = new Vector2(width * 100f, height * 100f);
            rt.localScale = Vector3.one * 0.01f;
            // The font size starts at 80 % of the height in units, 76 for a 0.95 m label, and
            // auto-sizing may shrink it.
            Text(rt, text, width * 100f, height * 100f, height * 80f, color, style);
        }

        private TextMeshProUGUI Text(Transform parent, string value, float width, float height, float size, Color color, FontStyles style)
        {
            // Cloning the template carries over its font, material and components; the clone takes
            // the canvas's layer.
            var go = Object.Instantiate(template!.gameObject);
            go.name = value;
            go.layer = parent.gameObject.layer;
            // Kept inactive while its settings change, then activated below.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var text = go.GetComponent<TextMeshProUGUI>();
            text.enabled = true;
            text.raycastTarget = false;
            text.maskable = false;
            // Auto-size the text to fit its box.
            text.enableAutoSizing = true;
            // Auto-sizing picks a size from 1 up to the given size that fits the box, and with
            // word wrapping off, long names shrink to stay on one line.
            text.fontSizeMin = 1f;
            text.fontSizeMax = size;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.color = color;
            text.text = value;
            var tr = text.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.pivot = new Vector2(0.5f, 0.5f);
            tr.sizeDelta = new Vector2(width, height);
            tr.anchoredPosition3D = Vector3.zero;
            go.SetActive(true);
            // Build the text mesh now
            text.ForceMeshUpdate(ignoreActive: true, forceTextReparsing: true);
            return text;
        }

        // ---------------- measurement ----------------

        internal static Bounds LocalBounds(Transform root, Transform space)
        {
            // any marks that a point has been taken. With no meshes the result is a zero box,
            // which PlaceCar treats as nothing to show.
            bool any = false;
            Bounds b = default;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                if (mesh == null) continue;
                var mb = mesh.bounds;
                // All eight corners of each mesh's local box go through its world transform into
                // space, so rotated parts are measured correctly. Bit 1 picks the x sign, bit 2
                // the y sign and bit 4 the z sign, so c = 5 gives (+x, -y, +z).
                for (int c = 0; c < 8; c++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var p = space.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds the box, so the origin of space is not included
                    // unless a mesh reaches it.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        // Highest walkable ground below a point, ignoring steep faces, physics objects and players.
        private static float? GroundAt(Vector3 at, float startY)
        {
            float best = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(new Vector3(at.x, startY, at.z), Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                // Casts 8 m down from startY and keeps the highest hit that is not a physics
                // object, not under a root named with Player, and not steeper than a normal y of
                // 0.7, about 46 degrees.
                if (col == null || col.attachedRigidbody != null || hit.normal.y < 0.7f) continue;
                if (col.transform.root.name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (hit.point.y > best) best = hit.point.y;
            }
            return float.IsNegativeInfinity(best) ? null : best;
        }

        private void WriteReport()
        {
            // Any file error is logged as a warning and does not reach the caller.
            try
            {
                var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "PriviRo");
                // The folder is created if missing, and CustomCars.Report lines are added after
                // the showroom's own lines.
                Directory.CreateDirectory(dir);
                var text = new StringBuilder(report.ToString());
                foreach (var m in CustomCars.Report) text.AppendLine(m);
                File.WriteAllText(Path.Combine(dir, "showroom-report.txt"), text.ToString());
            }
            catch (Exception ex) { MelonLogger.Warning("Could not write showroom report: " + ex.Message); }
        }
    }
}
