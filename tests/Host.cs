using System;
using System.IO;
using HarmonyLib;
using HostStandIn;
using MelonLoader.Utils;
using PriviRo;
using UnityEngine;
using Xunit;

// The mod's state is static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // What the loader and the game do for every test. cars.json is read once per process, as
    // in the game, so all tests share one UserData with these custom cars:
    //  jj_long   "Long Tourer"     separate wheels on a 3.0 m wheelbase, on the Sedan, paint BodyPaint
    //  jj_merged "Merged Roadster" wheels merged into the body, on the Coupe, paint word no part has
    //  jj_ghost  "Ghost"           its model file is missing
    //  jj_broken "Broken"          its model file is no glb
    internal static class Host
    {
        public static readonly string UserData = Path.Combine(Path.GetTempPath(), "priviro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ReportPath = Path.Combine(UserData, "PriviRo", "showroom-report.txt");
        public static readonly string GroundPath = Path.Combine(UserData, "PriviRo", "ground.json");
        private static readonly StringWriter log = new StringWriter();

        static Host()
        {
            string cars = Path.Combine(UserData, "PriviRo", "Cars");
            Directory.CreateDirectory(cars);
            Glb.Car(Path.Combine(cars, "long.glb"), 3.0f);
            Glb.Car(Path.Combine(cars, "merged.glb"), 2.7f, merged: true);
            File.WriteAllText(Path.Combine(cars, "broken.glb"), "not a model");
            File.WriteAllText(Path.Combine(cars, "cars.json"), @"[
  { ""File"": ""long.glb"", ""Key"": ""jj_long"", ""Name"": ""Long Tourer"", ""Donor"": ""Sedan"", ""Price"": 95000, ""Paint"": ""BodyPaint"", ""Credit"": ""test model"" },
  { ""File"": ""merged.glb"", ""Key"": ""jj_merged"", ""Name"": ""Merged Roadster"", ""Donor"": ""Coupe"", ""Price"": 60000, ""Paint"": ""Chrome"" },
  { ""File"": ""ghost.glb"", ""Key"": ""jj_ghost"", ""Name"": ""Ghost"", ""Price"": 1000 },
  { ""File"": ""broken.glb"", ""Key"": ""jj_broken"", ""Name"": ""Broken"", ""Price"": 1000 },
]");
            MelonEnvironment.UserDataDirectory = UserData;
            Console.SetOut(log);
            // The loader applies the mod's Harmony patches once.
            new Harmony("PriviRo").PatchAll(typeof(ShowroomMod).Assembly);
        }

        // A fresh mod in a freshly loaded scene, with ground.json as given (null: none); then
        // frames until the report is written and two seconds more, so the after-build checks run.
        public static ShowroomMod Start(string ground = null, string scene = "Main", bool build = true)
        {
            log.GetStringBuilder().Clear();
            if (ground == null) File.Delete(GroundPath); else File.WriteAllText(GroundPath, ground);
            File.Delete(ReportPath);
            var mod = new ShowroomMod();
            Game.Start(mod);
            Game.LoadScene(scene);
            if (build)
            {
                Game.RunUntil(() => File.Exists(ReportPath), 70f);
                Game.RunUntil(() => false, 2.5f);
            }
            return mod;
        }

        public static string Log => log.ToString();
        public static string Report => File.Exists(ReportPath) ? File.ReadAllText(ReportPath) : "";
        public static GameObject Showroom => GameObject.Find("JJ_Luxury_Autos_Showroom");

        // How often text occurs in s.
        public static int Count(string s, string text)
        {
            int n = 0;
            for (int i = s.IndexOf(text, StringComparison.Ordinal); i >= 0; i = s.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
