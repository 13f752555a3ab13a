// Stand-in for the game (Il2CppScheduleOne.DevUtilities, Il2CppFishNet.Object): singleton bases that find their component lazily, and the networked behaviour base.
using UnityEngine;

namespace Il2CppFishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour { }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // Each Instance is the live component of that type in the world, looked up on first use and again once it is destroyed.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance => _instance != null ? _instance : (_instance = UnityEngine.Object.FindObjectOfType<T>());
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;
        public static T Instance => _instance != null ? _instance : (_instance = UnityEngine.Object.FindObjectOfType<T>());
    }

    public abstract class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;
        public static T Instance => _instance != null ? _instance : (_instance = UnityEngine.Object.FindObjectOfType<T>());
    }
}
