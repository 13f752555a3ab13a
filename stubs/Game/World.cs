// Stand-in for the game (Il2CppScheduleOne.Property, .CharacterCreator): the properties a player can own, and the character creator screen.
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Property> Properties = new Il2CppSystem.Collections.Generic.List<Property>();
        public static readonly Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyCode;
        public string PropertyName;
        public Transform SpawnPoint;
        public Transform InteriorSpawnPoint;

        public void SetOwned()
        {
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
        }
    }
}

namespace Il2CppScheduleOne.CharacterCreator
{
    // The screen is its GameObject: shown while open.
    public class CharacterCreator : MonoBehaviour
    {
        public void Open() => gameObject.SetActive(true);
        public void Close() => gameObject.SetActive(false);
    }
}
