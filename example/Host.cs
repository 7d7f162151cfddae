using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using QUALEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// The game's side, built from the stand-ins: the audio menu, the names above heads, the players who join, and
/// the frames going by. Loads the plug-in as BepInEx does.
/// </summary>
public sealed class Host
{
    /// <summary>Every object the host made; each frame sends Update to all of them.</summary>
    public readonly List<GameObject> Objects = new List<GameObject>();
    public readonly AudioLevels Menu;
    /// <summary>The menu rows' parent.</summary>
    public readonly Transform Rows;
    public readonly VerticalLayoutGroup? Group;
    public readonly UIPlayerNames Names;

    /// <summary>The menu rows sit under a layout group with spacing 10, or under no group at all.</summary>
    public Host(bool layoutGroup)
    {
        Menu = Make("AudioLevels").AddComponent<AudioLevels>();
        var rows = Make("Rows", Menu.transform, typeof(RectTransform));
        Rows = rows.transform;
        if (layoutGroup)
        {
            Group = rows.AddComponent<VerticalLayoutGroup>();
            Group.spacing = 10f;
        }
        Names = Make("UIPlayerNames").AddComponent<UIPlayerNames>();
        Names.audioSprites = new[] { new Sprite { name = "audio 0" }, new Sprite { name = "audio 1" } };
        Names.mutedAudioSprite = new Sprite { name = "muted" };
    }

    /// <summary>Loads the plug-in as BepInEx does, with its settings and files in configDir.</summary>
    public Plugin StartPlugin(string configDir)
    {
        Directory.CreateDirectory(configDir);
        Paths.ConfigPath = configDir;
        return Make("DradeRen").AddComponent<Plugin>();
    }

    /// <summary>A player enters the lobby: their Photon player, their character with a mouth, their menu row and their name above the head.</summary>
    public void Join(int actor, string userId, string nickName, bool master)
    {
        var player = new Player { ActorNumber = actor, UserId = userId, NickName = nickName, IsMasterClient = master };
        PhotonNetwork.PlayerList.Add(player);

        var body = Make(nickName);
        var character = body.AddComponent<Character>();
        character.data = new CharacterData();
        character.photonView = body.AddComponent<PhotonView>();
        character.photonView.OwnerActorNr = actor;
        Make("Mouth", body.transform).AddComponent<AnimatedMouth>();
        Character.AllCharacters.Add(character);

        var row = Make("Row " + nickName, Rows, typeof(RectTransform));
        var rect = (RectTransform)row.transform;
        rect.rect = new Rect(0f, 0f, 400f, 50f);
        // Without a layout group the game's prefab places each row 60 below the one before.
        if (Group == null) rect.anchoredPosition = new Vector2(0f, 0f - 60f * Menu.sliders.Count);
        var slider = row.AddComponent<AudioLevelSlider>();
        slider.player = player;
        slider.playerColorGold = new Color(1f, 0.8f, 0.2f);
        slider.playerColorDefault = Color.white;
        slider.playerName = row.AddComponent<TextMeshProUGUI>();
        slider.playerName.text = nickName;
        slider.playerName.color = master ? slider.playerColorGold : slider.playerColorDefault;
        Menu.sliders.Add(slider);

        var name = Make("Name " + nickName, Names.transform).AddComponent<PlayerName>();
        name.audioImage = name.gameObject.AddComponent<Image>();
        name.audioImage.sprite = Names.audioSprites[0];
        name.characterInteractable = new CharacterInteractable { character = character };
        Names.playerNameText = Names.playerNameText.Append(name).ToArray();
    }

    /// <summary>That actor's character starts speaking, at this loudness (0 to 1).</summary>
    public void Talk(int actor, float loudness)
    {
        var mouth = Mouth(actor);
        mouth.volume = loudness;
        mouth.isSpeaking = true;
    }

    public void Quiet(int actor) => Mouth(actor).isSpeaking = false;

    /// <summary>The mouth of the character that this actor plays.</summary>
    private static AnimatedMouth Mouth(int actor) =>
        (Character.AllCharacters.FirstOrDefault(c => c.photonView.OwnerActorNr == actor)
            ?? throw new InvalidOperationException($"no player with actor {actor}")).GetComponentsInChildren<AnimatedMouth>(true)[0];

    /// <summary>Frames of 0.1 s go by: each moves the clock on and sends Update to every object.</summary>
    public void Wait(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / 0.1f); frame++)
        {
            Time.unscaledTime += 0.1f;
            foreach (var o in Objects.ToArray()) o.SendMessage("Update");
        }
    }

    private GameObject Make(string name, Transform? parent = null, params Type[] components)
    {
        var made = new GameObject(name, components);
        made.transform.parent = parent;
        Objects.Add(made);
        return made;
    }
}
