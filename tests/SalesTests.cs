/*
 * Drives a hosted game through the sales computer's menu: opening it, checking its rows against
 * the scene's priced cars plus two custom ones, closing it, and buying with or without enough
 * money. Each test calls Host.Start first. The menu's rows, buttons and status text are then
 * reached by fixed child paths, so renaming a UI object breaks these helpers.
 */
using System.Linq;
using HostStandIn;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // Jobs 8 and 9: the dealer menu at the sales computer, and buying a car from it.
    public class SalesTests
    {
        /// <summary>
        /// A bought car must appear within 0.01 units of this point.
        /// </summary>
        static readonly Vector3 Bay = new Vector3(-46.45f, -1.50f, -31.62f);
        static VehicleManager Vm => NetworkSingleton<VehicleManager>.Instance;
        static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
        /// <summary>
        /// Null whenever the menu is closed, which the tests use as the open or closed check.
        /// </summary>
        static GameObject MenuRoot => GameObject.Find("JJ dealer menu");

        static void OpenMenu() => Game.Interact(GameObject.Find("JJ sales computer").GetComponent<InteractableObject>());
        /// <summary>
        /// Rows and buy buttons are named after the vehicle code, e.g. "Car Sedan" holding "Buy
        /// Sedan".
        /// </summary>
        static Transform Row(string key) => MenuRoot.transform.Find("Panel/Car list/Content/Car " + key);
        static string Text(Transform t, string path) => t.Find(path).GetComponent<TextMeshProUGUI>().text;
        static string Status => Text(MenuRoot.transform, "Panel/Status");
        static void Buy(string key) => Game.Click(Row(key).Find("Buy " + key).GetComponent<Button>());
        /// <summary>
        /// Filters on ownership too, so unowned cars of the same model don't count.
        /// </summary>
        static LandVehicle[] Owned(string key) => Vm.AllVehicles.Where(v => v.vehicleCode == key && v.IsPlayerOwned).ToArray();

        [Fact]
        public void ComputerOpensMenuOfEveryCarForSaleAndCloseOrEscapeShutsIt()
        {
            Host.Start();
            Assert.Null(MenuRoot);
            OpenMenu();
            Assert.NotNull(MenuRoot);
            // Opening the menu frees the cursor and stops camera look; closing must restore both.
            Assert.False(PlayerSingleton<PlayerCamera>.Instance.canLook);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Five ordinary game cars (no police car, none of Rain's, none unpriced) and the two built custom cars.
            var expected = MainScene.Cars.Where(c => c.price > 0 && c.code != "Police_Cruiser" && c.code != "Cyber_Truck")
                .Select(c => (c.code, c.name, c.price)).Concat(new[] { ("jj_long", "Long Tourer", 95000), ("jj_merged", "Merged Roadster", 60000) });
            // Exactly seven rows, so no car may be listed twice or fall outside the expected set.
            Assert.Equal(7, MenuRoot.transform.Find("Panel/Car list/Content").childCount);
            foreach (var (key, name, price) in expected)
                Assert.Equal((name, "$" + price.ToString("N0")), (Text(Row(key), "Name"), Text(Row(key), "Price")));

            Game.Click(MenuRoot.transform.Find("Panel/Close").GetComponent<Button>());
            Assert.Null(MenuRoot);
            Assert.True(PlayerSingleton<PlayerCamera>.Instance.canLook);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            OpenMenu();
            // A frame passes after opening and again after the Escape press before each check.
            Game.Frame();
            Assert.NotNull(MenuRoot);
            Game.PressKey(KeyCode.Escape);
            Game.Frame();
            Assert.Null(MenuRoot);
            Assert.True(PlayerSingleton<PlayerCamera>.Instance.canLook);
        }

        [Fact]
        public void BuyingDeliversTheCarPlayerOwnedAtTheBayAndCharges()
        {
            Host.Start();
            OpenMenu();
            Buy("Sedan");
            LandVehicle car = Assert.Single(Owned("Sedan"));
            Assert.True(Vector3.Distance(Bay, car.transform.position) < 0.01f);
            // Compares facing directions rather than whole rotations: the car must face forward
            // turned 210 degrees about the vertical axis.
            Assert.True(Vector3.Distance(Quaternion.Euler(0f, 210f, 0f) * Vector3.forward, car.transform.forward) < 0.001f);
            Assert.Equal(MainScene.StartBalance - 18500f, Money.onlineBalance);
            Assert.Contains("Bought the Family Sedan", Status);
        }

        [Fact]
        public void WithoutEnoughMoneyOrNoDeliveryNothingChanges()
        {
            Host.Start();
            OpenMenu();
            int vehicles = Vm.AllVehicles.Count;
            Buy("jj_long");
            Assert.Equal(vehicles, Vm.AllVehicles.Count);
            Assert.Equal(MainScene.StartBalance, Money.onlineBalance);
            Assert.Contains("Not enough money for the Long Tourer", Status);
            Assert.Contains("$45,000 short", Status);

            // A car the game can't spawn is not charged either.
            var net = InstanceFinder.NetworkManager.SpawnablePrefabs.Prefabs;
            // Without its network prefab the Van can't be spawned, and that purchase must leave
            // both the vehicle count and the balance unchanged.
            net.Remove(Vm.GetVehiclePrefab("Van").GetComponent<NetworkObject>());
            Buy("Van");
            Assert.Equal((vehicles, MainScene.StartBalance), (Vm.AllVehicles.Count, Money.onlineBalance));
            Assert.Contains("could not be delivered; nothing was charged", Status);

            // Exactly the price is enough, for a custom car too.
            Money.onlineBalance = 95000f;
            Buy("jj_long");
            Assert.Single(Owned("jj_long"));
            Assert.Equal(0f, Money.onlineBalance);
        }
    }
}
