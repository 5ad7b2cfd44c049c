// Stand-in for TooManySuits, a soft dependency in its own assembly: it shows the unlocked suits on its
// page and hides the others.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TooManySuits;

public class TooManySuits
{
    public static SuitManager SuitManager { get; } = new();
}

public class SuitManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<UnlockableSuit> GetUnlockedSuits() => Resources.FindObjectsOfTypeAll<UnlockableSuit>();

    public void UpdateSuits()
    {
        List<UnlockableSuit> page = GetUnlockedSuits().ToList();
        foreach (UnlockableSuit suit in Resources.FindObjectsOfTypeAll<UnlockableSuit>())
        {
            bool shown = page.Contains(suit);
            foreach (Renderer renderer in suit.GetComponentsInChildren<Renderer>(true)) renderer.enabled = shown;
            foreach (Collider collider in suit.GetComponentsInChildren<Collider>(true)) collider.enabled = shown;
            foreach (InteractTrigger trigger in suit.GetComponentsInChildren<InteractTrigger>(true)) trigger.interactable = shown;
        }
    }
}
