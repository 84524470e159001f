// Stand-in for the game's world services: Localization ($token words of the selected language), the
// HUDs (Hud, MessageHud, EnemyHud with one HudData per shown character), GameCamera (third-person
// camera behind the local player) and Game (world settings, player spawn).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GUIFramework
{
    /// <summary>The plug-in names this namespace in a using directive; no member of it is called.</summary>
    internal static class NamespaceAnchor { }
}

public class Localization
{
    private static Localization s_instance;
    /// <summary>
    /// Only four enemy names exist here, each in English and Russian, and any other language starts
    /// with no words of the game's own; the game itself reads full word lists from its translation
    /// data.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> s_vanillaWords = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string> { ["enemy_deer"] = "Deer", ["enemy_greydwarf"] = "Greydwarf", ["enemy_skeleton"] = "Skeleton", ["enemy_eikthyr"] = "Eikthyr" },
        ["Russian"] = new Dictionary<string, string> { ["enemy_deer"] = "Олень", ["enemy_greydwarf"] = "Грейдворф", ["enemy_skeleton"] = "Скелет", ["enemy_eikthyr"] = "Эйктюр" }
    };
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => SetupLanguage(language);

    /// <summary>Loads the game's own words of the language; mods add theirs after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        if (s_vanillaWords.TryGetValue(language, out Dictionary<string, string> words))
            foreach (var kv in words) m_translations[kv.Key] = kv.Value;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Each $token is replaced by its word; an unknown token shows as [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public float m_eitrBarFlashTimer;

    private void Awake() => instance = this;
    private void Update() => m_eitrBarFlashTimer = Mathf.Max(0f, m_eitrBarFlashTimer - Time.deltaTime);
    public void EitrBarEmptyFlash() => m_eitrBarFlashTimer = 1f;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance { get; private set; }
    public string m_messageCenterText = "";
    public readonly Queue<MsgData> m_msgQeue = new Queue<MsgData>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (type == MessageType.Center) m_messageCenterText = text;
        else m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public string m_name = "";
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance { get; private set; }
    public float m_hoverShowDuration = 10f;
    public float m_maxShowDistance = 10f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;
    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    public bool ShowingHud(Character c) => c != null && m_huds.ContainsKey(c);
    public string GetHudName(Character c) => m_huds.TryGetValue(c, out HudData h) ? h.m_name : null;

    /// <summary>The creature the player aims at gets a HUD; each HUD's timer grows and it goes away once the
    /// timer passes the show duration or its character is gone. Names come from GetHoverName.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        if (player == null) return;
        Character hover = HoveredCreature(player);
        if (hover != null) ShowHud(hover, false);
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            HudData hud = m_huds[c];
            hud.m_hoverTimer += dt;
            if (c == null || c.IsDead() || hud.m_hoverTimer > m_hoverShowDuration)
            {
                if (hud.m_gui != null) Destroy(hud.m_gui);
                m_huds.Remove(c);
                continue;
            }
            hud.m_name = Localization.instance.Localize(c.GetHoverName());
        }
    }

    private Character HoveredCreature(Player player)
    {
        int mask = LayerMask.GetMask("character", "character_net", "character_noenv", "hitbox");
        if (!Physics.Raycast(player.GetEyePoint(), player.GetLookDir(), out RaycastHit hit, m_maxShowDistance, mask, QueryTriggerInteraction.Collide)) return null;
        Character c = hit.collider.GetComponentInParent<Character>();
        return c != null && c != player && !c.IsPlayer() ? c : null;
    }

    private void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.TryGetValue(c, out HudData hud))
        {
            hud = new HudData { m_character = c, m_gui = new GameObject("EnemyHud_" + c.name) };
            hud.m_gui.transform.SetParent(transform, false);
            m_huds[c] = hud;
        }
        hud.m_hoverTimer = 0f;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_distance = 4f;

    private void Awake() => instance = this;

    /// <summary>Sits behind the local player's eye, looking along the player's aim.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 look = player.GetLookDir();
        transform.position = player.GetEyePoint() - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel;
    public int m_worldLevelGearBaseDamage = 8;
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;

    /// <summary>Spawns the local player at the point, facing along +Z.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
        return Player.m_localPlayer;
    }
}
