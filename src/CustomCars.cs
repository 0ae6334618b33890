/*
 * Turns the models listed in cars.json into extra vehicle types the game can spawn, and enlarges
 * every vehicle's boot. Tick does nothing until the VehicleManager and its prefab list exist. From
 * then on it builds the templates once, through LoadTemplates, Build, Fit and SetupPaint. It then
 * registers them with the vehicle manager and the networked prefab list; OnSceneLoaded clears that
 * flag so registration runs again. Each tick also enlarges prefab boots, sweeps live vehicles to
 * grow their slot lists, and fits the storage menu to whatever storage is open. A Harmony patch on
 * StorageEntity.Awake grows boots as they wake, and every message goes through Note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;

namespace PriviRo
{
    // The game only knows the vehicles it was shipped with: a vehicle code has to
    // be in VehicleManager.VehiclePrefabs and in the networked spawnable prefabs
    // before it can be spawned.
    //
    // So this class keeps one inactive template per model, built at startup from a
    // donor vehicle by cloning it. Only the body is swapped - the donor's mesh
    // renderers are switched off and the glb's parts go in their place.
    //
    // The storage part lives here too: every vehicle's boot is grown to
    // StorageSlots slots, and the storage menu gets tiles enough to show them.
    internal static partial class CustomCars
    {
        /// <summary>
        /// Templates that built without error, in cars.json order. IsCustom matches codes against
        /// this list, so nothing in it can be picked as a donor.
        /// </summary>
        public static readonly List<CustomCar> Cars = new List<CustomCar>();
        /// <summary>
        /// Every line passed to Note, in the order written; each is also sent to the MelonLoader
        /// log.
        /// </summary>
        public static readonly List<string> Report = new List<string>();

        // The boot holds 40 slots; the game's storage menu has 20 tiles, so the
        // menu is given spare copies of its own last tile for the rest.
        public const int StorageSlots = 40;
        /// <summary>
        /// Menu tiles below this index are left to the game. FixStorageMenu only shows, hides or
        /// assigns tiles from here up, and switches to eight columns only when a storage has more
        /// slots than this.
        /// </summary>
        private const int VanillaMenuSlots = 20;

        /// <summary>
        /// Name prefix of the GameObjects that SplitWheels creates. PartsByQuadrant checks for it
        /// to tell whether a split has already happened.
        /// </summary>
        private const string WheelPrefix = "GARVOLIX wheel ";

        // --- build ------------------------------------------------------------
        private static bool templatesTried;
        /// <summary>
        /// Cleared by OnSceneLoaded, so every car in Cars is registered again on the next Tick
        /// after a scene change.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Inactive parent of every template, created once in LoadTemplates.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Unscaled time at which the next slot sweep of live vehicles may run.
        /// </summary>
        private static float nextSweep;
        /// <summary>
        /// Set by FindBaseMaterials before any model loads; either may stay null if no matching
        /// material is loaded. A null glassBase sends glass parts through the opaque branch of
        /// CarMaterial.
        /// </summary>
        private static Material litBase;
        private static Material glassBase;
        /// <summary>
        /// Holds names from cfg.WheelParts only while Fit runs FitWheels, and is reset in a finally
        /// block. When it is empty, PartsByQuadrant applies no name filter.
        /// </summary>
        private static string[] wheelNames = Array.Empty<string>();

        public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "PriviRo", "Cars");

        /// <summary>
        /// Both flags are set before the work they guard, so Ready means building and registering
        /// have been attempted. A build or registration that threw is not retried.
        /// </summary>
        internal static bool Ready => templatesTried && registered;

        /// <summary>
        /// Clearing menuEntity makes FixStorageMenu lay the menu out again for the next storage it
        /// sees, even if that storage has the same pointer.
        /// </summary>
        public static void OnSceneLoaded()
        {
            // The prefabs live in NetworkManager.SpawnablePrefabs, which is cleared
            // when the scene goes - redo it.
            registered = false;
            menuEntity = IntPtr.Zero;
        }

        /// <summary>
        /// Templates must be built before registration, because Register walks Cars. Any exception
        /// in one pass is caught and noted, and the next call tries again.
        /// </summary>
        public static void Tick()
        {
            VehicleManager vm = NetworkSingleton<VehicleManager>.Instance;
            if (vm == null || vm.VehiclePrefabs == null) return;
            try
            {
                if (!templatesTried)
                {
                    // Set first, so a cars.json that throws is reported once rather than on every
                    // tick.
                    templatesTried = true;
                    LoadTemplates(vm);
                }
                if (!registered)
                {
                    registered = true;
                    foreach (CustomCar car in Cars) Register(vm, car);
                }
                // Every prefab gets the big boot once, so vehicles made from it
                // start with it.
                if (patchedPrefabs.Count < vm.VehiclePrefabs.Count)
                {
                    // Prefabs are tracked by native pointer, so each one is changed once. The
                    // count check skips the loop once every prefab has been seen. Entries that are
                    // null or have no Storage are never added, so while any exist the loop keeps
                    // running; a registered custom car raises the count and is picked up.
                    foreach (LandVehicle v in vm.VehiclePrefabs)
                    {
                        if (v == null || v.Storage == null) continue;
                        if (patchedPrefabs.Add(v.Pointer))
                        {
                            v.Storage.SlotCount = StorageSlots;
                            v.Storage.DisplayRowCount = 5;
                        }
                    }
                }
                // At most one sweep per second through the manager's list. The scene-wide fallback
                // is slower because FindObjectsOfType is costly.
                if (Time.unscaledTime >= nextSweep)
                {
                    Il2CppSystem.Collections.Generic.List<LandVehicle> all = vm.AllVehicles;
                    if (all != null)
                    {
                        nextSweep = Time.unscaledTime + 1f;
                        foreach (LandVehicle v in all)
                            if (v != null)
                                EnsureSlots(v.Storage, v.vehicleCode);
                    }
                    else
                    {
                        // Without the manager's list, scan the scene, and slowly.
                        nextSweep = Time.unscaledTime + 10f;
                        foreach (LandVehicle v in UnityEngine.Object.FindObjectsOfType<LandVehicle>())
                            EnsureSlots(v.Storage, v.vehicleCode);
                    }
                }
                // Runs every tick, unthrottled. FixStorageMenu itself returns early unless the
                // menu instance or the opened storage has changed.
                FixStorageMenu();
            }
            catch (Exception ex) { Note("Vehicle features error: " + ex); }
        }

        /// <summary>
        /// The Folder directory is created if absent. With no cars.json the method returns and Cars
        /// stays empty. Malformed JSON makes Deserialize throw, which Tick catches and notes;
        /// because templatesTried is already set, the file is not read again.
        /// </summary>
        private static void LoadTemplates(VehicleManager vm)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, "cars.json");
            if (!File.Exists(path)) { Note("No cars.json in " + Folder); return; }
            // The options accept property names in any case, trailing commas and comments.
            var cfgs = JsonSerializer.Deserialize<List<CarConfig>>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip });
            if (cfgs == null) return;

            // Must come before any Build, because GlbLoader calls CarMaterial, which clones these
            // materials.
            FindBaseMaterials();

            // Inactive forever, so nothing in the scene ever treats a template as a
            // real vehicle; DontDestroyOnLoad keeps it across scene loads.
            holder = new GameObject("GARVOLIX custom vehicle templates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // One template at a time, so a model that fails to build still leaves the
            // others in place.
            foreach (CarConfig cfg in cfgs)
            {
                try
                {
                    // Measures build time per model for the report line.
                    float t = Time.realtimeSinceStartup;
                    CustomCar car = Build(vm, cfg);
                    if (car == null) continue;
                    Cars.Add(car);
                    Note($"{cfg.Name}: built from {cfg.File} on {cfg.Donor} in {Time.realtimeSinceStartup - t:F1}s");
                }
                catch (Exception ex) { Note($"{cfg.Name}: could not be built: {ex}"); }
            }
        }

        /// <summary>
        /// Returns null, after a Note, when the model file is missing, no donor is found, or the
        /// clone lacks a LandVehicle. Otherwise it returns a clone of the donor with new code, name
        /// and price, its body renderers off, the glb fitted in their place, and paint set up.
        /// </summary>
        private static CustomCar Build(VehicleManager vm, CarConfig cfg)
        {
            string file = Path.Combine(Folder, cfg.File);
            if (!File.Exists(file)) { Note(cfg.Name + ": model file missing (" + file + ")"); return null; }
            GameObject donor = FindDonor(vm, cfg.Donor);
            if (donor == null) { Note(cfg.Name + ": no game vehicle to build on (wanted " + cfg.Donor + ")"); return null; }
            // Overwritten with the donor actually chosen, so the build note names it even when the
            // fallback was used.
            cfg.Donor = donor.name;

            // The clone sits under the inactive holder, so it stays inactive in the hierarchy.
            // SetActive(true) only sets its own flag, so copies made from the template come out
            // active.
            GameObject go = UnityEngine.Object.Instantiate(donor, holder.transform);
            go.name = cfg.Key;
            go.SetActive(true);
            // Zeroed so the template's local space lines up with the holder, and bounds measured
            // relative to go are the car's own.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            LandVehicle lv = go.GetComponent<LandVehicle>();
            if (lv == null) { Note(cfg.Name + ": donor has no LandVehicle"); UnityEngine.Object.Destroy(go); return null; }
            lv.vehicleCode = cfg.Key;
            lv.vehicleName = cfg.Name;
            lv.vehiclePrice = cfg.Price;

            // The clone is measured first, because once the body is hidden, so is
            // everything the measured size is taken from.
            Bounds body = ShowroomMod.LocalBounds(go.transform, go.transform);
            // Only mesh and skinned mesh renderers are switched off, inactive children included.
            // Other Renderer types on the donor stay as they were.
            foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(true))
                if (rd.TryCast<MeshRenderer>() != null || rd.TryCast<SkinnedMeshRenderer>() != null)
                    rd.enabled = false;

            // The model is parented under the clone. Each of its materials comes from CarMaterial,
            // which is why base materials had to be found first.
            GameObject model = GlbLoader.Load(file, go.transform, CarMaterial);
            // Yaw is in degrees about the vertical axis, to turn a model that faces another way.
            model.transform.localRotation = Quaternion.Euler(0, cfg.Yaw, 0);
            Fit(cfg, go.transform, model.transform, lv, body);

            // Whatever the glb really measures, what lands on the floor has to be
            // car-sized. The correction scales the body and pulls the other visible
            // parts in by the same factor.
            Bounds now = ShowroomMod.LocalBounds(model.transform, go.transform);
            // Length is the model's longer horizontal side times the clone's z scale. A glb that
            // comes out 4.6 long passes untouched; one that comes out 460 long, as from a
            // centimetre-scaled file, falls outside 3 to 7 and is corrected.
            float lengthNow = Mathf.Max(now.size.x, now.size.z) * go.transform.lossyScale.z;
            if (lengthNow < 3f || lengthNow > 7f)
            {
                // The target is the donor body's length, clamped to 3.5 to 5.5. With a 4.2 body
                // and lengthNow 460, k = 4.2 / 460 ≈ 0.0091, and the model ends 4.2 long.
                float target = Mathf.Clamp(body.size.z * go.transform.lossyScale.z, 3.5f, 5.5f);
                float k = target / lengthNow;
                model.transform.localScale *= k;
                // Every mesh renderer was switched off above. Enabled ones outside the model are
                // therefore ones turned on or added since, and they get their position and scale
                // multiplied by k to stay in proportion.
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!mr.enabled || mr.transform.IsChildOf(model.transform)) continue;
                    mr.transform.localPosition *= k;
                    mr.transform.localScale *= k;
                }
                // After scaling, the model is centred on the donor body in x and z, and its lowest
                // point is set to the body's lowest point.
                Bounds after = ShowroomMod.LocalBounds(model.transform, go.transform);
                model.transform.localPosition += new Vector3(body.center.x - after.center.x,
                    body.min.y - after.min.y, body.center.z - after.center.z);
                Note($"{cfg.Name}: came out {lengthNow:F1} m long; corrected to {lengthNow * k:F1} m");
            }

            // A car is paintable only when cars.json names its paint material.
            if (cfg.Paint.Length > 0)
                SetupPaint(cfg, go, lv);

            return new CustomCar { Config = cfg, Template = go, Vehicle = lv };
        }

        // The donor's wheel positions decide where the model's own wheels stand.
        // With fewer than four donor wheels the model is simply sized to the
        // donor's body.
        private static void Fit(CarConfig cfg, Transform car, Transform model, LandVehicle lv, Bounds donorBody)
        {
            var donorWheels = new List<(Transform part, WheelCollider col, Vector3 pos)>();
            foreach (Wheel w in car.GetComponentsInChildren<Wheel>(true))
            {
                if (w == null) continue;
                Transform part = w.wheelModel != null ? w.wheelModel
                    : w.modelContainer != null ? w.modelContainer
                    : w.transform;
                if (part.IsChildOf(model)) continue;
                var col = w.wheelCollider != null ? w.wheelCollider : w.GetComponentInChildren<WheelCollider>(true);
                donorWheels.Add((part, col, car.InverseTransformPoint(part.position)));
            }
            if (donorWheels.Count < 4)
            {
                float k0 = SizeToBody(car, model, donorBody);
                Note($"{cfg.Name}: donor has {donorWheels.Count} wheels; sized to the donor body (x{k0:F3})");
                return;
            }

            float meanX = 0f, meanZ = 0f;
            foreach (var w in donorWheels) { meanX += w.pos.x; meanZ += w.pos.z; }
            meanX /= donorWheels.Count; meanZ /= donorWheels.Count;
            // Wheels ahead of the mean z count as front, the rest as rear. Donor wheels at z 1.4,
            // 1.4, -1.3 and -1.3 give meanZ 0.05, front 1.4 and rear -1.3.
            float front = Avg(donorWheels, w => w.pos.z > meanZ);
            float rear  = Avg(donorWheels, w => w.pos.z <= meanZ);
            // Empty entries are dropped and names trimmed. An empty WheelParts leaves the list
            // empty, which turns the name filter off.
            wheelNames = cfg.WheelParts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                FitWheels(cfg, car, model, donorWheels, donorBody, meanX, meanZ, front, rear);
            }
            finally { wheelNames = Array.Empty<string>(); }
        }

        // Sizes the model to the donor body and sets it in the body's place; returns the scale.
        private static float SizeToBody(Transform car, Transform model, Bounds donorBody)
        {
            // Scales the model so its longer horizontal side equals the donor body's z length. The
            // 0.01 floor avoids division by zero on an empty or flat model. A 4.5 body and a 2.25
            // model give k0 = 2.
            Bounds b0 = ShowroomMod.LocalBounds(model, car);
            float k0 = donorBody.size.z / Mathf.Max(0.01f, Mathf.Max(b0.size.x, b0.size.z));
            model.localScale *= k0;
            // Measured again after scaling, so the offset that follows centres it on the body in x
            // and z and rests its bottom on the body's bottom.
            b0 = ShowroomMod.LocalBounds(model, car);
            model.localPosition += new Vector3(donorBody.center.x - b0.center.x,
                donorBody.min.y - b0.min.y, donorBody.center.z - b0.center.z);
            return k0;
        }

        // The mean z of the wheels picked.
        private static float Avg(List<(Transform part, WheelCollider col, Vector3 pos)> list,
            Func<(Transform part, WheelCollider col, Vector3 pos), bool> pick)
        {
            float sum = 0f;
            int count = 0;
            foreach (var w in list)
            {
                if (!pick(w)) continue;
                sum += w.pos.z;
                count++;
            }
            // With no wheel picked the result is 0 rather than a division by zero.
            return count != 0 ? sum / count : 0f;
        }

        // The bounds of the model's wheel parts in each corner, or null when a
        // corner has none.
        private static Bounds[] Quadrants(Transform car, Transform model)
        {
            // Corners are numbered with 2 for z above the model's centre and 1 for x above it. So
            // 0 is low z and low x, 1 is low z and high x, 2 is high z and low x, and 3 is high z
            // and high x.
            List<Transform>[] parts = PartsByQuadrant(car, model);
            var result = new Bounds[4];
            for (int q = 0; q < 4; q++)
            {
                // One empty corner makes the whole result null, so callers get all four boxes or
                // none.
                if (parts[q].Count == 0) return null;
                bool first = true;
                foreach (Transform t in parts[q])
                {
                    // Each corner's box is the union, in car space, of the bounds of every part
                    // found in it.
                    Bounds b = ShowroomMod.LocalBounds(t, car);
                    if (first) { result[q] = b; first = false; }
                    else result[q].Encapsulate(b);
                }
            }
            return result;
        }

        // A wheel part is a low, small part at a corner. Once SplitWheels has made
        // wheel parts, only those count; when cars.json names the wheel parts, only
        // named ones do.
        private static List<Transform>[] PartsByQuadrant(Transform car, Transform model)
        {
            var parts = new[] { new List<Transform>(), new List<Transform>(), new List<Transform>(), new List<Transform>() };
            Bounds all = ShowroomMod.LocalBounds(model, car);
            Il2CppArrayBase<MeshFilter> filters = model.GetComponentsInChildren<MeshFilter>(true);
            // If any filter carries the wheel prefix, the model has already been split, and only
            // those parts are considered.
            bool split = false;
            foreach (MeshFilter mf in filters) split |= mf.name.StartsWith(WheelPrefix);
            foreach (MeshFilter mf in filters)
            {
                if (split && !mf.name.StartsWith(WheelPrefix)) continue;
                if (wheelNames.Length > 0 && !NamedWheelPart(mf.transform, model)) continue;
                Bounds b = ShowroomMod.LocalBounds(mf.transform, car);
                // A part must lie in the bottom 40% of the model's height, sit at least 20% of the
                // length and 20% of the width from the centre, and be no larger than 30% of the
                // length in any direction. For a model 4.5 long, 1.8 wide and 1.4 tall from y 0,
                // that means centre y ≤ 0.56, |dz| ≥ 0.9, |dx| ≥ 0.36 and no side over 1.35.
                if (b.center.y > all.min.y + all.size.y * 0.4f) continue;
                if (Mathf.Abs(b.center.z - all.center.z) < all.size.z * 0.2f) continue;
                if (Mathf.Abs(b.center.x - all.center.x) < all.size.x * 0.2f) continue;
                if (Mathf.Max(b.size.x, b.size.y, b.size.z) > all.size.z * 0.3f) continue;
                parts[(b.center.z > all.center.z ? 2 : 0) + (b.center.x > all.center.x ? 1 : 0)].Add(mf.transform);
            }
            return parts;
        }

        // Four parts from one glb, one per road wheel, by connectivity: faces that
        // share a welded corner are one part. Parts that belong to a wheel go onto
        // new meshes of their own; the rest stays on the source mesh. Returns false
        // when a wheel cannot be found this way.
        private static bool SplitWheels(Transform car, Transform model)
        {
            Bounds all = ShowroomMod.LocalBounds(model, car);
            int Quad(Vector3 d) => (d.z > all.center.z ? 2 : 0) + (d.x > all.center.x ? 1 : 0);

            var pieces = new List<Piece>();
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh src = mf.sharedMesh;
                // Meshes that cannot be read from script are skipped, so their faces never join
                // any piece.
                if (src == null || !src.isReadable) continue;
                Il2CppStructArray<Vector3> v = src.vertices;
                Il2CppStructArray<int> tr = src.triangles;
                // Vertices are carried into car space only for measuring. Welding below uses the
                // mesh's own coordinates.
                Matrix4x4 toCar = car.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var wv = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) wv[i] = toCar.MultiplyPoint3x4(v[i]);
                // Weld by position: the same corner stored once per face is one
                // vertex, and faces through it are connected.
                var weld = new Dictionary<(int, int, int), int>();
                var parent = new int[v.Length];
                // Union-find root lookup with path halving.
                int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
                for (int i = 0; i < v.Length; i++)
                {
                    // Positions rounded to 1/10000 of a unit. Vertices that land in the same cell
                    // share the first one's id, which merges corners duplicated for separate
                    // normals or UVs.
                    var key = (Mathf.RoundToInt(v[i].x * 10000), Mathf.RoundToInt(v[i].y * 10000), Mathf.RoundToInt(v[i].z * 10000));
                    if (!weld.TryGetValue(key, out int id)) weld[key] = id = i;
                    parent[i] = id;
                }
                // The three corners of every triangle are joined, so each connected surface ends
                // up under one root.
                for (int t = 0; t + 2 < tr.Length; t += 3)
                {
                    int a = Find(tr[t]), b = Find(tr[t + 1]), c = Find(tr[t + 2]);
                    if (a != b) parent[a] = b;
                    a = Find(a);
                    if (a != c) parent[a] = c;
                }

                var byPart = new Dictionary<int, Piece>();
                for (int t = 0; t + 2 < tr.Length; t += 3)
                {
                    int id = Find(tr[t]);
                    // One Piece per connected component per mesh. Tris keeps each face's start
                    // index into the triangle array, and Bounds covers the face corners in car
                    // space.
                    if (!byPart.TryGetValue(id, out Piece p)) { byPart[id] = p = new Piece { Filter = mf, Bounds = new Bounds(wv[tr[t]], Vector3.zero) }; pieces.Add(p); }
                    p.Tris.Add(t);
                    for (int k = 0; k < 3; k++) p.Bounds.Encapsulate(wv[tr[t + k]]);
                }
            }

            // A wheel is a low, upright piece at a corner; the tallest one in each
            // corner is taken.
            var target = new Bounds?[4];
            foreach (Piece p in pieces)
            {
                Bounds b = p.Bounds;
                if (b.center.y > all.min.y + all.size.y * 0.4f) continue;
                if (Mathf.Abs(b.center.z - all.center.z) < all.size.z * 0.2f) continue;
                if (Mathf.Abs(b.center.x - all.center.x) < all.size.x * 0.2f) continue;
                // Besides being low and at a corner, a tyre must be at least 12% of the model's
                // height. Its height and its z length must also agree within 20%, so it is round
                // seen from the side. The tallest candidate per corner wins.
                if (b.size.y < all.size.y * 0.12f) continue;
                if (Mathf.Abs(b.size.y - b.size.z) > 0.2f * b.size.y) continue;
                int q = Quad(b.center);
                if (target[q] == null || b.size.y > target[q].Value.size.y) target[q] = b;
            }
            // Leaving here with false means no mesh has been changed yet; all edits happen below.
            for (int q = 0; q < 4; q++) if (target[q] == null) return false;

            var extra = new Dictionary<MeshFilter, List<int>[]>();
            foreach (Piece p in pieces)
            {
                Bounds b = p.Bounds;
                int q = Quad(b.center);
                Bounds w = target[q].Value;
                // Half the tyre's height is used as its radius. With a tyre 0.7 tall, wr is 0.35,
                // so a piece's centre must be within 0.1225 of the tyre's centre in y and in z.
                float wr = w.size.y / 2;
                // Centred on the wheel, and no taller, longer or wider than one.
                if (Mathf.Abs(b.center.y - w.center.y) > wr * 0.35f) continue;
                if (Mathf.Abs(b.center.z - w.center.z) > wr * 0.35f) continue;
                // A piece must also overlap the tyre in x and be no wider than 1.5 tyre widths or
                // 0.8 radii, whichever is larger. It must be round within 35%, which catches rims,
                // hubs and the tyre itself.
                if (b.size.y > w.size.y * 1.15f || b.size.z > w.size.z * 1.15f) continue;
                if (b.max.x < w.min.x || b.min.x > w.max.x) continue;
                if (b.size.x > Mathf.Max(w.size.x * 1.5f, wr * 0.8f)) continue;
                if (Mathf.Abs(b.size.y - b.size.z) > 0.35f * Mathf.Max(b.size.y, b.size.z)) continue;
                if (!extra.TryGetValue(p.Filter, out var per))
                    extra[p.Filter] = per = new[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
                per[q].AddRange(p.Tris);
                p.Taken = true;
            }

            // A part lying wholly inside a wheel's box travels with that wheel.
            foreach (Piece p in pieces)
            {
                if (p.Taken) continue;
                Bounds b = p.Bounds;
                int q = Quad(b.center);
                if (!extra.TryGetValue(p.Filter, out var per) || per[q].Count == 0) continue;
                Bounds w = target[q].Value;
                float g = w.size.y * 0.025f;
                if (b.min.x < w.min.x - g || b.min.y < w.min.y - g || b.min.z < w.min.z - g ||
                    b.max.x > w.max.x + g || b.max.y > w.max.y + g || b.max.z > w.max.z + g) continue;
                per[q].AddRange(p.Tris);
                p.Taken = true;
            }

            foreach (var kv in extra)
            {
                MeshFilter mf = kv.Key;
                Mesh src = mf.sharedMesh;
                Il2CppStructArray<int> tr = src.triangles;
                // Face index is start index / 3, marking which faces have moved to a wheel mesh.
                bool[] used = new bool[tr.Length / 3];
                for (int q = 0; q < 4; q++)
                {
                    if (kv.Value[q].Count == 0) continue;
                    foreach (int st in kv.Value[q]) used[st / 3] = true;
                    // Each new wheel object is a sibling of the source with the same local
                    // transform, so its vertices, kept in the source's mesh space, land in the
                    // same place. It uses the source renderer's material.
                    var go = new GameObject(WheelPrefix + q + " " + mf.name);
                    go.transform.SetParent(mf.transform.parent, false);
                    go.transform.localPosition = mf.transform.localPosition;
                    go.transform.localRotation = mf.transform.localRotation;
                    go.transform.localScale = mf.transform.localScale;
                    go.AddComponent<MeshFilter>().sharedMesh = SubMesh(src, tr, kv.Value[q], go.name);
                    go.AddComponent<MeshRenderer>().sharedMaterial = mf.GetComponent<MeshRenderer>().sharedMaterial;
                }
                var rest = new List<int>();
                for (int t = 0; t + 2 < tr.Length; t += 3)
                    if (!used[t / 3]) { rest.Add(tr[t]); rest.Add(tr[t + 1]); rest.Add(tr[t + 2]); }
                // A source left with no faces is destroyed at once, so later lookups in the same
                // build no longer find it. Otherwise the moved faces are removed from its shared
                // mesh and its bounds recomputed.
                if (rest.Count == 0) UnityEngine.Object.DestroyImmediate(mf.gameObject);
                else { src.triangles = rest.ToArray(); src.RecalculateBounds(); }
            }
            Note($"Split {extra.Count} combined meshes into four wheels (tyre {target[0].Value.size.y:F2} model units tall)");
            return true;
        }

        // A mesh built from the given faces of another, with just the vertices
        // those faces use.
        private static Mesh SubMesh(Mesh source, int[] tris, List<int> starts, string name)
        {
            // Vertices are copied in order of first use, and remap turns old indices into new
            // ones. Normals and UVs are copied only when the source has one per vertex.
            Il2CppStructArray<Vector3> v = source.vertices;
            Il2CppStructArray<Vector3> n = source.normals;
            Il2CppStructArray<Vector2> uv = source.uv;
            var remap = new Dictionary<int, int>();
            var vs = new List<Vector3>();
            var ns = new List<Vector3>();
            var us = new List<Vector2>();
            var outTris = new int[starts.Count * 3];
            for (int f = 0; f < starts.Count; f++)
                for (int k = 0; k < 3; k++)
                {
                    int old = tris[starts[f] + k];
                    if (!remap.TryGetValue(old, out int idx))
                    {
                        remap[old] = idx = vs.Count;
                        vs.Add(v[old]);
                        if (n.Length == v.Length) ns.Add(n[old]);
                        if (uv.Length == v.Length) us.Add(uv[old]);
                    }
                    outTris[f * 3 + k] = idx;
                }
            var m = new Mesh { name = name };
            // Beyond 65000 vertices, 16-bit indices could not address them all, so 32-bit indices
            // are used.
            if (vs.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = vs.ToArray();
            if (ns.Count == vs.Count) m.normals = ns.ToArray();
            if (us.Count == vs.Count) m.uv = us.ToArray();
            m.triangles = outTris;
            m.RecalculateBounds();
            return m;
        }

        // The model's paint parts become the donor VehicleColor's body meshes, and
        // the starting colour is the game's colour nearest the model's own.
        private static void SetupPaint(CarConfig cfg, GameObject go, LandVehicle lv)
        {
            // The LandVehicle's Color reference is preferred; otherwise any VehicleColor on the
            // clone, inactive ones included.
            VehicleColor vc = lv.Color != null ? lv.Color : go.GetComponentInChildren<VehicleColor>(true);
            if (vc == null) { Note(cfg.Name + ": donor has no paint component; can't be repainted"); return; }
            // A part counts when its material is one of this mod's ("GARVOLIX ") and
            // carries one of the paint words.
            string[] words = cfg.Paint.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var bodyMeshes = new List<VehicleColor.BodyMesh>();
            Color? factoryShade = null;
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.enabled) continue;
                Material m = mr.sharedMaterial;
                if (m == null || !m.name.StartsWith("GARVOLIX ")) continue;
                bool mine = false;
                // The word search starts at the material name's fourth character and ignores case.
                foreach (string w in words) mine |= m.name.IndexOf(w, 3, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!mine) continue;
                // The first paint material found supplies the factory shade and is given metallic
                // 0.25 and smoothness 0.88. Later paint materials are not changed here.
                if (factoryShade == null)
                {
                    factoryShade = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.25f);
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.88f);
                }
                // Each part is registered on its first material slot only.
                bodyMeshes.Add(new VehicleColor.BodyMesh { Renderer = mr, MaterialIndex = 0 });
            }
            if (bodyMeshes.Count == 0)
            {
                Note(cfg.Name + ": no parts use a paint material named " + cfg.Paint + "; can't be repainted");
                return;
            }
            // Replaces the donor's body mesh list entirely, so the donor's hidden body is no
            // longer repainted.
            vc.BodyMeshes = new Il2CppReferenceArray<VehicleColor.BodyMesh>(bodyMeshes.ToArray());
            // The factory shade is whichever stock shade sits nearest the model's
            // own, and the vehicle opens in it until the player picks another.
            string colorName = vc.DefaultColor.ToString();
            Il2CppSystem.Collections.Generic.List<VehicleColors.VehicleColorData> lib =
                Singleton<VehicleColors>.Instance?.colorLibrary;
            if (lib != null && factoryShade != null)
            {
                float best = float.MaxValue;
                foreach (VehicleColors.VehicleColorData d in lib)
                {
                    if (d == null || d.color == EVehicleColor.Custom) continue;
                    Color c = d.MaterialColor;
                    // Squared RGB distance, with alpha ignored and the Custom entry skipped; on a
                    // tie the earlier entry stays. A shade of (0.8, 0.1, 0.1) is 0.01 from a stock
                    // (0.7, 0.1, 0.1) but 0.66 from black, so the first wins. Without a library,
                    // DefaultColor and its enum name stay.
                    float dist = (c.r - factoryShade.Value.r) * (c.r - factoryShade.Value.r)
                               + (c.g - factoryShade.Value.g) * (c.g - factoryShade.Value.g)
                               + (c.b - factoryShade.Value.b) * (c.b - factoryShade.Value.b);
                    if (dist < best) { best = dist; vc.DefaultColor = d.color; colorName = d.colorName; }
                }
            }
            Note($"{cfg.Name}: repaintable ({bodyMeshes.Count} paint parts), starts {colorName}");
        }

        /// <summary>
        /// True when t or any ancestor below the model root has a name containing one of
        /// wheelNames, ignoring case.
        /// </summary>
        private static bool NamedWheelPart(Transform t, Transform model)
        {
            for (Transform u = t; u != null && u != model; u = u.parent)
                foreach (string w in wheelNames)
                    if (u.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // --- registration -----------------------------------------------------
        private static void Register(VehicleManager vm, CustomCar car)
        {
            // The Contains check stops repeated registration after scene loads from adding the
            // template twice.
            if (!vm.VehiclePrefabs.Contains(car.Vehicle))
                vm.VehiclePrefabs.Add(car.Vehicle);
            // Without a NetworkObject or a NetworkManager, only the manager's prefab list is
            // updated, but the note is still written.
            NetworkObject netObject = car.Template.GetComponent<NetworkObject>();
            PrefabObjects prefabs = InstanceFinder.NetworkManager?.SpawnablePrefabs;
            if (netObject != null && prefabs != null)
            {
                // AddObject is found by name and first parameter; any further
                // parameters get true or their defaults.
                foreach (MethodInfo method in prefabs.GetType().GetMethods())
                {
                    ParameterInfo[] ps = method.GetParameters();
                    if (method.Name != "AddObject" || ps.Length == 0 || ps[0].ParameterType != typeof(NetworkObject)) continue;
                    object[] args = new object[ps.Length];
                    args[0] = netObject;
                    for (int i = 1; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType == typeof(bool) ? true : ps[i].DefaultValue;
                    method.Invoke(prefabs, args);
                    break;
                }
            }
            Note(car.Config.Name + ": registered as vehicle code " + car.Config.Key);
        }

        // The first ordinary game car whose code is in the comma-separated list,
        // else the most expensive one.
        private static GameObject FindDonor(VehicleManager vm, string wanted)
        {
            // Candidates exclude custom cars and any code IsOrdinaryGameCar rejects.
            var candidates = new List<LandVehicle>();
            foreach (LandVehicle v in vm.VehiclePrefabs)
                if (v != null && IsOrdinaryGameCar(v.vehicleCode))
                    candidates.Add(v);
            // Codes are tried in the order written in cars.json, trimmed and ignoring case. With
            // "van, sedan", a van prefab wins even if a sedan comes first in the prefab list.
            foreach (string code in wanted.Split(','))
                foreach (LandVehicle v in candidates)
                    if (string.Equals(v.vehicleCode, code.Trim(), StringComparison.OrdinalIgnoreCase))
                        return v.gameObject;
            // Sorted by price, highest first. With no candidates the result is null and Build
            // gives up.
            candidates.Sort((a, b) => b.vehiclePrice.CompareTo(a.vehiclePrice));
            return candidates.Count > 0 ? candidates[0].gameObject : null;
        }

        internal static bool IsOrdinaryGameCar(string code)
        {
            // Empty codes and this class's own codes are rejected, as are codes containing the
            // listed substrings in any case.
            if (string.IsNullOrEmpty(code) || IsCustom(code)) return false;
            string lower = code.ToLowerInvariant();
            return !lower.Contains("police") && !lower.Contains("cop") && !lower.Contains("shark");
        }

        internal static bool IsCustom(string code)
        {
            // Case-insensitive match against built templates. Before LoadTemplates has run, Cars
            // is empty and this is always false.
            foreach (CustomCar car in Cars)
                if (string.Equals(car.Config.Key, code, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // --- materials --------------------------------------------------------
        // An opaque and a glass URP Lit material from the game, to base the
        // model's materials on.
        private static void FindBaseMaterials()
        {
            // Resources.FindObjectsOfTypeAll also returns loaded materials that no scene object
            // uses.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || m.shader.name != "Universal Render Pipeline/Lit") continue;
                // The first URP Lit material in the opaque queue range without alpha test becomes
                // the opaque base. The first in the transparent range whose name contains "glass"
                // becomes the glass base. Later matches never replace them.
                if (litBase == null && m.renderQueue <= 2450 && !m.IsKeywordEnabled("_ALPHATEST_ON"))
                    litBase = m;
                if (glassBase == null && m.renderQueue >= 2900 && m.name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0)
                    glassBase = m;
            }
        }

        private static Material CarMaterial(string name, Color color, Texture2D tex, bool doubleSided)
        {
            // Glass is chosen by name: "wind", or "glass" or a "lights" prefix without "nonglass".
            string lower = name.ToLowerInvariant();
            bool glass = lower.Contains("wind")
                || (lower.Contains("glass") && !lower.Contains("nonglass"))
                || (lower.StartsWith("lights") && !lower.Contains("nonglass"));
            Material mat;
            if (glass && glassBase != null)
            {
                mat = new Material(glassBase) { name = "GARVOLIX " + name };
                // Names with "wind" get a dark tint at 55% alpha; other glass gets white at 30%.
                Color tint = lower.Contains("wind") ? new Color(0.08f, 0.09f, 0.1f, 0.55f) : new Color(1f, 1f, 1f, 0.3f);
                mat.color = tint;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
            }
            else
            {
                // Later rules override earlier ones, so a name that matches several takes the last
                // match. A name starting with "tire" always ends at metallic 0, smoothness 0.12.
                float metallic = 0f;
                float smoothness = 0.45f;
                if (lower.Contains("bodymustang1") || lower.StartsWith("body")) { metallic = 0.25f; smoothness = 0.88f; }
                if (lower.StartsWith("wheel") || lower.Contains("pearl") || lower.Contains("006ce")) { metallic = 0.8f; smoothness = 0.75f; }
                if (lower.StartsWith("tire")) { metallic = 0f; smoothness = 0.12f; }
                // Alpha is forced to 1 for opaque parts. The "GARVOLIX " prefix is what SetupPaint
                // looks for when it picks paint parts.
                mat = ShowroomMod.Lit(litBase, "GARVOLIX " + name, new Color(color.r, color.g, color.b, 1f), metallic, smoothness);
                if (tex != null)
                {
                    // The texture goes to whichever of the URP and legacy main texture properties
                    // the material has.
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                }
            }
            UnityEngine.Object.DontDestroyOnLoad(mat);
            return mat;
        }

        // --- storage ----------------------------------------------------------
        // Grows a storage's slot list to StorageSlots. Called every sweep for every
        // vehicle, hence no logging when nothing needs doing.
        internal static void EnsureSlots(StorageEntity storage, string what)
        {
            // Objects outside a loaded scene, such as prefab assets, are left alone; the Tick loop
            // sets their counts directly.
            if (storage == null || !storage.gameObject.scene.IsValid()) return;
            // SlotCount and row count are rewritten on every call, even when the list is already
            // full.
            storage.SlotCount = StorageSlots;
            storage.DisplayRowCount = 5;
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = storage.ItemSlots;
            if (slots == null) return;
            int had = slots.Count;
            if (had >= StorageSlots) return;
            // The owner comes from the storage itself, cast or wrapped from its pointer, so new
            // slots report to the same storage as the original ones.
            IItemSlotOwner owner = storage.TryCast<IItemSlotOwner>()
                ?? new IItemSlotOwner(storage.Pointer);
            for (int i = had; i < StorageSlots; i++)
            {
                ItemSlot slot = new ItemSlot();
                slot.SetSlotOwner(owner);
                if (!slots.Contains(slot)) slots.Add(slot);
            }
            // Logged once per label. A label with " (on wake)" is distinct from the plain code, so
            // each can appear once.
            if (loggedStorage.Add(what))
                Note($"Storage {what}: {had} -> {slots.Count} slots");
        }

        // --- the menu itself -------------------------------------------------
        // The storage menu's tile array is grown once per menu instance with copies
        // of its last tile. While a storage is open, the extra tiles show its extra
        // slots, and a boot bigger than the vanilla grid is laid out in eight columns.
        private static readonly HashSet<nint> patchedPrefabs = new HashSet<nint>();
        private static readonly HashSet<string> loggedStorage = new HashSet<string>();
        /// <summary>
        /// Pointer of the menu instance whose tile array was last grown, so each new instance is
        /// grown once.
        /// </summary>
        private static nint menuPtr;
        /// <summary>
        /// Pointer of the storage last laid out in the menu; Zero while the menu is closed.
        /// </summary>
        private static nint menuEntity;
        private static UnityEngine.UI.GridLayoutGroup.Constraint menuConstraint;
        /// <summary>
        /// The grid's own constraint, saved before the first change; -1 means not saved yet for
        /// this menu instance.
        /// </summary>
        private static int menuConstraintCount = -1;

        private static void FixStorageMenu()
        {
            StorageMenu menu = Singleton<StorageMenu>.Instance;
            if (menu == null) return;
            // A menu with 40 or more tiles is left as it is. Clones of the last tile start hidden
            // and sit under the same parent, so the grid lays them out after the originals.
            if (menu.Pointer != menuPtr)
            {
                menuPtr = menu.Pointer;
                // A new menu instance has its own grid, so its original constraint must be saved
                // afresh.
                menuConstraintCount = -1;
                Il2CppReferenceArray<ItemSlotUI> tiles = menu.SlotsUIs;
                if (tiles != null && tiles.Length > 0 && tiles.Length < StorageSlots)
                {
                    var grown = new Il2CppReferenceArray<ItemSlotUI>(StorageSlots);
                    for (int i = 0; i < tiles.Length; i++) grown[i] = tiles[i];
                    GameObject last = tiles[tiles.Length - 1].gameObject;
                    for (int i = tiles.Length; i < StorageSlots; i++)
                    {
                        GameObject tile = UnityEngine.Object.Instantiate(last, last.transform.parent);
                        tile.name = "GARVOLIX extra slot " + (i + 1);
                        tile.SetActive(false);
                        grown[i] = tile.GetComponent<ItemSlotUI>();
                    }
                    menu.SlotsUIs = grown;
                    Note($"Storage menu: {tiles.Length} -> {StorageSlots} slot tiles");
                }
            }
            if (!menu.IsOpen)
            {
                // Cleared on close, so reopening the same storage lays the menu out again.
                menuEntity = IntPtr.Zero;
                return;
            }
            StorageEntity open = menu.OpenedStorageEntity;
            nint entity = open != null ? open.Pointer : IntPtr.Zero;
            // Layout runs once per opened storage, not every tick.
            if (entity == menuEntity) return;
            menuEntity = entity;
            int count = open != null && open.ItemSlots != null ? open.ItemSlots.Count : 0;
            Il2CppReferenceArray<ItemSlotUI> uis = menu.SlotsUIs;
            // With a 40-slot boot, tiles 20 to 39 are shown and bound to slots 20 to 39. With a
            // 20-slot storage, they are all hidden.
            for (int i = VanillaMenuSlots; i < uis.Length; i++)
            {
                ItemSlotUI ui = uis[i];
                if (ui == null) continue;
                if (i < count)
                {
                    ui.gameObject.SetActive(true);
                    ui.AssignSlot(open.ItemSlots[i]);
                }
                else ui.gameObject.SetActive(false);
            }
            UnityEngine.UI.GridLayoutGroup grid = menu.SlotGridLayout;
            if (grid == null) return;
            if (menuConstraintCount < 0)
            {
                menuConstraint = grid.constraint;
                menuConstraintCount = grid.constraintCount;
            }
            // More than 20 slots switches to eight fixed columns, so 40 slots make five rows.
            // Otherwise the saved constraint is put back.
            if (count > VanillaMenuSlots)
            {
                grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 8;
                return;
            }
            grid.constraint = menuConstraint;
            grid.constraintCount = menuConstraintCount;
        }

        private static void Note(string line)
        {
            Report.Add(line);
            MelonLogger.Msg("[Vehicles] " + line);
        }

        /// <summary>
        /// A connected group of faces from one mesh. Bounds are in car space; Taken marks a piece
        /// already assigned to a wheel, and Tris holds face start indices.
        /// </summary>
        private sealed class Piece
        {
            public MeshFilter Filter;
            public Bounds Bounds;
            public bool Taken;
            public List<int> Tris = new List<int>();
        }

        // A vehicle's storage gets the big slot count before it builds its slot
        // list, and the list is grown right after.
        [HarmonyPatch(typeof(StorageEntity), "Awake")]
        private static class StorageAwakePatch
        {
            /// <summary>
            /// Only storages on or under a LandVehicle are changed. Exceptions are swallowed so the
            /// game's Awake always runs.
            /// </summary>
            private static void Prefix(StorageEntity __instance)
            {
                try { if (VehicleOf(__instance) != null) __instance.SlotCount = StorageSlots; }
                catch { }
            }

            /// <summary>
            /// After Awake has built the slot list, it is filled up to StorageSlots under a label
            /// ending " (on wake)".
            /// </summary>
            private static void Postfix(StorageEntity __instance)
            {
                try
                {
                    LandVehicle lv = VehicleOf(__instance);
                    if (lv != null) EnsureSlots(__instance, lv.vehicleCode + " (on wake)");
                }
                catch { }
            }

            /// <summary>
            /// Searches the storage's own object first, then each ancestor, and returns the nearest
            /// LandVehicle or null.
            /// </summary>
            private static LandVehicle VehicleOf(StorageEntity storage)
            {
                for (Transform t = storage.transform; t != null; t = t.parent)
                {
                    LandVehicle v = t.GetComponent<LandVehicle>();
                    if (v != null) return v;
                }
                return null;
            }
        }
    }
}
