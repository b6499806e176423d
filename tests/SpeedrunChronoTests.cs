using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stubs;
using TMPro;
using UnityEngine;
using Xunit;
using YAPYAP;

// One class, so that xunit runs these one at a time: they share the engine stand-in's state and the
// process-wide Harmony patches.
public class SpeedrunChronoTests : IDisposable
{
    /// <summary>
    /// The PlayerPrefs entry that holds the pause key as a KeyCode name, as checked after a rebind
    /// and a reset below.
    /// </summary>
    private const string SavedKeyName = "Telberel.SpeedrunChrono.PauseKey";

    /// <summary>
    /// Kept so Dispose can restore the real console after this test's log capture.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    /// <summary>
    /// xunit makes a new instance per test, so each test gets a fresh GameManager.
    /// </summary>
    private readonly GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();
    private GameObject pluginObject;

    public SpeedrunChronoTests()
    {
        // The stub logger writes to Console, so the plugin's log lines land in this writer.
        Console.SetOut(log);
    }

    public void Dispose()
    {
        // Every GameObject has exactly one Transform, its RectTransform, so this lists each object
        // once. The ToList copy is needed because Destroy removes objects from the list being
        // walked.
        foreach (Transform transform in Frames.Live<Transform>().ToList())
        {
            UnityEngine.Object.Destroy(transform.gameObject);
        }

        Console.SetOut(console);
    }

    /// <summary>
    /// The key is stored before the plugin is created, so the plugin finds it when it wakes.
    /// PlayerPrefs stays in memory across tests, and writing it every time keeps one test's rebind
    /// from leaking into the next.
    /// </summary>
    private void Load(string savedKey)
    {
        PlayerPrefs.SetString(SavedKeyName, savedKey);
        pluginObject = new GameObject("Plugin");
        pluginObject.AddComponent<SpeedrunChrono>();
    }

    private static TextMeshProUGUI Text(string objectName)
    {
        // Null when no such text exists. A duplicate would make SingleOrDefault throw, so two
        // chronos fail the test.
        return Frames.Live<TextMeshProUGUI>().SingleOrDefault(text => text.gameObject.name == objectName);
    }

    private static string Chrono => Text("ChronoText")?.text;

    private static string Message => Text("MessageText")?.text;

    /// <summary>
    /// An empty or unknown saved key falls back to BackQuote, shown as ².
    /// </summary>
    [Theory]
    [InlineData("P", "P")]
    [InlineData("", "²")]
    [InlineData("NoSuchKey", "²")]
    public void Load_ReadsTheSavedKeyAndPatchesTheRoundStart(string savedKey, string shownKey)
    {
        Load(savedKey);
        gameManager.SvStartRound();
        Frames.Wait(2.5f);

        Assert.Contains("Pause key: " + shownKey + Environment.NewLine, log.ToString());
        Assert.Equal("00:02.500", Chrono);
    }

    [Fact]
    public void TimeARun_CountsPastAnHourAndKeepsTheTimeOnLaterRounds()
    {
        Load("");
        gameManager.SvStartRound();
        Assert.Equal("00:00.000", Chrono);

        // 3725.5 s is 62 min 5.5 s. The second round start does not reset the chrono, and another
        // 0.5 s gives 62:06.000, with minutes not folded into hours.
        Frames.Wait(3725.5f);
        gameManager.SvStartRound();
        Frames.Wait(0.5f);

        Assert.Equal("62:06.000", Chrono);
    }

    [Fact]
    public void StartMessage_NamesThePauseKeyForSevenSeconds()
    {
        Load("");
        gameManager.SvStartRound();
        // The message is still there at 6.5 s and gone by 7 s.
        Frames.Wait(6.5f);

        Assert.Equal("The key to pause/resume the timer is ², and you can change it in the settings.", Message);

        Frames.Wait(0.5f);

        Assert.Null(Message);
        Assert.NotNull(Chrono);
    }

    [Fact]
    public void PauseKey_FreezesAndResumesTheChronoOnlyOnceARoundStarted()
    {
        Load("");
        // Before any round starts, the pause key logs nothing.
        Frames.Press(KeyCode.BackQuote);
        Assert.DoesNotContain("Timer paused.", log.ToString());

        gameManager.SvStartRound();
        Frames.Wait(1f);
        Frames.Press(KeyCode.BackQuote);
        Frames.Wait(1f);
        // One second counted, then one paused, so the chrono reads 00:01.000.
        Assert.Equal("00:01.000 [PAUSED]", Chrono);

        Frames.Press(KeyCode.BackQuote);
        Frames.Wait(1f);
        Assert.Equal("00:02.000", Chrono);
    }

    [Fact]
    public void Restart_RemovesTheChronoAndMessageAndTheNextRoundStartsFromZero()
    {
        Load("");
        gameManager.SvStartRound();
        Frames.Wait(2f);
        gameManager.RestartGame();

        Assert.Null(Chrono);
        Assert.Null(Message);

        gameManager.SvStartRound();

        Assert.Equal("00:00.000", Chrono);
        Assert.NotNull(Message);
    }

    [Fact]
    public void SettingsWindow_OpensAndClosesWithF8OrClose()
    {
        Load("P");
        Frames.Press(KeyCode.F8);
        // Only buttons and the key label are compared, leaving out the window title and other
        // text.
        Assert.Equal(new[] { "Current key: P", "[Change Key]", "[Reset to ²]", "[Close]" }, Frames.Drawn.Where(drawn => drawn.StartsWith("[") || drawn.StartsWith("Current")));

        Frames.Press(KeyCode.F8);
        Assert.Empty(Frames.Drawn);

        Frames.Press(KeyCode.F8);
        Frames.Click("Close");
        Assert.Empty(Frames.Drawn);
    }

    [Fact]
    public void Rebind_SavesTheNextKeyAndEscapeCancelOrResetLeaveOrRestoreIt()
    {
        Load("");
        Frames.Press(KeyCode.F8);
        Frames.Click("Change Key");
        // F8 during the wait neither closes the window nor ends the wait.
        Frames.Press(KeyCode.F8);
        Assert.Contains("Press a key...", Frames.Drawn);

        Frames.Press(KeyCode.Escape);
        Assert.Contains("Current key: ²", Frames.Drawn);

        Frames.Click("Change Key");
        Frames.Click("Cancel");
        Assert.Contains("Current key: ²", Frames.Drawn);

        Frames.Click("Change Key");
        Frames.Press(KeyCode.P);
        Assert.Contains("Current key: P", Frames.Drawn);
        Assert.Equal("P", PlayerPrefs.GetString(SavedKeyName, ""));

        gameManager.SvStartRound();
        // The rebound P pauses the new round at zero.
        Frames.Press(KeyCode.P);
        Assert.Equal("00:00.000 [PAUSED]", Chrono);

        // Reset stores the default as the enum name BackQuote.
        Frames.Click("Reset to ²");
        Assert.Contains("Current key: ²", Frames.Drawn);
        Assert.Equal("BackQuote", PlayerPrefs.GetString(SavedKeyName, ""));
    }

    [Fact]
    public void GameFont_IsTakenFromAPawnsNameLabelWhenOneExists()
    {
        Load("");
        gameManager.SvStartRound();
        Assert.DoesNotContain("Could not get game font", log.ToString());
        gameManager.RestartGame();

        // Adds a pawn whose name label has its own font, after the restart cleared the first
        // round's texts.
        PawnView pawn = new GameObject("Pawn").AddComponent<PawnView>();
        pawn.PlayerNameText = pawn.gameObject.AddComponent<TextMeshProUGUI>();
        pawn.PlayerNameText.font = new TMP_FontAsset { name = "PawnFont" };
        gameManager.SvStartRound();

        Assert.Equal("PawnFont", Text("ChronoText").font.name);
        Assert.Equal("PawnFont", Text("MessageText").font.name);
    }

    [Fact]
    public void Unload_RemovesThePatchesTheChronoAndTheMessage()
    {
        Load("");
        gameManager.SvStartRound();
        // Destroy sends OnDestroy to the plugin at once, which removes its texts and its Harmony
        // postfix.
        UnityEngine.Object.Destroy(pluginObject);

        Assert.Null(Chrono);
        Assert.Null(Message);

        // With the patch gone, a later round start makes no chrono.
        gameManager.SvStartRound();

        Assert.Null(Chrono);
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameManager), "SvStartRound")).Postfixes);
    }
}
