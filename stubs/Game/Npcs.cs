// Stand-in for the game (Il2CppScheduleOne.NPCs, .Police, .AvatarFramework): townspeople, police officers and their avatars.
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.AvatarFramework
{
    // An NPC's body. Each frame its renderers show only within both the culling range and the squared visibility range of the main camera.
    public class Avatar : MonoBehaviour
    {
        public float _cullingRange = 40f;
        public float _visibilityRangeSqr = 1600f;

        static Avatar() { Time.OnStep += Cull; }

        private static void Cull()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var eye = cam.transform.position;
            foreach (var av in Object.FindObjectsByType<Avatar>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(av.transform.position, eye);
                bool shown = d <= av._cullingRange && d * d <= av._visibilityRangeSqr;
                foreach (var r in av.GetComponentsInChildren<Renderer>(true)) r.enabled = shown;
            }
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string ID;
        public string FirstName;
        public bool IsInVehicle;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public NPCMovement Movement;
    }

    // Walks the NPC with the NavMeshAgent on its GameObject.
    public class NPCMovement : MonoBehaviour
    {
        public NavMeshAgent _agent;
    }

    public static class NPCManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();
    }

    // Something an NPC can be doing; Active while it is doing it.
    public abstract class NPCBehaviour : MonoBehaviour
    {
        public bool Enabled = true;
        public bool Active;
    }
}

namespace Il2CppScheduleOne.Police
{
    public class FootPatrolBehaviour : NPCBehaviour { }

    public class BodySearchBehaviour : NPCBehaviour { }

    public class PoliceOfficer : NPC
    {
        public static readonly Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
        // Every body search begun: which officer searched which player.
        public static readonly List<(string officerId, string playerCode)> BodySearches = new List<(string officerId, string playerCode)>();

        public FootPatrolBehaviour FootPatrolBehaviour;
        public BodySearchBehaviour BodySearchBehaviour;

        public void BeginBodySearch_Networked(string playerCode)
        {
            BodySearches.Add((ID, playerCode));
            if (BodySearchBehaviour == null || !BodySearchBehaviour.Enabled) return;
            BodySearchBehaviour.Active = true;
        }
    }
}
