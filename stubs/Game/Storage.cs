// Stand-in for the game's storage: StorageEntity, item slots and the storage menu.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    // An interop interface: a wrapper over the object that owns the slots.
    public class IItemSlotOwner : Il2CppObjectBase
    {
        public IItemSlotOwner(System.IntPtr pointer) : base(pointer) { }
    }

    public class ItemSlot : Il2CppObjectBase
    {
        public IItemSlotOwner SlotOwner { get; private set; }
        public void SetSlotOwner(IItemSlotOwner owner) => SlotOwner = owner;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public int SlotCount { get; set; } = 20; // a vehicle boot's size in the game
        public int DisplayRowCount { get; set; } = 4;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        // On waking the storage builds SlotCount empty slots that it owns.
        public void Awake()
        {
            ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            var owner = new IItemSlotOwner(Pointer);
            for (int i = 0; i < SlotCount; i++)
            {
                var slot = new ItemSlot();
                slot.SetSlotOwner(owner);
                ItemSlots.Add(slot);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class ItemSlotUI : MonoBehaviour
    {
        public ItemSlot assignedSlot { get; private set; }
        public void AssignSlot(ItemSlot slot) => assignedSlot = slot;
    }

    public class StorageMenu : Singleton<StorageMenu>
    {
        public const int MenuSlots = 20;
        public Il2CppReferenceArray<ItemSlotUI> SlotsUIs { get; set; }
        public bool IsOpen { get; private set; }
        public StorageEntity OpenedStorageEntity { get; private set; }
        public UnityEngine.UI.GridLayoutGroup SlotGridLayout { get; set; }
        public GameObject Container { get; set; }

        // The menu's own 20 tiles show the storage's first slots; tiles past its count are hidden.
        public void Open(StorageEntity entity)
        {
            IsOpen = true;
            OpenedStorageEntity = entity;
            if (Container != null) Container.SetActive(true);
            int count = entity != null && entity.ItemSlots != null ? entity.ItemSlots.Count : 0;
            for (int i = 0; i < SlotsUIs.Length; i++)
            {
                var ui = SlotsUIs[i];
                if (ui == null) continue;
                if (i >= count) ui.gameObject.SetActive(false);
                else if (i < MenuSlots) { ui.gameObject.SetActive(true); ui.AssignSlot(entity.ItemSlots[i]); }
            }
        }

        public void CloseMenu()
        {
            IsOpen = false;
            OpenedStorageEntity = null;
            if (Container != null) Container.SetActive(false);
        }
    }
}
