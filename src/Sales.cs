using System.Collections.Generic;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace PriviRo
{
    // The cars the showroom sells and the purchase itself: the online balance pays, the
    // game's vehicle manager delivers the car, player-owned, to the delivery bay.
    internal static class Sales
    {
        // One car for sale; Key is the game's vehicle code.
        public sealed class Car
        {
            public string Key = "";
            public string Name = "";
            public int Price;
        }

        private const string ShopName = "JJ's Luxury Autos";

        private static readonly List<Car> cars = new List<Car>();
        private static Vector3 spawn;
        private static float yaw;

        // Every car for sale, in the order the showroom listed them (dearest first).
        public static IReadOnlyList<Car> Cars => cars;

        public static void Init(List<Car> list, Vector3 spawnAt, float spawnYaw)
        {
            // Each build replaces the list, so a rebuilt showroom never sells a car twice over.
            cars.Clear();
            cars.AddRange(list);
            spawn = spawnAt;
            yaw = spawnYaw;
            MelonLogger.Msg($"Sales: {cars.Count} cars for sale, delivered at {spawn.x:F2}, {spawn.y:F2}, {spawn.z:F2} facing {yaw:F0}");
        }

        // The price as the plaques and the dealer menu show it.
        public static string PriceText(int price) => price > 0 ? "$" + price.ToString("N0") : "Ask at the desk";

        // Buys one car. The answer is a sentence for the menu's status line; the result says
        // whether the car was delivered and paid for.
        public static bool Buy(Car car, out string answer)
        {
            if (car == null) { answer = "No car chosen."; return false; }

            // An unpriced car (a custom car without a Price) is not given away.
            if (car.Price <= 0)
            {
                answer = $"The {car.Name} has no price yet, so it can't be bought here.";
                MelonLogger.Warning("Sales: " + car.Key + " has no price; not sold.");
                return false;
            }

            // Both game managers must be there before anything is charged or spawned.
            var money = NetworkSingleton<MoneyManager>.Instance;
            var vm = NetworkSingleton<VehicleManager>.Instance;
            if (money == null || vm == null)
            {
                answer = "The dealership's systems are offline; try again in a moment.";
                MelonLogger.Warning("Sales: money or vehicle manager missing; " + car.Key + " not sold.");
                return false;
            }

            // Too little money: nothing is charged or spawned, and the answer says how much is
            // missing (rounded up to a whole dollar, so it is never shown as $0).
            float balance = money.onlineBalance;
            if (balance < car.Price)
            {
                int missing = Mathf.CeilToInt(car.Price - balance);
                answer = $"Not enough money for the {car.Name}: it costs {PriceText(car.Price)}, " +
                         $"your online balance is ${balance:N0}, ${missing:N0} short.";
                MelonLogger.Msg("Sales: " + car.Key + " refused, $" + missing.ToString("N0") + " short.");
                return false;
            }

            // Spawn first and charge only for a car that was really delivered.
            var vehicle = vm.SpawnAndReturnVehicle(car.Key, spawn, Quaternion.Euler(0f, yaw, 0f), true);
            if (vehicle == null)
            {
                answer = $"The {car.Name} could not be delivered; nothing was charged.";
                MelonLogger.Error("Sales: the game could not spawn vehicle code " + car.Key + ".");
                return false;
            }

            // The purchase goes through the game's transaction log as a negative amount.
            money.CreateOnlineTransaction(car.Name, -car.Price, 1f, "Bought at " + ShopName);
            answer = $"Bought the {car.Name} for {PriceText(car.Price)}. It is waiting at the delivery bay. " +
                     $"Balance: ${money.onlineBalance:N0}.";
            MelonLogger.Msg($"Sales: sold {car.Key} for ${car.Price:N0}, delivered at the bay.");
            return true;
        }
    }
}
