// Stand-in for the game (Il2CppScheduleOne.Persistence): loading, leaving and saving a game, with their events.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded;
        public string ActiveSaveName;
        public UnityEvent onLoadComplete = new UnityEvent();
        public UnityEvent onPreSceneChange = new UnityEvent();

        // The world is about to be unloaded for the menu.
        public void ExitToMenu()
        {
            onPreSceneChange.Invoke();
            IsGameLoaded = false;
        }
    }

    public class SaveManager : Singleton<SaveManager>
    {
        public UnityEvent onSaveStart = new UnityEvent();
        public UnityEvent onSaveComplete = new UnityEvent();

        public void Save()
        {
            onSaveStart.Invoke();
            onSaveComplete.Invoke();
        }
    }
}
