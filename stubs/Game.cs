// Stand-in for the game's own classes: each member does the least that the game visibly does. A level is a scene
// whose name starts with "Level - "; the tutorial is "Level - Tutorial".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { RunLevel }

    public static RunManager instance;
    static readonly string[] levels = { "Level - 1", "Level - 2", "Level - 3" };
#pragma warning disable CS0169 // read and written by the mod through Harmony
    private bool restarting;
    private bool gameOver;
#pragma warning restore CS0169
    static readonly System.Random random = new System.Random();

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void RestartScene() => SceneManager.LoadScene(SceneManager.GetActiveScene().name);

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        string[] others = levels.Where(l => l != SceneManager.GetActiveScene().name).ToArray();
        SceneManager.LoadScene(others[random.Next(others.Length)]);
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => SceneManager.GetActiveScene().name.StartsWith("Level - ");
    public static bool RunIsTutorial() => SceneManager.GetActiveScene().name == "Level - Tutorial";
    public static bool IsMultiplayer() => GameManager.Multiplayer();

    /// <summary>The game's clean-up on a scene switch; nothing the mod reads.</summary>
    public static void OnSceneSwitch(bool _gameOver, bool _leaveGame) { }
}

public static class GameManager
{
    public static bool multiplayer;
    public static bool Multiplayer() => multiplayer;
}

public class DebugCommandHandler : MonoBehaviour
{
    public static DebugCommandHandler instance;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // The game's own effects of a debug command; nothing the mod reads.
    private void ResetLevelProgress() { }
    private void CommandSuccessEffect() { }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>What reached the chat.</summary>
    public static readonly List<string> chat = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string _message) => chat.Add(_message);
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    /// <summary>The map is held open.</summary>
    public bool Active;
    public Transform displaySpringTransform;

    public void Start()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (view == null || view.IsMine) instance = this;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    private void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public int cosmeticWorldObjectsLevelLoopsMax;
    private void Awake() => instance = this;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public Color blinkMaterialDefault;

    /// <summary>Takes the director's first entry that was destroyed, else a new one.</summary>
    public void Start()
    {
        List<CosmeticWorldObject> list = RoundDirector.instance.cosmeticWorldObjects;
        int free = list.FindIndex(c => c == null);
        if (free < 0) list.Add(this);
        else list[free] = this;
    }

    /// <summary>The game's extraction effects; nothing the mod reads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC() { }
}

public class PhysGrabObject : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}
