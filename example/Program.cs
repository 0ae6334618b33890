// The start: what the loader and the game do for the mod, on the stand-in host (stubs/).
// Usage: dotnet run --project example -- [UserData folder]
using System;
using System.IO;
using HarmonyLib;
using HostStandIn;
using MelonLoader.Utils;
using UnityEngine;

// The UserData folder holds PriviRo/Cars/cars.json, PriviRo/ground.json and the report.
MelonEnvironment.UserDataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "UserData");
string report = Path.Combine(MelonEnvironment.UserDataDirectory, "PriviRo", "showroom-report.txt");
if (File.Exists(report)) File.Delete(report);

// The loader: create the mod and apply its Harmony patches.
Game.Start(new PriviRo.ShowroomMod());
new Harmony("PriviRo").PatchAll(typeof(PriviRo.ShowroomMod).Assembly);

// The game: load Main and run frames until the showroom stands, or the mod gives up
// (it waits 60 s for a game text) and the report stays unwritten.
Game.LoadScene("Main");
bool built = Game.RunUntil(() => File.Exists(report), 65f);
// A few seconds more, so the mod's after-build checks run once.
Game.RunUntil(() => false, 3f);

Console.WriteLine();
Console.WriteLine(built ? "--- " + report : "--- no report written");
if (built) Console.WriteLine(File.ReadAllText(report));
