// Stand-in for R.E.P.O.'s own classes: a plain stand-in, not the game. It holds only the members the
// plug-in reads or patches, and each patched method does the game's plain effect so that the hooks
// see a change across the call. Patched methods are kept from inlining, so a patch always fires.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Level : UnityEngine.Object
{
    public string NarrativeName;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    /// <summary>
    /// The salvage levels; every other level (shop, lobby, arena) is not a floor.
    /// </summary>
    public readonly List<Level> levels = new List<Level>();
    public readonly Level levelShop = new Level { name = "Shop" };
    public readonly Level levelLobby = new Level { name = "Lobby" };
    public readonly Level levelArena = new Level { name = "Arena" };
    public Level levelRecording;
    public Level levelCurrent;
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The host's level change: a failed floor goes to the arena, any other to the shop, and a
    /// completed one counts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        if (completedLevel && !levelFailed)
        {
            levelsCompleted++;
        }

        levelCurrent = levelFailed ? levelArena : levelShop;
    }

    /// <summary>
    /// A client applies the level and count that the host sent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string levelName, int levelsCompleted, bool gameOver)
    {
        var known = new List<Level>(levels) { levelShop, levelLobby, levelArena };
        levelCurrent = known.Find(level => level.name == levelName) ?? levelCurrent;
        this.levelsCompleted = levelsCompleted;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;

    private void Awake()
    {
        Instance = this;
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() =>
        !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == PhotonNetwork.MasterClient;

    public static int StatGetRunTotalHaul() => StatsManager.instance.runStats["totalHaul"];

    public static bool IsLevelArena(Level level) => level == RunManager.instance.levelArena;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public readonly Dictionary<string, int> runStats = new Dictionary<string, int> { ["totalHaul"] = 0 };

    private void Awake()
    {
        instance = this;
    }
}

public class PunManager : MonoBehaviour
{
    /// <summary>
    /// The host writes a run stat.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunStatSet(string statName, int value)
    {
        StatsManager.instance.runStats[statName] = value;
    }

    /// <summary>
    /// A client receives a run stat from the host.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunStatRPC(string statName, int value)
    {
        StatsManager.instance.runStats[statName] = value;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
    public bool committedToExtraction;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 contactPoint, int breakLevel, bool loseValue)
    {
        var valuable = GetComponent<ValuableObject>();
        if (loseValue && valuable)
        {
            valuable.dollarValueCurrent = Math.Max(0, valuable.dollarValueCurrent - valueLost);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(bool effects, PhotonMessageInfo info)
    {
        GetComponent<PhysGrabObject>().dead = true;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public bool deadSet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC()
    {
        deadSet = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC()
    {
        deadSet = false;
    }
}
