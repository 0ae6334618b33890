// Stand-in for the player's hands on the UI: clicking a button and pressing a key.
using UnityEngine;
using UnityEngine.UI;

namespace HostStandIn
{
    public static partial class Game
    {
        // Clicks b as a player would: only a live button, enabled, active in the hierarchy and
        // interactable, responds.
        public static void Click(Button b)
        {
            if (b == null || !b.enabled || !b.interactable || !b.gameObject.activeInHierarchy) return;
            b.onClick.Invoke();
        }

        // The key is down during the next Frame() only: Engine.Advance counts the frame up
        // before the mod's OnUpdate runs.
        public static void PressKey(KeyCode k) => Input.Press(k, Time.frameCount + 1);
    }
}
