// Stand-in for the game (Il2CppScheduleOne.ItemFramework, .Product, .Core.Items.Framework): item definitions, item instances, packaged product.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core.Items.Framework;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum ELegalStatus { Legal, Illegal }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public int StackLimit = 10;
        public ELegalStatus legalStatus;
        public Sprite Icon;
    }

    public class ItemInstance : Il2CppObjectBase
    {
        public ItemDefinition Definition;
        public int Quantity;
        public string ID => Definition != null ? Definition.ID : null;

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public virtual ItemInstance GetCopy(int overrideQuantity = -1) =>
            new ItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity);

        // Two instances share a slot when they are the same item in the same state.
        internal virtual bool CanStackWith(ItemInstance other) => other != null && other.GetType() == GetType() && other.ID == ID;
    }
}

namespace Il2CppScheduleOne.Product
{
    using Il2CppScheduleOne.ItemFramework;

    public class PackagingDefinition : ItemDefinition
    {
        // 0 hides nothing; each step up hides more of the smell.
        public int StealthLevel;
    }

    public class ProductItemInstance : ItemInstance
    {
        public PackagingDefinition AppliedPackaging;

        public ProductItemInstance(ItemDefinition definition, int quantity, PackagingDefinition packaging = null) : base(definition, quantity) { AppliedPackaging = packaging; }

        public override ItemInstance GetCopy(int overrideQuantity = -1) =>
            new ProductItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity, AppliedPackaging);

        internal override bool CanStackWith(ItemInstance other) =>
            base.CanStackWith(other) && ((ProductItemInstance)other).AppliedPackaging == AppliedPackaging;
    }
}
