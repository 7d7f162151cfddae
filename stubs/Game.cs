// Stand-in for the game's own classes (global namespace), which this machine lacks: the audio menu, the names
// above heads, the characters and their mouths, with the members the plug-in calls. The host builds them and
// fills them in. The four methods the plug-in patches are public and never inlined, so Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The audio menu: one slider row per player, and the voice volume the user set for each.</summary>
public class AudioLevels : MonoBehaviour
{
    /// <summary>Player id -> voice level from 0 to 1; 0.5 is the game's 100%.</summary>
    public static Dictionary<string, float> PlayerAudioLevels = new Dictionary<string, float>();

    public List<AudioLevelSlider> sliders = new List<AudioLevelSlider>();

    /// <summary>Stores one player's level, as the slider does when it is moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetPlayerLevel(string id, float level) => PlayerAudioLevels[id] = level;

    /// <summary>Clears every player's level, as the main menu does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ResetSliders() => PlayerAudioLevels.Clear();

    /// <summary>The menu's per-frame loop; the stand-in's menu has nothing of its own to do in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>One row of the audio menu.</summary>
public class AudioLevelSlider : MonoBehaviour
{
    public TextMeshProUGUI playerName;
    public Player player;
    public Color playerColorGold;
    public Color playerColorDefault;
}

public static class GlobalEvents
{
    public static event Action OnCharacterAudioLevelsUpdated;

    public static void TriggerCharacterAudioLevelsUpdated() => OnCharacterAudioLevelsUpdated?.Invoke();
}

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public PhotonView photonView;
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
}

/// <summary>A character's mouth: whether it is speaking, and how loud (0 to 1).</summary>
public class AnimatedMouth : MonoBehaviour
{
    public bool isSpeaking;
    public float volume;
    public bool isGhost;
}

/// <summary>The names above the players' heads, one row each.</summary>
public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];
    public Sprite mutedAudioSprite;
    public Sprite[] audioSprites = new Sprite[0];

    /// <summary>Refreshes one row; the stand-in shows or hides it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, bool visible) => playerNameText[index].gameObject.SetActive(visible);

    /// <summary>Every frame, every row: a row is visible while it has a character.</summary>
    private void Update()
    {
        for (int i = 0; i < playerNameText.Length; i++)
            UpdateName(i, playerNameText[i].characterInteractable?.character != null);
    }
}

/// <summary>One name above a head, with its speaker icon.</summary>
public class PlayerName : MonoBehaviour
{
    public Image audioImage;
    public CharacterInteractable characterInteractable;
}

public class CharacterInteractable
{
    public Character character;
}
