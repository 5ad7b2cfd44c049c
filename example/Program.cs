// The host's part and no more: BepInEx loads the plugin; the game starts a round with the lobby's
// players, its own suits and More Suits' ones; Herobrine loads the skins; frames run; the local player
// puts on a suit; frames run. Options: --players N, --suit NAME, --username NAME, --toomanysuits.
using System.Reflection;
using GameNetcodeStuff;
using Kittenji.HerobrineMod.Networking;
using Kittenji.HerobrineMod.Skins;
using ModelReplacement;
using MoreSuits;
using PlayerSteveSuits;
using UnityEngine;

// Builds a round with the given number of players in eight slots, gives each controlled player a
// loaded skin, adds three base suits plus any More Suits ones, then runs frames and prints each
// rack suit's visibility. With --suit, the local player's suit ID is set by name and the suit
// model applied before more frames run. Finally it prints what was recorded as sent to the server
// and each SkinnedMeshRenderer's texture. Option returns the argument after a flag, or null when
// the flag is absent or last.
string Option(string name) => Array.IndexOf(args, name) is int index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
// Without --players there is one player, and int.Parse throws on a non-numeric value.
int players = int.Parse(Option("--players") ?? "1");
bool tooManySuits = args.Contains("--toomanysuits");
if (tooManySuits) Assembly.Load("TooManySuits"); // as if the mod were installed

new GameObject { name = "BepInEx" }.AddComponent<Plugin>();

StartOfRound round = new GameObject { name = "StartOfRound" }.AddComponent<StartOfRound>();
// The count excludes the local player, so 3 players give 2.
round.connectedPlayersAmount = players - 1;
round.allPlayerScripts = new PlayerControllerB[8];
for (int slot = 0; slot < round.allPlayerScripts.Length; slot++)
{
    GameObject playerObject = new() { name = $"Player {slot + 1}" };
    round.allPlayerScripts[slot] = playerObject.AddComponent<PlayerControllerB>();
    round.allPlayerScripts[slot].isPlayerControlled = slot < players;
    // Every slot gets a skin object, but only controlled slots get a texture below.
    MinecraftSkin skin = playerObject.AddComponent<MinecraftPlayerNetworking>().skin;
    if (slot >= players) continue;
    // Herobrine fetches the local skin; the other players' skins arrive synced from their own clients.
    skin.texture = slot == 0 ? MCSkinAPI.FetchSkins(new[] { Option("--username") ?? "" }) : new Texture { name = $"Miner{slot + 1}" };
    skin.isLoaded = true;
}
foreach (string suit in new[] { "Orange suit", "Green suit", "Hazard suit" })
    round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit });
// Its suits come after the three above, so they take indexes from 3, in ordinal file-name order.
MoreSuitsMod.AddSuits(round, Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
PlayerControllerB local = round.allPlayerScripts[0];
GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = local };
Console.WriteLine($"Herobrine loaded the local skin: {((MinecraftPlayerNetworking)local.GetComponent(typeof(MinecraftPlayerNetworking))).skin.texture.name}");

RunFrames();
// The result holds the UnlockableSuit components found on every GameObject after those frames.
UnlockableSuit[] rack = Resources.FindObjectsOfTypeAll<UnlockableSuit>();
foreach (UnlockableSuit suit in rack)
    Console.WriteLine($"Rack: {suit.gameObject.name} {RackState(suit)}");
if (tooManySuits)
    Console.WriteLine($"TooManySuits page: {string.Join(", ", rack.Where(suit => RackState(suit) == "shown").Select(suit => suit.gameObject.name))}");

if (Option("--suit") is string suitName)
{
    Console.WriteLine($"The local player puts on {suitName}.");
    // The name match here is exact and case-sensitive.
    local.currentSuitID = round.unlockablesList.unlockables.FindIndex(item => item.unlockableName == suitName);
    // A body replacement is added only when this suit name was registered, compared ignoring case.
    ModelReplacementAPI.ApplySuitModel(local);
    RunFrames();
}
// DefaultIfEmpty prints "nothing" when no skin was sent.
Console.WriteLine($"Sent to the server: {string.Join(", ", MinecraftPlayerNetworking.SentToServer.DefaultIfEmpty("nothing"))}");
foreach (SkinnedMeshRenderer renderer in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
    Console.WriteLine($"Steve model: {renderer.gameObject.name} wears {renderer.material.mainTexture?.name ?? "no skin"}");

static void RunFrames()
{
    // In the first frame, Start runs before Update; later frames only run Update on behaviours
    // that have already started.
    for (int frame = 0; frame < 3; frame++)
    {
        MonoBehaviour.RunFrame();
        Thread.Sleep(20);
    }
}

static string RackState(UnlockableSuit suit)
{
    bool[] on = [.. suit.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.enabled),
        .. suit.GetComponentsInChildren<Collider>(true).Select(collider => collider.enabled),
        .. suit.GetComponentsInChildren<InteractTrigger>(true).Select(trigger => trigger.enabled && trigger.interactable)];
    // A renderer that is on and a collider that is off give "partly shown"; with no such
    // components, All is true and the result is "shown".
    return on.All(value => value) ? "shown" : on.Any(value => value) ? "partly shown" : "hidden";
}
