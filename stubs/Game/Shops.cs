// Stand-in for the game (Il2CppScheduleOne.UI.Shop): store counters with their listings; buying pays cash and fills the hotbar.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public string name;
        public ItemDefinition Item;
        public float Price;
    }

    public class ShopInterface : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new Il2CppSystem.Collections.Generic.List<ShopInterface>();

        public string ShopName;
        public readonly Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new Il2CppSystem.Collections.Generic.List<ShopListing>();

        // Fails, taking nothing, when the cash doesn't cover it or the hotbar can't hold it.
        public bool Buy(ShopListing listing, int quantity)
        {
            if (listing == null || listing.Item == null || quantity <= 0) return false;
            var money = MoneyManager.Instance;
            var inv = PlayerInventory.Instance;
            float cost = listing.Price * quantity;
            if (money == null || inv == null || money.cashBalance < cost) return false;
            var item = new ItemInstance(listing.Item, quantity);
            if (!inv.CanItemFitInInventory(item, quantity)) return false;
            money.ChangeCashBalance(-cost);
            inv.AddItemToInventory(item);
            return true;
        }
    }
}
