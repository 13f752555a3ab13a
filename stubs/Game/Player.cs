// Stand-in for the game (Il2CppScheduleOne.PlayerScripts): the player, its camera and its hotbar inventory.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local;
        public static readonly Il2CppSystem.Collections.Generic.List<Player> PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();

        public string PlayerCode;
        public bool IsInVehicle;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public bool CanLook { get; private set; } = true;
        public Camera Camera => GetComponent<Camera>();

        public void SetCanLook(bool c) => CanLook = c;
    }

    public class HotbarSlot : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ItemInstance ItemInstance;
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        // Adds (or with a negative change takes) items; the slot empties at zero.
        public void ChangeQuantity(int change)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int HotbarSize = 8;
        public readonly Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = NewHotbar();
        public int EquippedSlotIndex = -1;
        public HotbarSlot equippedSlot => EquippedSlotIndex >= 0 && EquippedSlotIndex < hotbarSlots.Count ? hotbarSlots[EquippedSlotIndex] : null;

        private static Il2CppSystem.Collections.Generic.List<HotbarSlot> NewHotbar()
        {
            var l = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
            for (int i = 0; i < HotbarSize; i++) l.Add(new HotbarSlot());
            return l;
        }

        // How many of this item the hotbar can still take: room on matching stacks plus empty slots.
        private int Room(ItemInstance item)
        {
            int limit = Mathf.Max(1, item.Definition.StackLimit), room = 0;
            foreach (var s in hotbarSlots)
                room += s.ItemInstance == null ? limit : s.ItemInstance.CanStackWith(item) ? Mathf.Max(0, limit - s.Quantity) : 0;
            return room;
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) => item != null && item.Definition != null && Room(item) >= quantity;

        // Tops up matching stacks first, then fills empty slots; what doesn't fit is dropped.
        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null || item.Definition == null) return;
            int limit = Mathf.Max(1, item.Definition.StackLimit), left = item.Quantity;
            foreach (var s in hotbarSlots)
            {
                if (left <= 0) return;
                if (s.ItemInstance == null || !s.ItemInstance.CanStackWith(item)) continue;
                int n = Mathf.Min(left, limit - s.Quantity);
                if (n > 0) { s.ChangeQuantity(n); left -= n; }
            }
            foreach (var s in hotbarSlots)
            {
                if (left <= 0) return;
                if (s.ItemInstance != null) continue;
                int n = Mathf.Min(left, limit);
                s.ItemInstance = item.GetCopy(n);
                left -= n;
            }
        }

        public int GetAmountOfItem(string id)
        {
            int n = 0;
            foreach (var s in hotbarSlots) if (s.ItemInstance != null && s.ItemInstance.ID == id) n += s.Quantity;
            return n;
        }
    }
}
