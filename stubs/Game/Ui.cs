// Stand-in for the game (Il2CppScheduleOne.UI): the phone notification pop-ups, recorded in Shown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        // Every notification shown, oldest first.
        public static readonly List<(string title, string subtitle, bool playSound)> Shown = new List<(string title, string subtitle, bool playSound)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) =>
            Shown.Add((title, subtitle, playSound));
    }
}
