// Stand-in for ModelReplacementAPI: suit names registered to body replacements, and a body
// replacement added to a player who wears a registered suit.
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public static class ModelReplacementAPI
{
    private static readonly Dictionary<string, Type> SuitReplacements = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type)
    {
        SuitReplacements[suitNameToReplace] = type;
        Console.WriteLine($"ModelReplacementAPI: suit {suitNameToReplace} is replaced by {type.Name}.");
    }

    /// <summary>Gives the player the body replacement registered for the suit that the player wears.</summary>
    public static void ApplySuitModel(PlayerControllerB player)
    {
        string suitName = StartOfRound.Instance.unlockablesList.unlockables[player.currentSuitID].unlockableName;
        if (SuitReplacements.TryGetValue(suitName, out Type type))
            ((BodyReplacementBase)player.gameObject.AddComponent(type)).Initialize(player, suitName);
    }
}

public abstract class BodyReplacementBase : MonoBehaviour
{
    protected GameObject replacementModel;
    protected PlayerControllerB controller;
    protected string suitName;

    internal void Initialize(PlayerControllerB player, string suit)
    {
        controller = player;
        suitName = suit;
        replacementModel = LoadModel();
        AddModelScripts();
    }

    protected abstract GameObject LoadModel();

    protected virtual void AddModelScripts() { }
}
