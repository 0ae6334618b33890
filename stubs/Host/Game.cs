// Stand-in for the loader and the game's run loop: starting the mod, loading scenes, frames, player actions.
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace HostStandIn
{
    public static partial class Game
    {
        public static MelonMod Mod { get; private set; }

        public static void Start(MelonMod mod)
        {
            Mod = mod;
            mod.OnInitializeMelon();
        }

        // Drops every object not kept with DontDestroyOnLoad, builds the scene, then tells the mod.
        public static void LoadScene(string name)
        {
            Engine.UnloadScene();
            int index = 0;
            if (name == "Main") { MainScene.Build(); index = 1; }
            else new GameObject("Menu Camera", typeof(Camera)).tag = "MainCamera";
            Mod?.OnSceneWasLoaded(index, name);
        }

        public static void Frame(float dt = 0.1f)
        {
            Engine.Advance(dt);
            Mod?.OnUpdate();
        }

        // Runs frames until done() holds (true) or maxSeconds of game time pass (false).
        public static bool RunUntil(Func<bool> done, float maxSeconds, float dt = 0.1f)
        {
            for (float t = 0f; t < maxSeconds; t += dt)
            {
                if (done()) return true;
                Frame(dt);
            }
            return done();
        }

        // The player uses an interactable: only a live, active one responds.
        public static void Interact(InteractableObject o)
        {
            if (o == null || !o.enabled || !o.gameObject.activeInHierarchy) return;
            o.onInteractStart?.Invoke();
        }

        public static void OpenStorage(StorageEntity s) => Singleton<StorageMenu>.Instance.Open(s);

        public static void CloseStorage() => Singleton<StorageMenu>.Instance.CloseMenu();

        public static void MoveCamera(Vector3 worldPosition) => Camera.main.transform.position = worldPosition;
    }
}
