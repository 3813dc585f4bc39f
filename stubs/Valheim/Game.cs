// Stand-in for the game's start-up components, HUD, player, audio manager and localization (the game
// is not rebuilt). Their Awake and Start are where the plug-in's patches run.
using System;
using UnityEngine;
using UnityEngine.Audio;

public class FejdStartup : MonoBehaviour
{
    // The main menu's start; the plug-in patches it and reads nothing it does.
    private void Awake()
    {
    }
}

public class DungeonDB : MonoBehaviour
{
    // The game indexes its dungeon rooms here; the plug-in patches it and reads nothing it does.
    private void Start()
    {
    }
}

public class AudioMan : MonoBehaviour
{
    public AudioMixer m_masterMixer;

    // The game sets up its sound here; the plug-in patches it and reads only m_masterMixer.
    private void Awake()
    {
    }
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject[] m_pieceCategoryTabs = new GameObject[0];

    private void Awake()
    {
        instance = this;
    }

    // The game selects the clicked build category; the plug-in only hands this on to new tabs.
    public void OnLeftClickCategory(UIInputHandler handler)
    {
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public PieceTable m_buildPieces;
}

public class Localization
{
    // Null until the host loads a language.
    public static Localization instance;

    // No language is loaded here, so text is returned as it is.
    public string Localize(string text)
    {
        return text;
    }
}

public static class StringExtensionMethods
{
    // A hash that is the same on every machine and run (FNV-1a over the UTF-16 code units), unlike
    // string.GetHashCode.
    public static int GetStableHashCode(this string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in value)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
