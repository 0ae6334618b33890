using System;
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Il2CppTMPro;

namespace PriviRo
{
    // The sales computer's screen: a screen-space menu listing every car of Sales with its
    // price and a Buy button, a status line for the answer and a Close button. Built hidden
    // with the showroom; the computer's interaction opens it, Close or Escape hides it.
    //
    // Object names (for finding the parts):
    //  "JJ dealer menu" (canvas root) > "Panel" > "Car list" (ScrollRect) > "Content" >
    //  "Car <Key>" rows, each with "Name", "Price" and the button "Buy <Key>";
    //  "Panel" > "Status" (the answer) and the button "Close".
    internal static class DealerMenu
    {
        public const string RootName = "JJ dealer menu";

        // Panel layout in canvas units at the 1920 x 1080 reference resolution; "top" values
        // are measured down from the top edge of the parent.
        private const float PanelW = 980f, PanelH = 800f;
        private const float ListTop = 136f, ListW = 920f, ListH = 500f;
        private const float RowH = 72f, RowGap = 6f;

        private static readonly Color Warn = new Color(1f, 0.45f, 0.40f);

        private static GameObject? root;
        private static TextMeshProUGUI? template;
        private static TextMeshProUGUI? status;
        private static ScrollRect? scroll;
        private static bool open;

        public static void Init(TextMeshProUGUI? textTemplate)
        {
            // A menu left from an earlier build is closed (so the camera and mouse come back)
            // and destroyed; the new one lists the current Sales cars.
            if (open) Close();
            if (root != null) Object.Destroy(root);
            root = null;
            status = null;
            scroll = null;
            template = textTemplate;
            if (template == null)
            {
                MelonLogger.Warning("Dealer menu: no text template; the sales computer has no menu.");
                return;
            }

            // The root is hidden first, so the menu never shows while it is being built.
            root = new GameObject(RootName);
            root.SetActive(false);
            root.layer = template.gameObject.layer;

            // An overlay canvas above the game's HUD, with a raycaster so its buttons take clicks.
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            root.AddComponent<GraphicRaycaster>();

            // The black panel, centred on the screen, under the showroom's title.
            var panel = Panel(root.transform, "Panel", ShowroomMod.Ink);
            Centre(panel.rectTransform, PanelW, PanelH);
            var p = panel.transform;
            Text(p, "Title", "JJ'S LUXURY AUTOS", 0f, 28f, PanelW - 60f, 64f, 48f, ShowroomMod.Gold, FontStyles.Bold, TextAlignmentOptions.Center);

            // The list: a masked viewport that scrolls vertically when the rows are taller than it.
            var list = Panel(p, "Car list", new Color(0f, 0f, 0f, 0.35f));
            Place(list.rectTransform, 0f, ListTop, ListW, ListH);
            list.gameObject.AddComponent<RectMask2D>();
            var content = Panel(list.transform, "Content", new Color(0f, 0f, 0f, 0f));
            var cars = Sales.Cars;
            Place(content.rectTransform, 0f, 0f, ListW, Mathf.Max(ListH, cars.Count * RowH));
            scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = list.rectTransform;
            scroll.content = content.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30f;

            // One row per car: name on the left, the price as the plaques show it, a Buy button.
            for (int i = 0; i < cars.Count; i++)
                Row(content.transform, cars[i], i);

            // The status line shows the answer of the last purchase; it may take two lines.
            status = Text(p, "Status", "", 0f, ListTop + ListH + 14f, PanelW - 60f, 64f, 24f, Color.white,
                          FontStyles.Normal, TextAlignmentOptions.Center, wrap: true);

            MakeButton(p, "Close", "CLOSE", 0f, PanelH - 84f, 220f, 56f, new Color(0.16f, 0.16f, 0.17f), ShowroomMod.Gold,
                   new Action(Close));

            MelonLogger.Msg("Dealer menu built: " + cars.Count + " cars.");
        }

        // Shows the menu, frees the mouse and stops the camera looking around.
        public static void Open()
        {
            if (root == null)
            {
                MelonLogger.Warning("Dealer menu: not built, nothing to open.");
                return;
            }
            root.SetActive(true);
            open = true;
            // Start at the top of the list with the balance on the status line.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            var money = NetworkSingleton<MoneyManager>.Instance;
            SetStatus(money != null ? $"Online balance: ${money.onlineBalance:N0}. Choose a car to buy." : "Choose a car to buy.", Color.white);

            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null)
            {
                cam.SetCanLook(false);
                cam.FreeMouse();
            }
        }

        // Hides the menu and gives the camera and the mouse back to the game.
        public static void Close()
        {
            if (!open) return;
            open = false;
            if (root != null) root.SetActive(false);
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null)
            {
                cam.SetCanLook(true);
                cam.LockMouse();
            }
        }

        // Called every frame: Escape closes an open menu.
        public static void Tick()
        {
            if (!open) return;
            // The scene unload destroys the menu with everything else; nothing is left to close.
            if (root == null) { open = false; return; }
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private static void Buy(Sales.Car car)
        {
            // The answer goes to the status line: gold for a sale, red for a refusal.
            bool sold = Sales.Buy(car, out var answer);
            SetStatus(answer, sold ? ShowroomMod.Gold : Warn);
        }

        private static void SetStatus(string text, Color color)
        {
            if (status == null) return;
            status.text = text;
            status.color = color;
            status.ForceMeshUpdate(ignoreActive: true, forceTextReparsing: true);
        }

        // ---------------- building helpers ----------------

        private static void Row(Transform content, Sales.Car car, int index)
        {
            // Alternate shades keep long lists readable.
            var shade = index % 2 == 0 ? new Color(0.10f, 0.10f, 0.11f) : new Color(0.14f, 0.14f, 0.15f);
            var row = Panel(content, "Car " + car.Key, shade);
            Place(row.rectTransform, 0f, index * RowH, ListW - 20f, RowH - RowGap);
            var t = row.transform;
            float h = RowH - RowGap;
            // x is measured from the row's centre: the name fills the left, the price and the
            // button sit on the right.
            Text(t, "Name", car.Name, -175f, 0f, 510f, h, 30f, Color.white, FontStyles.Bold, TextAlignmentOptions.Left);
            Text(t, "Price", Sales.PriceText(car.Price), 200f, 0f, 220f, h, 28f, ShowroomMod.Gold, FontStyles.Normal, TextAlignmentOptions.Right);
            var buy = MakeButton(t, "Buy " + car.Key, "BUY", 375f, 8f, 110f, h - 16f, ShowroomMod.Gold, ShowroomMod.Ink, new Action(() => Buy(car)));
            // An unpriced car can't be bought here; its row still lists it.
            buy.interactable = car.Price > 0;
        }

        // A GameObject with an Image; the Image gives it its RectTransform.
        private static Image Panel(Transform parent, string name, Color color)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            var img = go.AddComponent<Image>();
            go.transform.SetParent(parent, false);
            img.color = color;
            return img;
        }

        // Anchors rt at the top centre of its parent, top units down, x units off centre.
        private static void Place(RectTransform rt, float x, float top, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition3D = new Vector3(x, -top, 0f);
        }

        private static void Centre(RectTransform rt, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition3D = Vector3.zero;
        }

        private static Button MakeButton(Transform parent, string name, string label, float x, float top, float w, float h,
                                     Color fill, Color ink, Action onClick)
        {
            var img = Panel(parent, name, fill);
            Place(img.rectTransform, x, top, w, h);
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // Wrapped for Il2Cpp, as the computer's interaction is.
            b.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(onClick));
            Text(img.transform, "Label", label, 0f, 0f, w, h, h * 0.5f, ink, FontStyles.Bold, TextAlignmentOptions.Center);
            return b;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, string value, float x, float top, float w, float h,
                                            float size, Color color, FontStyles style, TextAlignmentOptions align, bool wrap = false)
        {
            // A clone of a game text keeps its font and material, as the showroom's labels do. It
            // stays inactive while it is reparented and reset.
            var go = Object.Instantiate(template!.gameObject);
            go.name = name;
            go.layer = parent.gameObject.layer;
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var text = go.GetComponent<TextMeshProUGUI>();
            text.enabled = true;
            // Clicks go to the buttons' images, not to their labels; the texts are clipped by the
            // list's mask when they scroll out of it.
            text.raycastTarget = false;
            text.maskable = true;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = size;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.enableWordWrapping = wrap;
            text.color = color;
            text.text = value;
            Place(text.rectTransform, x, top, w, h);
            go.SetActive(true);
            text.ForceMeshUpdate(ignoreActive: true, forceTextReparsing: true);
            return text;
        }
    }
}
