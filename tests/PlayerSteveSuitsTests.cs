/*
 * Runs the built Example.dll as a child process and checks lines of its standard output. Each test
 * picks command-line options, optional config text and optional launcher account JSON. RunExample
 * lays these out in a fresh temporary folder, starts the process there and returns everything it
 * printed, after asserting an exit code of 0. Expected texts are either the plugin's log lines,
 * "[Level  :Player Steve Suits] ...", or the example's report lines such as "Rack:", "Sent to the
 * server:" and "Herobrine loaded the local skin:".
 */
using System.Diagnostics;
using Xunit;

// Each test runs the example in its own process: the plugin's state and patches are static.
public class PlayerSteveSuitsTests
{
    /// <summary>
    /// Alice comes first in the file but the active id is "b", so the expected skin name is Bob.
    /// </summary>
    private const string Accounts = """{"activeAccountLocalId": "b", "accounts": {"a": {"minecraftProfile": {"name": "Alice"}}, "b": {"minecraftProfile": {"name": "Bob"}}}}""";

    /// <summary>
    /// With no config all eight player suits are registered, and with Enable Player Suits off none
    /// are, so each playerN line must appear exactly when N &lt;= registered; for 0, all eight must
    /// be absent.
    /// </summary>
    [Theory]
    [InlineData("", 8)]
    [InlineData("[General]\nEnable Player Suits = false", 0)]
    public void Load_RegistersPlayerSuitsWithTheSteveReplacement(string settings, int registered)
    {
        string output = RunExample([], settings);
        Assert.Contains("[Info   :Player Steve Suits] Player Steve Suits 1.0.3 loaded.", output);
        for (int number = 1; number <= 8; number++)
            Assert.Equal(number <= registered, output.Contains($"ModelReplacementAPI: suit player{number} is replaced by PlayerSkinSteveReplacement."));
    }

    /// <summary>
    /// Without images RunExample starts from a copy that has no moresuits/ folder, so no playerN
    /// suits exist and an error is expected instead of the 8/8 count.
    /// </summary>
    [Theory]
    [InlineData(true, "[Info   :Player Steve Suits] Found 8/8 player suit definitions created by More Suits.")]
    [InlineData(false, "[Error  :Player Steve Suits] No player suit definitions were loaded. The package must contain moresuits/player1.png through player8.png.")]
    public void RoundStart_CountsMoreSuitsPlayerSuits(bool playerSuitImages, string expected) =>
        Assert.Contains(expected, RunExample([], playerSuitImages: playerSuitImages));

    /// <summary>
    /// Trace: 3 players with defaults show player1-3; a maximum of 2 caps that at player1-2; with
    /// the connected filter off, 2 players still show up to the maximum, 5; the three base suits
    /// are shown in every case, and without --toomanysuits no TooManySuits text may appear.
    /// </summary>
    [Theory]
    [InlineData("", 3, 3)]
    [InlineData("[Suits]\nMaximum Player Suits = 2", 3, 2)]
    [InlineData("[Suits]\nOnly Show Connected Players = false\nMaximum Player Suits = 5", 2, 5)]
    [InlineData("[General]\nEnable Player Suits = false", 3, 0)]
    public void SuitRack_ShowsOnlyTheVisiblePlayerSuits(string settings, int players, int shown)
    {
        string output = RunExample(["--players", players.ToString()], settings);
        foreach (string suit in new[] { "Orange suit", "Green suit", "Hazard suit" })
            Assert.Contains($"Rack: {suit} shown", output);
        for (int number = 1; number <= 8; number++)
            Assert.Contains($"Rack: player{number} {(number <= shown ? "shown" : "hidden")}", output);
        Assert.DoesNotContain("TooManySuits", output);
    }

    [Fact]
    public void TooManySuits_PageHoldsOnlyTheVisiblePlayerSuits()
    {
        string output = RunExample(["--toomanysuits", "--players", "2"]);
        Assert.Contains("[Info   :Player Steve Suits] TooManySuits filtering support enabled.", output);
        // The trailing \n pins the page to exactly these five names, so player3 onward must be
        // missing from it while also being hidden on the rack.
        Assert.Contains("TooManySuits page: Orange suit, Green suit, Hazard suit, player1, player2\n", output);
        Assert.Contains("Rack: player3 hidden", output);
    }

    /// <summary>
    /// The cases expect the following. A file without activeAccountLocalId yields Carol, the only
    /// account with a profile. An explicit username wins over the file. A missing file, malformed
    /// JSON or disabled detection gives the default skin.
    /// </summary>
    [Theory]
    [InlineData(Accounts, "", "", "Bob", "[Info   :Player Steve Suits] Herobrine will fetch the current Mojang skin for the active Java profile 'Bob'.")]
    [InlineData("""{"accounts": {"a": {}, "b": {"minecraftProfile": {"name": "Carol"}}}}""", "", "", "Carol", "'Carol'")]
    [InlineData(Accounts, "Dave", "", "Dave", "")]
    [InlineData(null, "", "", "default skin", "[Warning:Player Steve Suits] Minecraft Launcher's account file was not found; Herobrine will use its normal fallback.")]
    [InlineData("{ not json", "", "", "default skin", "[Warning:Player Steve Suits] Could not detect the active Minecraft Java profile:")]
    [InlineData(Accounts, "", "[Skins]\nDetect Active Minecraft Account = false", "default skin", "")]
    public void ActiveAccount_NamesTheLocalSkin(string accounts, string username, string settings, string skin, string log)
    {
        // The --username option is passed even when empty. An empty log text makes the second
        // assertion pass for any output.
        string output = RunExample(["--username", username], settings, accounts);
        Assert.Contains($"Herobrine loaded the local skin: {skin}\n", output);
        Assert.Contains(log, output);
    }

    /// <summary>
    /// Wearing player2 among three players dresses the Steve model. The trailing \n means the
    /// loaded skin is sent exactly once. With sync off, nothing is sent and the model wears no
    /// skin.
    /// </summary>
    [Theory]
    [InlineData("", "Sent to the server: Steve2010\n", "Steve model: Steve wears Miner2")]
    [InlineData("[Skins]\nUse Herobrine Synchronized Skins = false", "Sent to the server: nothing", "Steve model: Steve wears no skin")]
    public void SkinSync_SendsTheLoadedSkinOnceAndDressesTheSteveModel(string settings, string sent, string steve)
    {
        string output = RunExample(["--players", "3", "--suit", "player2", "--username", "Steve2010"], settings);
        Assert.Contains(sent, output);
        Assert.Contains(steve, output);
    }

    /// <summary>
    /// Orange suit is not a player suit, so no Steve model line may appear at all.
    /// </summary>
    [Fact]
    public void SteveModel_OnlyForPlayerSuits() =>
        Assert.DoesNotContain("Steve model:", RunExample(["--players", "3", "--suit", "Orange suit"]));

    /// <summary>
    /// Runs the example in a new working folder that is also the user's application data folder; with
    /// no player suit images, the example runs from a copy of its folder without moresuits/.
    /// </summary>
    private static string RunExample(string[] options, string settings = null, string launcherAccounts = null, bool playerSuitImages = true)
    {
        // The fresh folder is both the working folder, where the relative BepInEx/config path
        // resolves, and XDG_CONFIG_HOME, so the .minecraft folder written below is found there.
        string folder = Directory.CreateTempSubdirectory().FullName;
        string exampleFolder = AppContext.BaseDirectory;
        // Directory.GetFiles lists only top-level files, so the copy leaves out the moresuits/
        // subfolder and its images.
        if (!playerSuitImages)
        {
            exampleFolder = Directory.CreateDirectory(Path.Combine(folder, "plugin")).FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(exampleFolder, Path.GetFileName(file)));
        }
        if (settings != null)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName, "solvanor.playerstevesuits.cfg"), settings);
        if (launcherAccounts != null)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, ".minecraft")).FullName, "launcher_accounts.json"), launcherAccounts);

        // The options follow the DLL path on the dotnet command line; the example parses them
        // itself.
        ProcessStartInfo start = new("dotnet", [Path.Combine(exampleFolder, "Example.dll"), .. options])
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            Environment = { ["XDG_CONFIG_HOME"] = folder },
        };
        using Process process = Process.Start(start);
        // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The folder is deleted before the exit code is checked, so a failing run still cleans up.
        Directory.Delete(folder, true);
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
