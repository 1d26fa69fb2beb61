// Stand-in for R.E.P.O. running BepInEx: a plain stand-in, not the game. It loads the plug-in the
// way BepInEx's chainloader does, then plays one typed event or key press a line through the
// stand-in game's own classes, so the plug-in's Harmony hooks see them. Each line is followed by one
// Unity frame, after which it prints what the overlay drew and the clipboard when it changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class StandInGame : IDisposable
{
    private const string Help = "floor SITE | shop | lobby | valuable DOLLARS NAME | hit AMOUNT NAME | " +
        "bump AMOUNT NAME | destroy NAME | destroy-other NAME | commit NAME | down PLAYER | revive PLAYER | " +
        "haul AMOUNT | complete | fail | leave | host | client | wait SECONDS | press KEY";

    private readonly List<GameObject> world = new List<GameObject>();
    private readonly Dictionary<string, GameObject> valuables = new Dictionary<string, GameObject>();
    private readonly Dictionary<string, PlayerAvatar> players = new Dictionary<string, PlayerAvatar>();
    private readonly Player other = new Player("Other");
    private readonly RunManager runs;
    private readonly PunManager pun;

    public StandInGame()
    {
        PhotonNetwork.InRoom = false;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        var run = Spawn("Run Manager");
        runs = run.AddComponent<RunManager>();
        run.AddComponent<StatsManager>();
        pun = run.AddComponent<PunManager>();
        Plugin = Chainloader.Load(Assembly.Load("ShiftSlip"));
        world.Add(Plugin.gameObject);
    }

    public MonoBehaviour Plugin { get; }

    public static int Main()
    {
        using var game = new StandInGame();
        Console.WriteLine("Stand-in game started. One event a line: " + Help);
        var clipboard = GUIUtility.systemCopyBuffer;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
            {
                continue;
            }

            Console.WriteLine("> " + line.Trim());
            if (!game.Do(line))
            {
                Console.WriteLine("  not understood, nothing changed. Events: " + Help);
                continue;
            }

            Engine.Frame();
            foreach (var drawn in GUI.Drawn)
            {
                Console.WriteLine("  overlay " + drawn);
            }

            if (GUIUtility.systemCopyBuffer != clipboard)
            {
                clipboard = GUIUtility.systemCopyBuffer;
                Console.WriteLine("  clipboard:\n    " + clipboard.TrimEnd().Replace("\n", "\n    "));
            }
        }

        return 0;
    }

    /// <summary>
    /// Plays one typed line; false when the line is not understood.
    /// </summary>
    public bool Do(string line)
    {
        var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = words.Length > 1 ? words[1].Trim() : "";
        var split = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        var hasNumber = float.TryParse(split.Length > 0 ? split[0] : "", NumberStyles.Float,
            CultureInfo.InvariantCulture, out var number);
        var named = split.Length > 1 ? split[1].Trim() : "";
        var verb = words.Length == 0 ? "" : words[0].ToLowerInvariant();
        switch (verb)
        {
            case "floor" when rest.Length > 0:
                Floor(rest);
                return true;
            case "shop":
                Generate(runs.levelShop);
                return true;
            case "lobby":
                Generate(runs.levelLobby);
                return true;
            case "valuable" when hasNumber && named.Length > 0:
                Valuable(named, number);
                return true;
            case "hit" when hasNumber && valuables.ContainsKey(named):
            case "bump" when hasNumber && valuables.ContainsKey(named):
                Hit(named, number, verb == "hit");
                return true;
            case "destroy" when valuables.ContainsKey(rest):
            case "destroy-other" when valuables.ContainsKey(rest):
                Destroy(rest, verb == "destroy-other");
                return true;
            case "commit" when valuables.ContainsKey(rest):
                valuables[rest].GetComponent<ValuableObject>().committedToExtraction = true;
                return true;
            case "down" when rest.Length > 0:
                Avatar(rest).PlayerDeathRPC();
                return true;
            case "revive" when rest.Length > 0:
                Avatar(rest).ReviveRPC();
                return true;
            case "haul" when hasNumber && split.Length == 1:
                Haul((int)number);
                return true;
            case "complete" when rest.Length == 0:
            case "fail" when rest.Length == 0:
            case "leave" when rest.Length == 0:
                LevelEnd(verb == "complete", verb == "fail");
                return true;
            case "host":
            case "client":
                PhotonNetwork.InRoom = true;
                // "client" makes a newly made player the master, so the local player stops being
                // master. No host stands behind that player, and nothing is sent over a network.
                PhotonNetwork.MasterClient = verb == "host" ? PhotonNetwork.LocalPlayer : new Player("Host");
                return true;
            case "wait" when hasNumber && split.Length == 1:
                Engine.Advance(number);
                return true;
            case "press" when Enum.TryParse<Key>(rest, true, out var key) && Enum.IsDefined(typeof(Key), key):
                Keyboard.current.Press(key);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A salvage floor generated at a site.
    /// </summary>
    public void Floor(string site)
    {
        var level = new Level { name = "Level - " + site, NarrativeName = site };
        runs.levels.Add(level);
        Generate(level);
    }

    /// <summary>
    /// A new level generator replaces the old one and has generated the level.
    /// </summary>
    public void Generate(Level level)
    {
        if (LevelGenerator.Instance)
        {
            UnityEngine.Object.Destroy(LevelGenerator.Instance.gameObject);
        }

        runs.levelCurrent = level;
        var generator = Spawn("Level Generator").AddComponent<LevelGenerator>();
        generator.Level = level;
        generator.Generated = true;
    }

    public void Valuable(string name, float dollars)
    {
        var item = Spawn("Valuable " + name + "(Clone)");
        item.AddComponent<PhysGrabObject>();
        item.AddComponent<PhysGrabObjectImpactDetector>();
        item.AddComponent<ValuableObject>().dollarValueCurrent = dollars;
        valuables[name] = item;
    }

    public void Hit(string name, float amount, bool loseValue)
    {
        valuables[name].GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(amount, default, 1, loseValue);
    }

    /// <summary>
    /// The destroy message comes from the master client, or from another player.
    /// </summary>
    public void Destroy(string name, bool fromOther)
    {
        // The sender of the destroy message is set here by hand, as either the master client or
        // the fixed other player. In Photon, the network fills in the sender.
        valuables[name].GetComponent<PhysGrabObjectImpactDetector>()
            .DestroyObjectRPC(true, new PhotonMessageInfo(fromOther ? other : PhotonNetwork.MasterClient));
    }

    public PlayerAvatar Avatar(string name)
    {
        if (!players.TryGetValue(name, out var avatar))
        {
            avatar = players[name] = Spawn("Player " + name).AddComponent<PlayerAvatar>();
        }

        return avatar;
    }

    /// <summary>
    /// The host writes the new total haul; a client receives it.
    /// </summary>
    public void Haul(int amount)
    {
        var total = SemiFunc.StatGetRunTotalHaul() + amount;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            pun.SetRunStatSet("totalHaul", total);
        }
        else
        {
            // A client's stat is written by calling the receiving method directly. In the game it
            // arrives as a message from the host.
            pun.SetRunStatRPC("totalHaul", total);
        }
    }

    /// <summary>
    /// The host changes level; a client hears the host's change through UpdateLevel.
    /// </summary>
    public void LevelEnd(bool completed, bool failed)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            runs.ChangeLevel(completed, failed);
            return;
        }

        var next = failed ? runs.levelArena : runs.levelShop;
        // The client builds the host's values itself: the arena on a fail, and one more completed
        // level only for a completed floor that did not fail.
        runs.UpdateLevel(next.name, runs.levelsCompleted + (completed && !failed ? 1 : 0), failed);
    }

    public void Dispose()
    {
        foreach (var item in world)
        {
            UnityEngine.Object.Destroy(item);
        }
    }

    private GameObject Spawn(string name)
    {
        var item = new GameObject(name);
        world.Add(item);
        return item;
    }
}
