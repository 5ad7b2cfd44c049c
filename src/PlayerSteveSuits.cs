/*
 * Registers a Steve model replacement for the suits named player1 to player8 and hides player
 * suits beyond a configured maximum or the number of players present. It also carries Minecraft
 * skins that the Herobrine mod loads onto those models. Plugin.Awake binds the config, registers
 * the replacements and applies the Harmony patches, two of them found by reflection. Plugin.Update
 * runs about once a second to refresh suit visibility and to drive HerobrineSkinSynchronizer,
 * which calls Herobrine's SyncWithServer at most every five seconds. Each replacement model gets a
 * PlayerSkinApplicator that maps the suit's number to the player slot with the same index and
 * applies that slot's skin texture. TryPlayerNumber and Normalize are the shared test for whether
 * a suit is a player suit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PlayerSteveSuits;

/// <summary>
/// The four hard dependencies mean BepInEx loads this plugin only when those mods are present.
/// TooManySuits is soft, so it may be missing, and the code reaches it only by reflection.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("KoolKids.Steve", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Kittenji.HerobrineMod", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("TooManySuits", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "solvanor.playerstevesuits";
    public const string Name = "Player Steve Suits";
    public const string Version = "1.0.3";

    /// <summary>
    /// Shared with the other classes in this file; it stays null until Awake runs, which is why
    /// every use goes through ?.
    /// </summary>
    internal static ManualLogSource Log;
    private static ConfigEntry<bool> Enabled;
    private static ConfigEntry<bool> ConnectedPlayersOnly;
    private static ConfigEntry<int> MaximumPlayerSuits;
    internal static ConfigEntry<bool> UseSynchronizedSkins;
    internal static ConfigEntry<bool> DetectActiveMinecraftAccount;
    /// <summary>
    /// Set only after the GetUnlockedSuits postfix is actually applied; while it is true,
    /// RefreshVisibleSuits stops toggling components and the visible count is enforced through
    /// FilterTooManySuits instead.
    /// </summary>
    private static bool _tooManySuitsPatched;
    /// <summary>
    /// A realtime timestamp that holds Update back to one refresh per second.
    /// </summary>
    private float _nextRefresh;

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    private static class StartPatch
    {
        /// <summary>
        /// Runs last and after More Suits and TooManySuits, so the unlockables list already holds
        /// their suit entries when it is counted.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("x753.More_Suits", "TooManySuits")]
        private static void Postfix(StartOfRound __instance)
        {
            // Zero means no unlockable name normalized to player1 through player8, so More Suits
            // created none of them.
            int created = CountPlayerSuitDefinitions(__instance);
            if (created == 0)
                Log?.LogError("No player suit definitions were loaded. The package must contain moresuits/player1.png through player8.png.");
            else
                Log?.LogInfo($"Found {created}/8 player suit definitions created by More Suits.");
            // Resetting the cached count makes the next refresh notify TooManySuits even when the
            // count matches the previous round's.
            _lastVisibleCount = -1;
            RefreshVisibleSuits();
        }
    }

    /// <summary>
    /// Config is bound before the registration loop reads Enabled. Enabled is only read here for
    /// registration, so changing it takes a restart. PatchAll applies StartPatch, and the
    /// reflection-based patches follow.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enable Player Suits", true, "Enables the player1-player8 suit entries and their Steve model replacements. Requires a restart.");
        ConnectedPlayersOnly = Config.Bind("Suits", "Only Show Connected Players", true, "Shows only as many player suits as there are players currently in the lobby.");
        // The range restricts the entry to 1..8, and GetVisibleSuitCount clamps it again before
        // use.
        MaximumPlayerSuits = Config.Bind("Suits", "Maximum Player Suits", 8,
            new ConfigDescription("Maximum number of player suits that can be shown.", new AcceptableValueRange<int>(1, 8)));
        UseSynchronizedSkins = Config.Bind("Skins", "Use Herobrine Synchronized Skins", true,
            "Applies the corresponding player's Minecraft skin synchronized by Herobrine.");
        DetectActiveMinecraftAccount = Config.Bind("Skins", "Detect Active Minecraft Account", true,
            "When Herobrine has no username override, reads the active Java profile from the official Minecraft Launcher and downloads its current skin from Mojang instead of using the launcher's old skin cache.");

        if (Enabled.Value)
            for (int i = 1; i <= 8; i++)
                ModelReplacementAPI.RegisterSuitModelReplacement($"player{i}", typeof(PlayerSkinSteveReplacement));

        Harmony harmony = new(Guid);
        harmony.PatchAll();
        PatchHerobrineSkinSource(harmony);
        PatchTooManySuits(harmony);
        Logger.LogInfo($"{Name} {Version} loaded.");
    }

    private void Update()
    {
        // Realtime is used so the timer does not depend on Time.timeScale.
        if (Time.realtimeSinceStartup < _nextRefresh) return;
        _nextRefresh = Time.realtimeSinceStartup + 1f;
        RefreshVisibleSuits();
        HerobrineSkinSynchronizer.Update();
    }

    private static int CountPlayerSuitDefinitions(StartOfRound round)
    {
        // Returns 0 when the round or its unlockables are not available yet.
        if (round?.unlockablesList?.unlockables == null) return 0;
        return round.unlockablesList.unlockables.Count(item => TryPlayerNumber(Normalize(item?.unlockableName), out _));
    }

    private static void RefreshVisibleSuits()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round?.unlockablesList?.unlockables == null) return;
        int visible = GetVisibleSuitCount();
        // FindObjectsOfTypeAll also returns inactive objects, so suits that are switched off are
        // still found and can be shown again.
        foreach (UnlockableSuit suit in Resources.FindObjectsOfTypeAll<UnlockableSuit>())
        {
            if (suit == null) continue;
            int id;
            // Reading the synced ID can throw, and such suits are skipped for this pass.
            try { id = suit.syncedSuitID.Value; } catch { continue; }
            if (id < 0 || id >= round.unlockablesList.unlockables.Count) continue;
            if (!TryPlayerNumber(Normalize(round.unlockablesList.unlockables[id]?.unlockableName), out int number)) continue;

            // With visible = 3, player1 to player3 stay usable and player4 to player8 are hidden.
            // Suits whose names are not player suits were skipped above and are never touched.
            bool wanted = number <= visible;
            // TooManySuits owns page visibility.
            if (!_tooManySuitsPatched)
            {
                foreach (Renderer renderer in suit.GetComponentsInChildren<Renderer>(true)) renderer.enabled = wanted;
                foreach (Collider collider in suit.GetComponentsInChildren<Collider>(true)) collider.enabled = wanted;
                // Both enabled and interactable are cleared so that a hidden suit cannot be
                // selected.
                foreach (InteractTrigger interact in suit.GetComponentsInChildren<InteractTrigger>(true))
                {
                    interact.enabled = wanted;
                    interact.interactable = wanted;
                }
            }
        }
        // TooManySuits rebuilds its pages only when the count changes, not on every one-second
        // tick.
        if (_lastVisibleCount != visible)
        {
            _lastVisibleCount = visible;
            NotifyTooManySuits();
        }
    }

    private static int _lastVisibleCount = -1;

    /// <summary>
    /// Returns 0 when disabled. Otherwise it returns the clamped maximum, or the smaller of that
    /// maximum and the player count when connected-only is on. Example: maximum 8,
    /// connectedPlayersAmount 2 (3 after adding one) and 2 controlled or dead scripts gives
    /// max(3,2)=3, then min(8,3)=3.
    /// </summary>
    private static int GetVisibleSuitCount()
    {
        if (Enabled == null || !Enabled.Value) return 0;
        int max = Mathf.Clamp(MaximumPlayerSuits?.Value ?? 8, 1, 8);
        if (ConnectedPlayersOnly == null || !ConnectedPlayersOnly.Value) return max;

        StartOfRound round = StartOfRound.Instance;
        int managedPeers = (round?.connectedPlayersAmount ?? 0) + 1;
        int activePlayers = round?.allPlayerScripts?.Count(player => player != null && (player.isPlayerControlled || player.isPlayerDead)) ?? 0;
        // The larger of the two estimates is used, clamped to 1..8 so at least one player suit
        // always stays available.
        int connected = Mathf.Clamp(Math.Max(managedPeers, activePlayers), 1, 8);
        return Math.Min(max, connected);
    }

    /// <summary>
    /// Filter predicate for TooManySuits. It keeps any suit it cannot identify, such as an
    /// unreadable ID, an out-of-range ID or a non-player name. It drops only null suits and player
    /// suits numbered above the visible count.
    /// </summary>
    private static bool ShouldIncludeSuit(UnlockableSuit suit)
    {
        if (suit == null) return false;
        StartOfRound round = StartOfRound.Instance;
        int suitId;
        try { suitId = suit.syncedSuitID.Value; }
        catch { return true; }
        if (round?.unlockablesList?.unlockables == null || suitId < 0 || suitId >= round.unlockablesList.unlockables.Count)
            return true;
        return !TryPlayerNumber(Normalize(round.unlockablesList.unlockables[suitId]?.unlockableName), out int number)
            || number <= GetVisibleSuitCount();
    }

    /// <summary>
    /// Harmony postfix that replaces the returned sequence. Where is lazy, so the visible count is
    /// read when TooManySuits enumerates the result.
    /// </summary>
    private static void FilterTooManySuits(ref IEnumerable<UnlockableSuit> __result)
    {
        if (__result != null) __result = __result.Where(ShouldIncludeSuit);
    }

    private static void PatchTooManySuits(Harmony harmony)
    {
        // Looked up by name, so there is no compile-time reference. If the type or method is
        // absent, nothing is patched and the flag stays false.
        MethodInfo method = AccessTools.Method(AccessTools.TypeByName("TooManySuits.SuitManager"), "GetUnlockedSuits");
        if (method == null) return;
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), nameof(FilterTooManySuits)));
        _tooManySuitsPatched = true;
        Log?.LogInfo("TooManySuits filtering support enabled.");
    }

    private static void PatchHerobrineSkinSource(Harmony harmony)
    {
        // Matches only the FetchSkins overload that takes a single string[] parameter.
        MethodInfo method = AccessTools.Method(AccessTools.TypeByName("Kittenji.HerobrineMod.Skins.MCSkinAPI"), "FetchSkins", new[] { typeof(string[]) });
        if (method == null)
        {
            Log?.LogWarning("Could not find Herobrine's skin-fetch method. Automatic current-skin detection is unavailable.");
            return;
        }

        // A prefix can replace the names argument before Herobrine fetches the skins.
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(ActiveMinecraftAccountPatch), nameof(ActiveMinecraftAccountPatch.Prefix)));
        Log?.LogInfo("Active Minecraft Java account skin detection enabled.");
    }

    /// <summary>
    /// Fetches TooManySuits' static SuitManager property and calls its UpdateSuits. A missing
    /// member makes the null-conditional chain do nothing, and exceptions are logged rather than
    /// thrown.
    /// </summary>
    private static void NotifyTooManySuits()
    {
        if (!_tooManySuitsPatched) return;
        try
        {
            Type tooManySuitsType = AccessTools.TypeByName("TooManySuits.TooManySuits");
            object manager = AccessTools.PropertyGetter(tooManySuitsType, "SuitManager")?.Invoke(null, null);
            AccessTools.Method(manager?.GetType(), "UpdateSuits")?.Invoke(manager, null);
        }
        catch (Exception exception)
        {
            Log?.LogWarning($"Could not refresh TooManySuits pages: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Example: "Player3" gives 3 and true. "player9" is parsed but rejected by the range check,
    /// and "player" fails because the remainder is empty. On false, number may still hold a parsed
    /// value, so callers read it only on true.
    /// </summary>
    internal static bool TryPlayerNumber(string name, out int number)
    {
        number = 0;
        return name != null
            && name.StartsWith("player", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.Substring(6), out number)
            && number is >= 1 and <= 8;
    }

    /// <summary>
    /// Example: "  Player2 Suit " becomes "Player2", and null becomes an empty string. Only one
    /// trailing " suit" is removed, ignoring case.
    /// </summary>
    internal static string Normalize(string name)
    {
        string value = (name ?? string.Empty).Trim();
        if (value.EndsWith(" suit", StringComparison.OrdinalIgnoreCase))
            value = value.Substring(0, value.Length - 5).Trim();
        return value;
    }
}

/// <summary>
/// Prefix for Herobrine's FetchSkins. When no usable name is given, it substitutes the profile name
/// of the Minecraft Launcher account.
/// </summary>
internal static class ActiveMinecraftAccountPatch
{
    /// <summary>
    /// The lookup runs at most once per process. A null result is cached too, so the file is read
    /// once and failures are not retried.
    /// </summary>
    private static bool _resolved;
    private static string _profileName;

    internal static void Prefix(ref string[] names)
    {
        if (Plugin.DetectActiveMinecraftAccount == null || !Plugin.DetectActiveMinecraftAccount.Value)
            return;

        // An explicit Herobrine username always wins. Empty names fall back to the launcher account.
        if (names != null && names.Any(name => !string.IsNullOrWhiteSpace(name))) return;
        // Reached only when names is null or every entry is null or whitespace.
        string profileName = GetActiveProfileName();
        if (!string.IsNullOrWhiteSpace(profileName)) names = new[] { profileName };
    }

    private static string GetActiveProfileName()
    {
        if (_resolved) return _profileName;
        _resolved = true;

        try
        {
            // The path is under the roaming ApplicationData folder, in .minecraft.
            string accountsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "launcher_accounts.json");
            if (!File.Exists(accountsPath))
            {
                Plugin.Log?.LogWarning("Minecraft Launcher's account file was not found; Herobrine will use its normal fallback.");
                return null;
            }

            // Any read or parse failure goes to the catch, which leaves _profileName null.
            JObject root = JObject.Parse(File.ReadAllText(accountsPath));
            JObject accounts = root["accounts"] as JObject;
            string activeId = root.Value<string>("activeAccountLocalId");
            // Reads accounts[activeAccountLocalId].minecraftProfile.name; each missing step yields
            // null.
            _profileName = (!string.IsNullOrWhiteSpace(activeId) ? accounts?[activeId] : null)?["minecraftProfile"]?.Value<string>("name");

            // Microsoft and legacy accounts do not always populate activeAccountLocalId consistently.
            if (string.IsNullOrWhiteSpace(_profileName) && accounts != null)
                _profileName = accounts.Properties()
                    .Select(property => property.Value?["minecraftProfile"]?.Value<string>("name"))
                    .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

            // When the active-ID lookup fails, the fallback above takes the first account in file
            // order that has a non-blank profile name.
            if (!string.IsNullOrWhiteSpace(_profileName))
                Plugin.Log?.LogInfo($"Herobrine will fetch the current Mojang skin for the active Java profile '{_profileName}'.");
            else
                Plugin.Log?.LogWarning("No Java profile was found in Minecraft Launcher; Herobrine will use its normal fallback.");
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning($"Could not detect the active Minecraft Java profile: {exception.GetBaseException().Message}");
        }

        // A null return makes Prefix leave Herobrine's arguments unchanged.
        return _profileName;
    }
}

/// <summary>
/// Every five seconds, if the local player's Herobrine networking component holds a loaded skin,
/// calls its SyncWithServer method by reflection.
/// </summary>
internal static class HerobrineSkinSynchronizer
{
    private static Type _networkingType;
    private static FieldInfo _skinField;
    private static FieldInfo _skinLoadedField;
    private static MethodInfo _syncMethod;
    private static float _nextSync;

    internal static void Update()
    {
        if (Plugin.UseSynchronizedSkins == null || !Plugin.UseSynchronizedSkins.Value || Time.realtimeSinceStartup < _nextSync) return;
        // The timer advances before the checks, so a failed lookup also waits five seconds before
        // it is tried again.
        _nextSync = Time.realtimeSinceStartup + 5f;
        // Members are resolved by name. If the type is not found, _networkingType stays null, the
        // lookup is repeated on later calls, and Update returns early.
        EnsureReflection();

        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        Component networking = player == null || _networkingType == null ? null : player.GetComponent(_networkingType);
        object skin = networking == null ? null : _skinField?.GetValue(networking);
        if (skin == null || _skinLoadedField == null || !(bool)_skinLoadedField.GetValue(skin)) return;

        try { _syncMethod?.Invoke(networking, null); }
        catch (Exception exception) { Plugin.Log?.LogWarning($"Could not synchronize the local Minecraft skin: {exception.GetBaseException().Message}"); }
    }

    private static void EnsureReflection()
    {
        if (_networkingType != null) return;
        _networkingType = AccessTools.TypeByName("Kittenji.HerobrineMod.Networking.MinecraftPlayerNetworking");
        _skinField = AccessTools.Field(_networkingType, "skin");
        _skinLoadedField = AccessTools.Field(_skinField?.FieldType, "isLoaded");
        _syncMethod = AccessTools.Method(_networkingType, "SyncWithServer");
    }
}

/// <summary>
/// After the base class builds its model scripts, reads the private replacementModel field and
/// attaches a PlayerSkinApplicator that carries this replacement's controller and suit name.
/// </summary>
public sealed class PlayerSkinSteveReplacement : MRSTEVE
{
    private static readonly FieldInfo ReplacementModelField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");

    protected override void AddModelScripts()
    {
        base.AddModelScripts();
        GameObject model = ReplacementModelField?.GetValue(this) as GameObject;
        if (model == null) return;
        PlayerSkinApplicator applicator = model.AddComponent<PlayerSkinApplicator>();
        applicator.Owner = controller;
        applicator.SuitName = suitName;
    }
}

/// <summary>
/// Every half second, applies a Herobrine skin to the replacement model. It takes the player number
/// from the suit name, or failing that from the owner's current suit, and uses player slot
/// number-1, so the skin belongs to that slot rather than to the wearer. It reapplies only when the
/// slot's loaded texture changes.
/// </summary>
public sealed class PlayerSkinApplicator : MonoBehaviour
{
    private static Type _networkingType;
    private static FieldInfo _skinField;
    private static FieldInfo _skinTextureField;
    private static FieldInfo _skinLoadedField;
    private static MethodInfo _applyMethod;

    internal PlayerControllerB Owner;
    internal string SuitName;
    /// <summary>
    /// Holds the texture last applied, so an unchanged skin is not pushed to the renderers again.
    /// </summary>
    private Texture _lastTexture;
    private float _nextAttempt;

    private void Update()
    {
        if (Plugin.UseSynchronizedSkins == null || !Plugin.UseSynchronizedSkins.Value) return;
        if (Time.realtimeSinceStartup < _nextAttempt) return;
        _nextAttempt = Time.realtimeSinceStartup + 0.5f;
        // The suit name is tried first. The fallback resolves the owner's currentSuitID through
        // the unlockables list.
        if (!Plugin.TryPlayerNumber(Plugin.Normalize(SuitName), out int number))
        {
            int id = Owner == null ? -1 : Owner.currentSuitID;
            List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables == null || id < 0 || id >= unlockables.Count || !Plugin.TryPlayerNumber(Plugin.Normalize(unlockables[id].unlockableName), out number))
                return;
        }
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        // Example: player2 maps to allPlayerScripts[1]. A number beyond the array or an empty slot
        // makes this tick do nothing.
        if (players == null || number > players.Length || players[number - 1] == null) return;

        EnsureReflection();
        Component networking = _networkingType == null ? null : players[number - 1].GetComponent(_networkingType);
        object skin = networking == null ? null : _skinField?.GetValue(networking);
        if (skin == null || _skinLoadedField == null || !(bool)_skinLoadedField.GetValue(skin)) return;
        Texture texture = _skinTextureField?.GetValue(skin) as Texture;
        if (texture == null || texture == _lastTexture) return;

        // Apply runs on the source player's networking component, once for each skinned renderer
        // of the model, including inactive ones.
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            _applyMethod?.Invoke(networking, new object[] { renderer });
        // Recorded only after applying, so a later texture change in that slot is applied again.
        _lastTexture = texture;
    }

    private static void EnsureReflection()
    {
        if (_networkingType != null) return;
        _networkingType = AccessTools.TypeByName("Kittenji.HerobrineMod.Networking.MinecraftPlayerNetworking");
        _skinField = AccessTools.Field(_networkingType, "skin");
        Type skinType = _skinField?.FieldType;
        _skinTextureField = AccessTools.Field(skinType, "texture");
        _skinLoadedField = AccessTools.Field(skinType, "isLoaded");
        // Resolves the Apply overload that takes one SkinnedMeshRenderer, which is the form
        // invoked in Update.
        _applyMethod = AccessTools.Method(_networkingType, "Apply", new[] { typeof(SkinnedMeshRenderer) });
    }
}
