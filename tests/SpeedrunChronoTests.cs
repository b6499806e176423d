using System;
using System.IO;
using System.Linq;
using Stubs;
using TMPro;
using UnityEngine;
using Xunit;
using YAPYAP;

// One class, so that xunit runs these one at a time: they share the engine stand-in's state and the
// process-wide Harmony patches.
public class SpeedrunChronoTests : IDisposable
{
    private const string SavedKeyName = "Telberel.SpeedrunChrono.PauseKey";

    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();
    private GameObject pluginObject;

    public SpeedrunChronoTests()
    {
        Console.SetOut(log);
    }

    public void Dispose()
    {
        foreach (Transform transform in Frames.Live<Transform>().ToList())
        {
            UnityEngine.Object.Destroy(transform.gameObject);
        }

        Console.SetOut(console);
    }

    private void Load(string savedKey)
    {
        PlayerPrefs.SetString(SavedKeyName, savedKey);
        pluginObject = new GameObject("Plugin");
        pluginObject.AddComponent<SpeedrunChrono>();
    }

    private static TextMeshProUGUI Text(string objectName)
    {
        return Frames.Live<TextMeshProUGUI>().SingleOrDefault(text => text.gameObject.name == objectName);
    }

    private static string Chrono => Text("ChronoText")?.text;

    private static string Message => Text("MessageText")?.text;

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
}
