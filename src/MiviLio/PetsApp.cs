/*
 * Builds and refreshes a phone screen that lists the player's pets, with mode and bed buttons,
 * followed by a list of breeds to adopt. OnCreated stores the instance and OnCreatedUI builds the
 * panel once. After that, the mod's update calls Tick, which redraws through Fill at most twice a
 * second while the app is open. Fill compares a text signature of the visible state with the one
 * last drawn, kept in _shown, and rebuilds rows only when they differ. Button callbacks set
 * _message and clear _shown to force the next redraw, and NextBed cycles a pet through free nearby
 * beds, with null standing for its starter bed.
 */
using System.Collections.Generic;
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MiviLio;

/// <summary>A phone app for adopting dogs and cats and seeing what they're doing.</summary>
public sealed class PetsApp : PhoneApp
{
    /// <summary>
    /// Set in OnCreated so the static Tick can reach the app screen; while it is null, Tick does
    /// nothing.
    /// </summary>
    private static PetsApp           _instance;
    /// <summary>
    /// Built by MakeIcon on first request and reused after that.
    /// </summary>
    private static Sprite            _icon;
    /// <summary>
    /// Unscaled time before which Tick skips its work; each pass that gets through pushes it half a
    /// second ahead.
    /// </summary>
    private static float             _nextFill;
    /// <summary>
    /// Filled in by Build; Fill returns at once until both this and _head exist.
    /// </summary>
    private        RectTransform     _list;
    private        Text              _head;
    /// <summary>
    /// Status text shown in the header in place of the greeting; button callbacks set it, and Tick
    /// clears it once the app is seen closed.
    /// </summary>
    private        string            _message;
    /// <summary>
    /// Signature of the state last drawn; setting it to null makes the next Fill rebuild every row,
    /// because a built signature is never null.
    /// </summary>
    private        string            _shown = "";

    protected override string AppName    => "MiviLio";
    protected override string AppTitle   => "Natasha's Pets";
    protected override string IconLabel  => "Pets";
    protected override string IconFileName => AppName + ".png";
    protected override Sprite IconSprite => _icon != null ? _icon : (_icon = MakeIcon());

    protected override void OnCreated()
    {
        base.OnCreated();
        _instance = this;
    }

    protected override void OnCreatedUI(GameObject container)
    {
        // A failure here is only logged and can leave _list or _head unset, in which case Fill
        // stops early.
        try { Build(container); }
        catch (System.Exception ex) { PetsCore.Log.Warning("Natasha's Pets app: couldn't build its screen (" + ex.Message + ")."); }
    }

    private void Build(GameObject container)
    {
        var panel = UIFactory.Panel("PetsPanel", container.transform, new Color(0.10f, 0.07f, 0.10f), null, null, true);

        var title = UIFactory.Text("Title", "NATASHA'S PETS", panel.transform, 26, TextAnchor.UpperCenter, FontStyle.Bold);
        Place(title.rectTransform, -8f, 40f, 20f);

        _head = UIFactory.Text("Head", "", panel.transform, 15, TextAnchor.UpperCenter);
        _head.color = new Color(0.95f, 0.78f, 0.86f);
        _head.horizontalOverflow = HorizontalWrapMode.Wrap;
        _head.supportRichText = true;
        Place(_head.rectTransform, -44f, 50f, 30f);

        _list = UIFactory.ScrollableVerticalList("PetsList", panel.transform, out var scroll);
        _list.sizeDelta = new Vector2(0f, _list.sizeDelta.y);
        var rt = scroll.GetComponent<RectTransform>();
        if (rt != null)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(10f, 10f);
            // Stretched over the panel with margins of 10, and 100 at the top to clear the title
            // (down to 48) and the header text (down to 94).
            rt.offsetMax = new Vector2(-10f, -100f);
        }
        // Raises the scroll step to at least 40 without lowering a larger one.
        if (scroll != null) scroll.scrollSensitivity = Mathf.Max(scroll.scrollSensitivity, 40f);
        // Cleared so that the first Fill always draws, whatever signature was remembered before.
        _shown = null;
        Fill();
    }

    /// <summary>Pins a piece to the top of the panel at height y, stretched across it less the margin.</summary>
    private static void Place(RectTransform rt, float y, float h, float margin)
    {
        // With the pivot at top centre, a negative y moves the piece down, and a size delta of
        // -margin makes it that much narrower than the panel, split between both sides; for
        // example, the header text at y -44 with margin 30 sits 15 in from each edge.
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(-margin, h);
        rt.anchoredPosition = new Vector2(0f, y);
    }

    /// <summary>Called from the mod's update; keeps the screen filled in twice a second, but only
    /// while the app is actually open.</summary>
    public static void Tick()
    {
        // Throttled on unscaled time, so the pace holds when the game's time scale changes or is
        // zero.
        if (_instance == null || Time.unscaledTime < _nextFill) return;
        _nextFill = Time.unscaledTime + 0.5f;
        // An exception from IsOpen counts as closed.
        var open = false; try { open = _instance.IsOpen(); } catch { }
        // Forgetting the signature and the message means that reopening the app shows the greeting
        // and a full redraw.
        if (!open) { _instance._shown = null; _instance._message = null; return; }
        try { _instance.Fill(); } catch { }
    }

    private void Fill()
    {
        if (_list == null || _head == null) return;

        // Rebuilding every row each half second would flicker, so it only happens when something changed.
        var sig = new System.Text.StringBuilder();
        // The signature joins the message, the Bank and Cash sum, each pet's id, mode, home and
        // bed, and every placed bed, so any change to what the rows show gives a different string.
        sig.Append(_message).Append('|').Append(Pets.Bank + Pets.Cash);
        foreach (var p in Pets.All) sig.Append(p.Data.Id).Append(p.Data.Mode).Append(p.Data.Home).Append(Supplies.BedOf(p.Data.Id)?.GetHashCode() ?? 0);
        // Placed beds are read inside a try, so a failure there only drops them from the
        // signature.
        try { foreach (var b in EvsaLin.WoodKit.Placement.All) if (Supplies.IsBed(b)) sig.Append('b').Append(b.GetHashCode()); }
        catch { }
        if (sig.ToString() == _shown) return;
        _shown = sig.ToString();

        // With no status message, the greeting is shown.
        _head.text = _message ?? "Hi, I'm Natasha. Every pet comes with bowls, a bed and a toy. Buy more beds, bowls, toys and cat towers at the hardware stores.";
        for (var i = _list.childCount - 1; i >= 0; i--) Object.Destroy(_list.GetChild(i).gameObject);

        if (Pets.All.Count > 0)
        {
            Header("YOUR PETS");
            // Counts only pets whose ComeTo ran without throwing; when none did, the message reads
            // "0 pets are coming to you."
            Button(Row(56), "Call my pets to me", new Color(0.30f, 0.45f, 0.35f), 290f, delegate
            {
                int called = 0;
                foreach (var pet in Pets.All)
                    try { pet.ComeTo(); called++; } catch { }
                _message = called == 1 ? "Your pet is coming to you." : (called + " pets are coming to you.");
                _shown = null;
            });
            foreach (var p in Pets.All)
            {
                // Each callback below captures its own copy, so every button acts on its own row's
                // pet.
                var pet = p;
                var row = Row(78);
                // The label keeps 150 clear on the right for the row's button, which is 136 wide
                // and sits 10 from the edge.
                Label(row, "<b>" + pet.Data.Name + "</b>  <size=14>" + pet.Breed.Label + "</size>\n<size=15>" + Pets.ModeNames[pet.Data.Mode] + " at " + Pets.PropName(pet.Data.Home) + "</size>", 150f);
                Button(row, "Next mode", new Color(0.45f, 0.25f, 0.45f), 136f, delegate
                {
                    // Modes cycle 0, 1, 2 and back to 0, and ModeNames is indexed by the same
                    // number.
                    Pets.SetMode(pet, (pet.Data.Mode + 1) % Pets.ModeNames.Length);
                    _message = pet.Data.Name + ": " + Pets.ModeNames[pet.Data.Mode] + ".";
                    _shown = null;
                });

                // Where it sleeps, and how to change that.
                var bedRow = Row(54);
                // Beds are looked up around the pet's model, or around Pets.MePos when the pet has
                // no model.
                var here = pet.Root != null ? pet.Root.position : Pets.MePos;
                var mine = Supplies.BedOf(pet.Data.Id);
                Label(bedRow, "<size=16>Bed: " + Supplies.BedName(mine, here, pet.Breed.Cat) + "</size>", 150f);
                Button(bedRow, "Next bed", new Color(0.30f, 0.35f, 0.50f), 136f, delegate
                {
                    _message = NextBed(pet);
                    _shown = null;
                });
            }
        }

        Header("ADOPT");
        foreach (var b in Pets.Breeds)
        {
            var breed = b;
            var row = Row(66);
            Label(row, "<b>" + breed.Label + "</b>\n<size=15>$" + breed.Price.ToString("N0") + "</size>", 150f);
            // Adopt returns the text that is then shown as the status message.
            Button(row, "Adopt", new Color(0.62f, 0.30f, 0.45f), 136f, delegate { _message = Pets.Adopt(breed); _shown = null; });
        }
    }

    /// <summary>Moves a pet to the next bed near it, or back to its starter bed. Beds belonging
    /// to another pet aren't offered.</summary>
    private static string NextBed(Pet pet)
    {
        var here = pet.Root != null ? pet.Root.position : Pets.MePos;
        var offer = Supplies.BedsNear(here, pet.Breed.Cat);
        var current = Supplies.BedOf(pet.Data.Id);

        // null means "back on its own starter bed".
        var list = new List<EvsaLin.WoodKit.Placement.Placed> { null };
        // A bed is offered when its Text is empty, equals this pet's id, or gives no owner name.
        foreach (var b in offer)
            if (string.IsNullOrEmpty(b.Text) || b.Text == pet.Data.Id || Supplies.OwnerName(b) == null) list.Add(b);

        // Only the starter entry is left, and the message tells "no beds at all" apart from "every
        // bed is taken".
        if (list.Count == 1)
            return offer.Count == 0
                ? "There's no bought bed near " + pet.Data.Name + ". Pet beds and cat towers are at the hardware stores."
                : "Every bed near " + pet.Data.Name + " already belongs to another pet.";

        // With the list [starter, A, B], a pet on A moves to B and a pet on B wraps to the
        // starter; a current bed not in the list gives -1, which also lands on the starter.
        int i = list.IndexOf(current);
        var nextBed = list[(i + 1) % list.Count];
        Supplies.Assign(pet, nextBed);
        return nextBed != null
            ? pet.Data.Name + " sleeps in the " + Supplies.BedName(nextBed, here, pet.Breed.Cat) + " now."
            : pet.Data.Name + " is back on its starter bed.";
    }

    // --- drawing ----------------------------------------------------------

    private void Header(string text)
    {
        var h = Row(34);
        var t = UIFactory.Text("H", text, h.transform, 17, TextAnchor.MiddleLeft, FontStyle.Bold);
        t.color = new Color(0.95f, 0.70f, 0.82f);
        var rt = t.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(10f, 0f); rt.offsetMax = new Vector2(-10f, 0f);
        // The row's Image is made fully clear, so headers have no shading behind them the way
        // other rows do.
        h.GetComponent<Image>().color = new Color(0, 0, 0, 0);
    }

    private GameObject Row(float h)
    {
        var go = new GameObject("Row");
        go.transform.SetParent(_list, false);
        go.AddComponent<RectTransform>();
        var le = go.AddComponent<LayoutElement>();
        // Equal minimum and preferred heights ask the list's layout to give the row exactly h.
        le.preferredHeight = h;
        le.minHeight = h;
        go.AddComponent<Image>().color = new Color(0.17f, 0.13f, 0.17f);
        return go;
    }

    private static void Label(GameObject row, string text, float right)
    {
        var t = UIFactory.Text("Text", text, row.transform, 19, TextAnchor.MiddleLeft);
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.supportRichText = true;
        var rt = t.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(12f, 3f); rt.offsetMax = new Vector2(-right, -3f);
    }

    /// <summary>A button on the right of a row.</summary>
    private static void Button(GameObject row, string label, Color c, float w, System.Action click)
    {
        // ButtonWithLabel hands back the object, its Button and its label text.
        var (go, btn, lab) = UIFactory.ButtonWithLabel("B", label, row.transform, c, w, 42f);
        var brt = go.GetComponent<RectTransform>();
        // Anchored at the row's right middle with the pivot on its own right edge, so it sits
        // vertically centred and 10 in from the right.
        brt.anchorMin = new Vector2(1f, 0.5f); brt.anchorMax = new Vector2(1f, 0.5f);
        brt.pivot = new Vector2(1f, 0.5f); brt.anchoredPosition = new Vector2(-10f, 0f);
        lab.fontSize = 17;

        EventHelper.AddListener(() =>
        {
            // Errors from a click are logged rather than passed back into the UI event.
            try { click(); }
            catch (System.Exception ex) { PetsCore.Log.Warning("Natasha's Pets app: " + ex.Message); }
        }, btn.onClick);
    }

    // --- the icon ---------------------------------------------------------

    private static Sprite MakeIcon()
    {
        // Paints a 128 by 128 paw: a pale ellipse centred at (64, 50) with half-widths of about 30
        // across and 25 up, plus four toe circles of radius about 11.
        const int s = 128;
        var px = new Color32[s * s];
        var bg = new Color(0.86f, 0.42f, 0.62f);
        var paw = new Color(0.99f, 0.96f, 0.97f);
        for (var y = 0; y < s; y++)
        {
            for (var x = 0; x < s; x++)
            {
                var c = bg;
                float ex = x - 64f, ey = y - 50f;
                // For example, the pixel (64, 70) gives 0 + 400/650, about 0.62, which is under 1
                // and so falls inside the pad.
                if (ex * ex / 900f + ey * ey / 650f < 1f) c = paw;
                var fingers = new[] { new Vector2(34, 84), new Vector2(54, 98), new Vector2(74, 98), new Vector2(94, 84) };
                foreach (var f in fingers)
                {
                    float ddx = x - f.x, ddy = y - f.y;
                    if (ddx * ddx + ddy * ddy < 120f) c = paw;
                }
                // Row 0 is the bottom of a Unity texture, so the toes at y 84 to 98 sit above the
                // pad.
                px[y * s + x] = c;
            }
        }
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        // Both the texture and the sprite are flagged so that unloading unused assets leaves them
        // alone while the static field still holds the icon.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
