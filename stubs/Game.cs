// Stand-in for the game's own types that the plugin uses; every unlockable here is a suit.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public UnlockablesList unlockablesList = new();
    public int connectedPlayersAmount;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake() => Instance = this;

    /// <summary>Hangs one suit on the rack for each unlockable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        for (int id = 0; id < unlockablesList.unlockables.Count; id++)
        {
            GameObject rackSuit = new() { name = unlockablesList.unlockables[id].unlockableName };
            rackSuit.AddComponent<UnlockableSuit>().syncedSuitID.Value = id;
            rackSuit.AddComponent<Renderer>();
            rackSuit.AddComponent<Collider>();
            rackSuit.AddComponent<InteractTrigger>();
        }
    }
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new();
}

public class UnlockableItem
{
    public string unlockableName;
}

public class UnlockableSuit : MonoBehaviour
{
    public NetworkVariable<int> syncedSuitID = new();
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
}

public class GameNetworkManager
{
    /// <summary>
    /// In this stub GameNetworkManager is a plain class that never assigns Instance itself, unlike
    /// the game's, a MonoBehaviour that sets Instance when it wakes.
    /// </summary>
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int currentSuitID;
    }
}
