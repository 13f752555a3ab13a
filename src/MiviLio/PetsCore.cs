/*
 * Starts the mod and drives it each frame; the file also holds PetSit, which works out a sitting
 * pose from a pet's body and leg positions. OnInitializeMelon hooks the load, save and unload
 * events, the notification patch, the police dogs and the store supplies, and it sets _ok only if
 * that setup gets through. OnUpdate runs the menu and supply steps on every frame. The pet, police
 * dog, drawing and app steps run only when _ok is set and a game is in progress, and their errors
 * are logged at most once every 30 seconds.
 */
using MelonLoader;
using MiviLio.ElleFen;
using UnityEngine;

namespace MiviLio;

/// <summary>
/// Natasha's Pets.
///
/// Adopt a dog or a cat from your phone, choose what it does and where it sleeps. More beds, bowls,
/// toys and cat towers are sold at the hardware stores.
/// </summary>
public class PetsCore : MelonMod
{
    /// <summary>
    /// Shared logger that other classes write through, so it is set first.
    /// </summary>
    internal static MelonLogger.Instance Log;
    /// <summary>
    /// Becomes true only after setup finishes; it gates the in-game updates and the GUI.
    /// </summary>
    private static bool _ok;
    /// <summary>
    /// Time of the last logged update error; starting at -100 lets the first error log right away.
    /// </summary>
    private static float _warnedAt = -100f;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "MiviLio", "Natasha's Pets",
                System.Array.Empty<string>());
            FortifyApi.SetNotifyIcon("cash");
            FortifyApi.AfterLoad += Pets.Loaded;
            FortifyApi.BeforeSave += Pets.Saving;
            FortifyApi.Unloaded += Pets.Reset;
            FortifyApi.Unloaded += K9.Reset;
            Silent.Init(this); // phone notifications without the buzz sound
            // A failure to start Drawn is ignored and does not stop the rest of the setup.
            try { Drawn.Init(); } catch { }
            try { K9.Init(this); } catch (System.Exception ex) { Log.Warning("Police dogs couldn't start: " + ex.Message); }

            // The pet beds and other supplies are items in the hardware stores.
            try { Supplies.Init(this); } catch (System.Exception ex) { Log.Warning("Pet supplies couldn't start: " + ex.Message); }

            _ok = true;
            Log.Msg("Natasha's Pets loaded. Open Natasha's Pets on your phone to adopt a dog or a cat.");
        }
        catch (System.Exception ex)
        {
            Log.Error("Natasha's Pets couldn't start: " + ex.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        try { MenuDog.Scene(sceneName); } catch { }
    }

    public override void OnUpdate()
    {
        // These two run before the in-game check, so they also run in menus, each failing on its
        // own.
        try { MenuDog.Tick(); } catch { }
        try { Supplies.Update(); } catch { }
        if (!_ok || !FortifyApi.InGame) return;
        // One try covers all five calls, so an exception in one skips the ones after it for that
        // frame.
        try { FortifyApi.Frame(); Pets.Update(); K9.Update(); Drawn.Update(); PetsApp.Tick(); }
        catch (System.Exception ex)
        {
            // For example, an error at 10 s is logged and one at 25 s is dropped, because 15 is
            // not over 30.
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log.Warning("Natasha's Pets: " + ex); }
        }
    }
    public override void OnGUI() { if (!_ok || !FortifyApi.InGame) return; try { Pets.Gui(); } catch { } }
}

/// <summary>Works out a sitting pose from where the body and legs of a pet are.</summary>
internal static class PetSit
{
    internal struct Pose
    {
        public float Drop;       // how far the body goes down
        public float Front;      // front leg angle
        public float Back;       // back leg angle
        public float BackScale;  // how long the sitting back legs are against the standing ones
        public float Pitch;      // the angle the pose was measured for
        public float LegLen;     // standing leg length
        /// <summary>
        /// Stays false when Measure lacks the body or the legs, and then every field except Pitch
        /// is zero.
        /// </summary>
        public bool Ok;
    }

    /// <summary>Measures where the joints sit once the body has been turned by the given pitch, so the
    /// pose can be worked out from geometry instead of guessed.</summary>
    internal static Pose Measure(Transform body, Transform[] legs, float pitch)
    {
        var p = new Pose { Pitch = pitch };
        // legs[0] is read as the front leg and legs[2] as the back leg.
        if (body == null || legs == null || legs.Length < 4 || legs[0] == null || legs[2] == null) return p;
        var front = legs[0].localPosition;
        var back = legs[2].localPosition;
        float by = body.localPosition.y;
        // The standing leg length is the body height plus the front joint's local y, with 0.05 as
        // the floor.
        float len = Mathf.Max(0.05f, by + front.y);
        float c = Mathf.Cos(pitch * Mathf.Deg2Rad), s = Mathf.Sin(pitch * Mathf.Deg2Rad);
        // How far the front joint's height moves when it is turned by pitch about the x axis: its
        // rotated height, y*c + z*s, less its old y.
        float newFy = front.y * (c - 1) + front.z * s;
        float newBy = by + (back.y * c + back.z * s) - newFy;

        p.Drop = newFy;
        p.Front = pitch;
        p.Back = pitch - 8f;
        // The back legs are angled 8 degrees less, so the height they need is compared with the
        // standing length tilted by 8 degrees; at pitch 0 with equal leg heights the ratio is
        // about 1.01, which is clamped to 1.
        p.BackScale = Mathf.Clamp(newBy / (len * Mathf.Cos(8f * Mathf.Deg2Rad)), 0.30f, 1f);
        p.LegLen = len;
        p.Ok = true;
        return p;
    }
}
