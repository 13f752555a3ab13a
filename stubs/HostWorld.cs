// Stand-in for the game's world as the host sets it up: the player, properties, people, shops, the menu, and loading, saving and leaving a game.
using System.Linq;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.AI;
using GameAvatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Property = Il2CppScheduleOne.Property.Property;

namespace Stubs
{
    public static class HostWorld
    {
        public static string CurrentScene { get; private set; } = "";

        // What MakeMenuAvatar made: the menu scene's objects, gone when a game scene loads.
        private static readonly System.Collections.Generic.List<GameObject> MenuObjects = new System.Collections.Generic.List<GameObject>();

        // A fresh process: everything is wiped; the persistent managers come with the first scene.
        public static void Reset()
        {
            MelonEvents.OnSceneWasLoaded.Clear();
            MenuObjects.Clear();
            PhoneApp.Created.Clear();
            // A new process: no patches from the mod's Harmony instance are left.
            new HarmonyLib.Harmony("MiviLio.host").UnpatchAll("MiviLio.host");
            Object.DestroyAllForHost();
            Time.ResetForHost();
            Input.Clear();
            MelonLogger.Lines.Clear();
            MelonPreferences.ResetForHost();
            NotificationsManager.Shown.Clear();
            PoliceOfficer.BodySearches.Clear();
            ClearRegistries();
            CurrentScene = "";
        }

        private static void ClearRegistries()
        {
            Player.Local = null;
            Player.PlayerList.Clear();
            Property.Properties.Clear();
            Property.OwnedProperties.Clear();
            NPCManager.NPCRegistry.Clear();
            PoliceOfficer.Officers.Clear();
            ShopInterface.AllShops.Clear();
        }

        // The managers that live from the game's start and survive scene changes.
        private static void Persistent()
        {
            if (LoadManager.Instance != null && SaveManager.Instance != null) return;
            var go = new GameObject("PersistentManagers");
            Object.DontDestroyOnLoad(go);
            if (LoadManager.Instance == null) go.AddComponent<LoadManager>();
            if (SaveManager.Instance == null) go.AddComponent<SaveManager>();
        }

        public static Player MakePlayer(Vector3 pos, float bank, float cash)
        {
            var go = new GameObject("Player");
            go.transform.position = pos;
            var player = go.AddComponent<Player>();
            player.PlayerCode = "Player" + (Player.PlayerList.Count + 1);
            go.AddComponent<PlayerInventory>();
            var cam = new GameObject("PlayerCamera");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<PlayerCamera>();
            Player.Local = player;
            Player.PlayerList.Add(player);

            var managers = new GameObject("GameManagers");
            if (NotificationsManager.Instance == null) managers.AddComponent<NotificationsManager>();
            var money = MoneyManager.Instance != null ? MoneyManager.Instance : managers.AddComponent<MoneyManager>();
            money.onlineBalance = bank;
            money.cashBalance = cash;
            if (Object.FindObjectOfType<CharacterCreator>(true) == null)
                new GameObject("CharacterCreator").AddComponent<CharacterCreator>().gameObject.SetActive(false);
            return player;
        }

        // Its spawn point stands 2 m in front of it.
        public static Property AddProperty(string code, string name, Vector3 pos, bool owned)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            var p = go.AddComponent<Property>();
            p.PropertyCode = code;
            p.PropertyName = name;
            var spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(go.transform, false);
            spawn.transform.localPosition = new Vector3(0f, 0f, 2f);
            p.SpawnPoint = spawn.transform;
            Property.Properties.Add(p);
            if (owned) p.SetOwned();
            return p;
        }

        public static NPC AddNpc(string firstName, Vector3 pos) => Spawn<NPC>(firstName.ToLowerInvariant(), firstName, pos);

        public static PoliceOfficer AddOfficer(string id, string firstName, Vector3 pos, bool footPatrol)
        {
            var o = Spawn<PoliceOfficer>(id, firstName, pos);
            o.FootPatrolBehaviour = o.gameObject.AddComponent<FootPatrolBehaviour>();
            o.FootPatrolBehaviour.Active = footPatrol;
            o.BodySearchBehaviour = o.gameObject.AddComponent<BodySearchBehaviour>();
            PoliceOfficer.Officers.Add(o);
            return o;
        }

        // A person: NPC with a NavMeshAgent-driven movement and an avatar whose body has a renderer.
        private static T Spawn<T>(string id, string firstName, Vector3 pos) where T : NPC
        {
            var go = new GameObject(firstName);
            go.transform.position = pos;
            var npc = go.AddComponent<T>();
            npc.ID = id;
            npc.FirstName = firstName;
            npc.Movement = go.AddComponent<NPCMovement>();
            npc.Movement._agent = go.AddComponent<NavMeshAgent>();
            npc.Avatar = Body(go.transform);
            NPCManager.NPCRegistry.Add(npc);
            return npc;
        }

        private static GameAvatar Body(Transform parent)
        {
            var av = new GameObject("Avatar");
            av.transform.SetParent(parent, false);
            var body = new GameObject("Body");
            body.transform.SetParent(av.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            body.AddComponent<MeshRenderer>();
            return av.AddComponent<GameAvatar>();
        }

        public static void AddHardwareStores()
        {
            Shop("Dan's Hardware", Item("wateringcan", "Watering Can", false), 15f);
            Shop("Handy Hank's Hardware", Item("trashbag", "Trash Bag", false), 2f);
        }

        private static void Shop(string name, ItemDefinition item, float price)
        {
            var shop = new GameObject(name).AddComponent<ShopInterface>();
            shop.ShopName = name;
            shop.Listings.Add(new ShopListing { name = item.Name, Item = item, Price = price });
            ShopInterface.AllShops.Add(shop);
        }

        // The main menu's character, with a camera looking at it from 3 m when no main camera is live.
        public static GameObject MakeMenuAvatar(Vector3 pos)
        {
            var root = new GameObject("MenuAvatar");
            root.transform.position = pos;
            Body(root.transform);
            MenuObjects.Add(root);
            if (Camera.main == null)
            {
                var cam = new GameObject("MenuCamera");
                cam.tag = "MainCamera";
                cam.AddComponent<Camera>();
                cam.transform.position = pos + new Vector3(0f, 1.6f, 3f);
                cam.transform.LookAt(pos + Vector3.up);
                MenuObjects.Add(cam);
            }
            return root;
        }

        public static ItemDefinition Item(string id, string name, bool illegal)
        {
            var d = ScriptableObject.CreateInstance<ItemDefinition>();
            d.name = name;
            d.ID = id;
            d.Name = name;
            d.Description = "";
            d.legalStatus = illegal ? ELegalStatus.Illegal : ELegalStatus.Legal;
            return d;
        }

        // False, giving nothing, when the hotbar can't hold them all.
        public static bool GiveItem(ItemDefinition def, int qty)
        {
            var inv = PlayerInventory.Instance;
            var item = new ItemInstance(def, qty);
            if (inv == null || !inv.CanItemFitInInventory(item, qty)) return false;
            inv.AddItemToInventory(item);
            return true;
        }

        public static void Frame(MelonMod mod, float dt = 1f / 30f)
        {
            // One frame here runs only OnUpdate and a single OnGUI before time advances, whereas
            // MelonLoader also calls OnFixedUpdate and OnLateUpdate and Unity can call OnGUI
            // several times in one frame.
            mod.OnUpdate();
            mod.OnGUI();
            Time.Step(dt);
        }

        public static void Frames(MelonMod mod, int n, float dt = 1f / 30f)
        {
            for (int i = 0; i < n; i++) Frame(mod, dt);
        }

        public static void Scene(MelonMod mod, string name)
        {
            CurrentScene = name;
            Persistent();
            // The build index passed here is always -1, while MelonLoader passes the build index
            // of the scene that was loaded.
            mod.OnSceneWasLoaded(-1, name);
            MelonEvents.OnSceneWasLoaded.Invoke(-1, name);
        }

        // Like the game's scene change: the menu scene's objects go before the game scene loads.
        public static void LoadGame(MelonMod mod, string saveName)
        {
            foreach (var go in MenuObjects) Object.DestroyImmediate(go);
            MenuObjects.Clear();
            Persistent();
            var lm = LoadManager.Instance;
            lm.ActiveSaveName = saveName;
            lm.IsGameLoaded = true;
            Scene(mod, "Main");
            PhoneApp.CreateAllForHost();
            lm.onLoadComplete.Invoke();
        }

        public static void SaveGame() => SaveManager.Instance.Save();

        // Like the game's scene change: every root object not kept with DontDestroyOnLoad goes, then the menu loads.
        public static void ExitToMenu(MelonMod mod)
        {
            LoadManager.Instance.ExitToMenu();
            PhoneApp.DestroyAllForHost();
            foreach (var go in Object.AllLive.OfType<GameObject>().Where(g => g.transform.parent == null && !g.DontDestroy).ToList())
                Object.DestroyImmediate(go);
            ClearRegistries();
            Scene(mod, "Menu");
        }
    }
}
