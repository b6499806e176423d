// Plays the host's part from typed commands: the game makes a GameManager and a player pawn, the
// loader adds the plugin, and the engine's stand-in runs frames, key presses and button clicks.
using System;
using System.Globalization;
using Stubs;
using TMPro;
using UnityEngine;
using YAPYAP;

public static class Program
{
    public static void Main()
    {
        // The pawn's name label gets its own font, and the printout after each command names every
        // text's font, so you can see which texts use PawnFont and which keep the default.
        GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();
        PawnView pawn = new GameObject("Pawn").AddComponent<PawnView>();
        pawn.PlayerNameText = new GameObject("PlayerName").AddComponent<TextMeshProUGUI>();
        pawn.PlayerNameText.text = "Player";
        pawn.PlayerNameText.font = new TMP_FontAsset { name = "PawnFont" };

        // AddComponent sends Awake to the plugin at once. The game objects above already exist by
        // then.
        GameObject pluginObject = new GameObject("SpeedrunChrono");
        pluginObject.AddComponent<SpeedrunChrono>();

        string line;
        // Input ends at end of file or on "quit". Either way the plugin object is destroyed below.
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            // Only the first space splits the line, so "click Reset to ²" keeps "Reset to ²" whole
            // as the button label.
            string[] words = line.Split(' ', 2);
            // A bare command such as "round" gets an empty argument.
            string argument = words.Length > 1 ? words[1] : "";

            switch (words[0])
            {
                case "round":
                    gameManager.SvStartRound();
                    break;
                case "restart":
                    gameManager.RestartGame();
                    break;
                // Parsing uses the invariant culture, so "2.5" reads the same on any locale.
                // Infinity is refused because Frames.Wait would never end: infinity minus 1/64
                // stays infinity.
                case "wait" when float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) && float.IsFinite(seconds):
                    Frames.Wait(seconds);
                    break;
                // Enum.TryParse is case-sensitive and also takes numbers. So "press p" fails, and
                // "press 500" parses but is refused by IsDefined.
                case "press" when Enum.TryParse(argument, out KeyCode key) && Enum.IsDefined(key):
                    Frames.Press(key);
                    break;
                case "click":
                    Frames.Click(argument);
                    break;
                // The continue skips the printout, so a bad command prints only its error line.
                default:
                    Console.WriteLine("Unknown command or key: " + line);
                    continue;
            }

            // Lists every live TextMeshPro text after the command's frames, with its object name,
            // text and font name.
            foreach (TextMeshProUGUI text in Frames.Live<TextMeshProUGUI>())
            {
                Console.WriteLine("  " + text.gameObject.name + ": " + text.text + " [" + text.font.name + "]");
            }

            // Drawn holds only what the last Repaint pass drew.
            foreach (string drawn in Frames.Drawn)
            {
                Console.WriteLine("  GUI: " + drawn);
            }
        }

        UnityEngine.Object.Destroy(pluginObject);
    }
}
