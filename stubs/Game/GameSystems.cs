// Stands in for the game's run-wide systems: SemiFunc (run and host queries), GameDirector (the
// player list), PlayerAvatar (a player), MissionUI (the on-screen mission text) and RunManager
// (the level count).
using System.Collections.Generic;
using UnityEngine;

public static class SemiFunc
{
    public static bool RunIsLevel()
    {
        return GameWorld.LevelRunning;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !GameWorld.IsJoinedClient;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    // The local player: the first avatar, until it is gone.
    public static PlayerAvatar instance;

    private void Awake()
    {
        if (instance == null)
            instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
        if (GameDirector.instance != null)
            GameDirector.instance.PlayerList.Remove(this);
    }
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    // What the UI shows now.
    public string messageText;
    public Color messageColor;
    public Color messageFlashColor;
    public float messageTime;

    private void Awake()
    {
        instance = this;
    }

    public void MissionText(string message, Color colorMain, Color colorFlash, float time)
    {
        messageText = message;
        messageColor = colorMain;
        messageFlashColor = colorFlash;
        messageTime = time;
        Debug.Log("[MissionUI] " + message);
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelNumber;

    private void Awake()
    {
        instance = this;
    }
}
