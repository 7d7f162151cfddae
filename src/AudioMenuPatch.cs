using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUALEREX;

/// <summary>
/// AudioLevels.SetPlayerLevel: every voice volume the game stores is remembered.
/// </summary>
[HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.SetPlayerLevel))]
internal static class SetLevelPatch
{
    private static bool _errorShown;

    /// <summary>After the game has stored it.</summary>
    private static void Postfix(string __0, float __1)
    {
        try
        {
            Volumes.Changed(__0, __1);
        }
        catch (Exception e)
        {
            // Only the first failure is logged. Later calls still try again.
            if (_errorShown) return;
            _errorShown = true;
            Plugin.Log.LogWarning($"[QUALEREX] remembering a voice volume failed, giving up for this session: {e}");
        }
    }
}

/// <summary>
/// AudioLevels.ResetSliders - the game clearing its voice volumes - is followed by putting the remembered volumes back.
/// </summary>
[HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.ResetSliders))]
internal static class ResetPatch
{
    private static bool _errorShown;

    private static void Postfix()
    {
        try
        {
            int restored = Volumes.Apply();
            // The game is only told to refresh when something was actually put back.
            if (restored > 0) GlobalEvents.TriggerCharacterAudioLevelsUpdated();
            Plugin.Log.LogInfo($"[QUALEREX] the game cleared its voice volumes (main menu) - {restored} remembered volume(s) put back");
        }
        catch (Exception e)
        {
            if (_errorShown) return;
            _errorShown = true;
            Plugin.Log.LogWarning($"[QUALEREX] putting the remembered voice volumes back failed, giving up for this session: {e}");
        }
    }
}

/// <summary>
/// AudioLevels.Update, the audio menu's own loop: the rows' vertical spacing and the colors that show who is
/// talking in the menu row's name. Throttled by the unscaled clock.
/// </summary>
[HarmonyPatch(typeof(AudioLevels), nameof(AudioLevels.Update))]
internal static class MenuPatch
{
    /// <summary>
    /// At most one update every 0.05 s, which is 20 per second, whatever the frame rate.
    /// </summary>
    private const float INTERVAL = 0.05f;
    private static float _nextAt;
    private static bool _errorShown;
    private static bool _layoutLogged;
    // ---- row spacing ----
    private const string PROFILE_CARDS_GUID = "com.atomic.profileviewer";
    private static HorizontalOrVerticalLayoutGroup? _group;
    private static Transform? _rowsParent;
    private static bool _groupSearched;
    // When Profile Cards is loaded, the row spacing is left to it.
    private static bool _profileCardsChecked;
    private static bool _profileCardsSeen;
    private static bool _spacingLogged;
    // ---- colors while a player talks ----
    private static readonly Dictionary<AudioLevelSlider, string> _origText = new Dictionary<AudioLevelSlider, string>();
    private static readonly Dictionary<AudioLevelSlider, string> _plainText = new Dictionary<AudioLevelSlider, string>();
    // tags around a nickname, stripped while the name is colored
    private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

    private static void Postfix(AudioLevels __instance)
    {
        try
        {
            float now = Time.unscaledTime;
            // The timer is static, so all AudioLevels instances share one slot.
            if (now < _nextAt) return;
            _nextAt = now + INTERVAL;

            // Checked after the throttle, so an empty call still uses up the interval.
            if (__instance == null || __instance.sliders == null || __instance.sliders.Count == 0) return;
            ApplySpacing(__instance.sliders);
            ApplyColors(__instance.sliders);
        }
        catch (Exception e)
        {
            if (_errorShown) return;
            _errorShown = true;
            Plugin.Log.LogWarning($"[QUALEREX] menu update failed, giving up for this session: {e}");
        }
    }

    // Lays the rows out top to bottom with a fixed gap. Preferred way: the layout group they sit inside gets
    // the new spacing. Fallback for a menu without any group above the rows: the rows are moved directly.
    private static void ApplySpacing(List<AudioLevelSlider> sliders)
    {
        float spacing = Plugin.Spacing.Value;
        if (spacing <= 0f) return;

        // Looked up once per session, and the answer is kept.
        if (!_profileCardsChecked)
        {
            _profileCardsChecked = true;
            try
            {
                _profileCardsSeen = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                    && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PROFILE_CARDS_GUID);
            }
            catch { }
            if (_profileCardsSeen) Plugin.Log.LogInfo("[QUALEREX] Profile Cards is loaded - leaving the row spacing to it (its cards need their own room)");
        }
        if (_profileCardsSeen) return;

        AudioLevelSlider? sample = null;
        foreach (var s in sliders)
        {
            if (s != null) { sample = s; break; }
        }
        // The first non-null row's parent is taken as the parent of all rows.
        var rowsParent = sample != null ? sample.transform.parent : null;
        if (rowsParent == null) return;

        // A different rows parent means the menu was rebuilt: start the setup over.
        if (_rowsParent != rowsParent)
        {
            if (_groupSearched) Plugin.Log.LogInfo("[QUALEREX] the audio menu was rebuilt (scene change) - looking for its layout group again");
            _rowsParent = rowsParent;
            _group = null;
            _groupSearched = false;
            _spacingLogged = false;
            _layoutLogged = false;
        }

        // A found group is final. Not finding one is only final while the rows are active, so a
        // closed menu is searched again on later ticks.
        if (!_groupSearched)
        {
            // The layout group is looked for on the rows' parent and then on its parents.
            HorizontalOrVerticalLayoutGroup? group = null;
            // The nearest group going upward wins.
            for (var t = rowsParent; t != null && group == null; t = t.parent)
                group = t.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null)
            {
                _group = group;
                _groupSearched = true;
                Plugin.Log.LogInfo($"[QUALEREX] layout group: {group.GetType().Name} on '{group.gameObject.name}'"
                    + (group.transform == rowsParent ? " (the rows' parent)" : $" ({Steps(rowsParent, group.transform)} above the rows' parent)"));
            }
            else
            {
                // No group found - only definitive while the menu is open; then the rows are moved directly.
                if (!rowsParent.gameObject.activeInHierarchy) return;
                _groupSearched = true;
                Plugin.Log.LogInfo($"[QUALEREX] no layout group above the rows while the menu was open - moving the rows myself (old way) | {Describe(rowsParent)} | above that {Describe(rowsParent.parent)}");
            }
        }

        if (_group != null)
        {
            // ---- by layout group ----
            float rowHeight = 0f;
            foreach (var s in sliders)
            {
                // The first active row's height stands for every row. The preferred height covers
                // a rect that has not been laid out yet.
                if (s == null || !s.gameObject.activeSelf) continue;
                if (s.transform is not RectTransform rt) continue;
                rowHeight = rt.rect.height;
                if (rowHeight <= 0f) rowHeight = LayoutUtility.GetPreferredHeight(rt);
                break;
            }
            if (rowHeight <= 0f) return; // no usable height yet: the group stays where it is

            // Example: spacing 80 with rows 50 high gives 30. Rows 100 high give -20, so rows
            // overlap while their tops stay 80 apart.
            float groupSpacing = spacing - rowHeight; // the group adds its spacing BETWEEN rows, so the wanted distance minus the height
            if (!_spacingLogged)
            {
                _spacingLogged = true;
                Plugin.Log.LogInfo($"[QUALEREX] layout group found: row height {rowHeight:0.#}, game spacing {_group.spacing:0.#} -> spacing {groupSpacing:0.#} (rows {spacing:0.#} apart, top to top)");
            }
            // Written only when it differs, so the layout is not marked for rebuild on every tick.
            if (Mathf.Abs(_group.spacing - groupSpacing) > 0.01f) _group.spacing = groupSpacing; // reflows next layout pass
        }
        else
        {
            // ---- fallback: move the rows directly, starting from the topmost one ----
            float top = float.NegativeInfinity, second = float.NegativeInfinity;
            foreach (var s in sliders)
            {
                if (s == null || s.transform is not RectTransform rt) continue;
                float y = rt.anchoredPosition.y;
                if (y > top) { second = top; top = y; }
                else if (y > second) second = y;
            }
            if (float.IsNegativeInfinity(top)) return;

            if (!_layoutLogged)
            {
                _layoutLogged = true;
                string game = float.IsNegativeInfinity(second) ? "n/a" : (top - second).ToString("0.#");
                Plugin.Log.LogInfo($"[QUALEREX] game row spacing {game} -> using {spacing:0.#} ({sliders.Count} rows in the prefab)");
            }
            // Rows are placed in list order, not by their old height. Example: top 0 and spacing
            // 80 put rows at 0, -80, -160.
            int row = 0;
            foreach (var s in sliders)
            {
                if (s == null || s.transform is not RectTransform rt) continue;
                var pos = rt.anchoredPosition;
                float desired = top - row * spacing;
                if (Mathf.Abs(pos.y - desired) > 0.01f)
                {
                    pos.y = desired;
                    rt.anchoredPosition = pos;
                }
                // An inactive row is still moved, but it does not use up a slot, so the next
                // active row lands in the same place.
                if (s.gameObject.activeSelf) row++;
            }
        }
    }

    // How many parent steps from -> to.
    private static string Steps(Transform from, Transform to)
    {
        int n = 0;
        for (var t = from; t != null && t != to; t = t.parent) n++;
        return n + (n == 1 ? " step" : " steps");
    }

    // One object for the log line: name, then every component's type name ("missing script" for a missing one).
    private static string Describe(Transform? t)
    {
        if (t == null) return "no object";
        var comps = t.GetComponents<Component>();
        var sb = new System.Text.StringBuilder();
        sb.Append('\'').Append(t.gameObject.name).Append("': ");
        for (int i = 0; i < comps.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(comps[i] == null ? "missing script" : comps[i].GetType().Name);
        }
        return sb.ToString();
    }

    private static void ApplyColors(List<AudioLevelSlider> sliders)
    {
        if (!Plugin.SpeakingColors.Value) return;

        var all = Character.AllCharacters;
        if (all == null) return;

        foreach (var slider in sliders)
        {
            if (slider == null || slider.playerName == null) continue;
            var player = slider.player; // the player this row is for
            if (player == null || !slider.gameObject.activeSelf) continue; // inactive rows keep the game's own name color

            bool speaking = Mouths.Speaking(Mouths.ByActor(all, player.ActorNumber), out var color);
            // While the option is on, a silent name is always set to the game's gold (master
            // client) or default color.
            if (!speaking) color = player.IsMasterClient ? slider.playerColorGold : slider.playerColorDefault;

            var text = slider.playerName.text;
            bool had = _origText.TryGetValue(slider, out var origText);
            if (speaking)
            {
                // a name text that changed on its own (not our plain copy) is remembered as the new original
                if (!had || (text != origText && text != _plainText[slider]))
                {
                    origText = text ?? "";
                    _origText[slider] = origText;
                    // Tags are removed so color tags in the name cannot override the speaking
                    // color set on the component.
                    _plainText[slider] = Tags.Replace(origText, ""); // "<color=#FFB2F2>x</color>" -> "x"
                }
                string plain = _plainText[slider];
                // only write when it differs, so the text is not re-parsed every refresh
                if (text != plain) slider.playerName.text = plain;
            }
            else if (had)
            {
                // back to the game's own text, but only while ours is still there - name rewriters running after us win
                if (text == _plainText[slider]) slider.playerName.text = origText;
                _origText.Remove(slider);
                _plainText.Remove(slider);
            }
            // Runs for both states, and only writes when the color differs.
            if (slider.playerName.color != color) slider.playerName.color = color;
        }
    }
}

/// <summary>
/// UIPlayerNames.UpdateName's postfix: the small speaking icon next to a player's name above their head gets
/// the same green / yellow / red as their name in the menu. index = the row, visible = whether the row is shown.
/// </summary>
[HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.UpdateName))]
internal static class OverheadPatch
{
    private static bool _errorShown;

    private static void Postfix(UIPlayerNames __instance, int index, bool visible)
    {
        try
        {
            if (!Plugin.OverheadIconColors.Value) return;
            // An index outside the row array is ignored.
            if (__instance == null || __instance.playerNameText == null || index < 0 || index >= __instance.playerNameText.Length) return;
            var row = __instance.playerNameText[index];
            if (row == null || row.audioImage == null) return;

            // The color the icon has when its row is first seen becomes that row's default for the
            // rest of the session.
            if (!_defaultColor.TryGetValue(row, out var defaultColor))
            {
                defaultColor = row.audioImage.color;
                _defaultColor[row] = defaultColor;
            }
            var color = defaultColor;
            // A muted sprite, a hidden row or an inactive row always gets the default color.
            if (visible && row.gameObject.activeSelf && row.audioImage.sprite != __instance.mutedAudioSprite)
            {
                if (Mouths.Speaking(row.characterInteractable != null ? row.characterInteractable.character : null, out var talking))
                {
                    color = talking;
                    _lastColor[row] = talking;
                }
                else if (!(__instance.audioSprites == null || __instance.audioSprites.Length == 0
                           || row.audioImage.sprite == __instance.audioSprites[0])
                         && _lastColor.TryGetValue(row, out var last))
                {
                    // not flagged as speaking but the icon is not back on its first frame yet - keep the last color
                    color = last;
                }
                else _lastColor.Remove(row);
            }
            if (row.audioImage.color != color) row.audioImage.color = color; // back to the default color the moment it stops
        }
        catch (Exception e)
        {
            if (_errorShown) return;
            _errorShown = true;
            Plugin.Log.LogWarning($"[QUALEREX] overhead icon update failed, giving up for this session: {e}");
        }
    }

    private static readonly Dictionary<PlayerName, Color> _defaultColor = new Dictionary<PlayerName, Color>();
    private static readonly Dictionary<PlayerName, Color> _lastColor = new Dictionary<PlayerName, Color>();
}
