// Stand-in for More Suits: one suit unlockable for each moresuits/*.png beside the plugin, added
// before StartOfRound.Start hangs the suits on the rack.
namespace MoreSuits;

public static class MoreSuitsMod
{
    public static void AddSuits(StartOfRound round, string pluginFolder)
    {
        string folder = Path.Combine(pluginFolder, "moresuits");
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.GetFiles(folder, "*.png").Order(StringComparer.Ordinal))
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = Path.GetFileNameWithoutExtension(file) });
    }
}
