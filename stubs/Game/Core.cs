// Stand-in for the game's singletons, money, interactables, player camera and one object-script type.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.DevUtilities
{
    // The game's singletons: the live instance is the one active in the scene.
    public abstract class Singleton<T> : MonoBehaviour where T : Object
    {
        public static T Instance => Object.FindObjectOfType<T>();
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : Object
    {
        public static T Instance => Object.FindObjectOfType<T>();
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : Object
    {
        public static T Instance => Object.FindObjectOfType<T>();
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : DevUtilities.NetworkSingleton<MoneyManager>
    {
        public float onlineBalance { get; set; }

        // A purchase passes a negative unit amount.
        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            onlineBalance += _unit_Amount * _quantity;
        }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public string message { get; private set; } = "Interact";
        public float MaxInteractionRange { get; set; } = 5f;
        public UnityEvent onInteractStart { get; set; } = new UnityEvent();

        public void SetMessage(string text) => message = text;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public bool canLook { get; private set; } = true;

        // In play the cursor is locked to the view.
        public void Awake() => LockMouse();
        public void SetCanLook(bool c) => canLook = c;
        public void FreeMouse() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        public void LockMouse() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class GridItem : MonoBehaviour { }
}
