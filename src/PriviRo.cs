/*
 * Plain data holders that pair per-car settings with a Unity template object and a game vehicle.
 */
using UnityEngine;
using Il2CppScheduleOne.Vehicles;

namespace PriviRo;

internal sealed class CarConfig
{
    /// <summary>
    /// Strings default to empty, not null, and ForSale defaults to true.
    /// </summary>
    public string File { get; set; } = "";
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Donor { get; set; } = "";
    public string Credit { get; set; } = "";
    public bool ForSale { get; set; } = true;
    public int Price { get; set; }
    public float Yaw { get; set; }
    public string WheelParts { get; set; } = "";
    public string Paint { get; set; } = "";
}

internal sealed class CustomCar
{
    public CarConfig Config = new CarConfig();
    /// <summary>
    /// Starts null, as does Vehicle; only Config is initialized.
    /// </summary>
    public GameObject Template;
    public LandVehicle Vehicle;
}
