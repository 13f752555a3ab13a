namespace MiviLio;

using MelonLoader;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using UnityEngine;

/// <summary>
/// Townspeople, cops and gang members stay drawn out to 100 m instead of popping out of
/// sight: every three seconds each NPC's avatar gets its culling range and squared
/// visibility range raised to at least that distance.
/// </summary>
internal static class Drawn
{
    const float Range = 100f;
    /// <summary>
    /// Range squared: 100 × 100.
    /// </summary>
    const float VisibilitySqr = Range * Range;            // Avatar._visibilityRangeSqr

    static MelonPreferences_Entry<bool> _on;
    static float _nextFixAt;

    internal static void Init()
    {
        var cat = MelonPreferences.GetCategory("MiviLio") ?? MelonPreferences.CreateCategory("MiviLio", "Natasha's Pets");
        _on = cat.GetEntry<bool>("KeepPeopleDrawn") ?? cat.CreateEntry<bool>("KeepPeopleDrawn", true, "Keep people drawn", "Townspeople, cops and gang members stay drawn out to 100 m instead of popping out of sight.");
    }

    /// <summary>
    /// Raises one NPC's avatar culling range and squared visibility range to the drawn distance.
    /// </summary>
    static void Keep(NPC npc)
    {
        if (npc == null) return;
        try
        {
            Il2CppScheduleOne.AvatarFramework.Avatar av = npc.Avatar;
            if (av == null) return;
            // Ranges are only raised, never lowered, so larger values are kept.
            if (av._cullingRange < Range) av._cullingRange = Range;
            if (av._visibilityRangeSqr < VisibilitySqr) av._visibilityRangeSqr = VisibilitySqr;
        }
        catch { }
    }

    /// <summary>
    /// When enabled, re-applies the ranges to every police officer and registered NPC
    /// at most every three seconds.
    /// </summary>
    internal static void Update()
    {
        if (_on == null || !_on.Value) return;
        if (Time.unscaledTime < _nextFixAt) return;
        // The next pass is scheduled before the work, so passes stay three seconds apart whatever
        // happens in them.
        _nextFixAt = Time.unscaledTime + 3f;
        try
        {
            var officers = PoliceOfficer.Officers;
            // Officers are walked separately from the registry; each list has its own try, so one
            // failing doesn't stop the other.
            for (int i = 0; officers != null && i < officers.Count; i++) Keep(officers[i]);
        }
        catch { }
        try
        {
            var npcs = NPCManager.NPCRegistry;
            if (npcs == null) return;
            for (int i = 0; i < npcs.Count; i++) Keep(npcs[i]);
        }
        catch { }
    }
}
