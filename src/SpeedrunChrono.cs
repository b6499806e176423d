/*
 * Times a speedrun across all rounds of one game and shows it as a screen overlay, along with a
 * settings window where the player picks the pause key. Harmony postfixes on GameManager's
 * round-start and restart methods drive the state. The first round after load or after a restart
 * zeroes the timer, builds the HUD and shows a hint message. Later rounds let the timer keep
 * running, and a restart clears everything. Update advances the timer and the message countdown
 * and reads the pause and F8 keys. OnGUI draws the settings window or the key-capture prompt, and
 * the chosen key is kept in PlayerPrefs.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using YAPYAP;

[BepInPlugin("Telberel.SpeedrunChrono", "Speedrun Chrono", "2.0.0")]
public class SpeedrunChrono : BaseUnityPlugin
{
    /// <summary>
    /// The static Harmony postfixes have no instance of their own and reach the plugin through this
    /// field. It is cleared in OnDestroy so that postfixes firing later do nothing.
    /// </summary>
    public static SpeedrunChrono Instance;

    private Harmony harmony;

    /// <summary>
    /// Elapsed run time in seconds. It grows only while timerStarted is true and timerPaused is
    /// false.
    /// </summary>
    private float timer = 0f;
    private bool timerStarted = false;
    private bool timerPaused = false;
    /// <summary>
    /// True from the first round start until RestartGame. It is what separates a new game from a
    /// later round of the same game.
    /// </summary>
    private bool gameRunning = false;

    private KeyCode pauseKey = KeyCode.BackQuote;

    /// <summary>
    /// While true, OnGUI shows the key-capture prompt, and Update ignores both the pause key and
    /// F8.
    /// </summary>
    private bool waitingForKey = false;

    /// <summary>
    /// Seconds left before the start message is removed. Zero means no countdown is running.
    /// </summary>
    private float messageTimer = 0f;

    private bool showSettings = false;

    private const string SavedKeyName = "Telberel.SpeedrunChrono.PauseKey";

    // Chrono HUD
    private GameObject chronoCanvasObject;
    private Canvas chronoCanvas;
    private TextMeshProUGUI chronoText;

    // Start message
    private GameObject messageCanvasObject;
    private Canvas messageCanvas;
    private TextMeshProUGUI messageText;

    // F8 GUI
    private bool guiInitialized = false;

    // Kept between frames so the window stays where the player drags it; centred on first open.
    private Rect settingsWindowRect;

    private GUIStyle windowStyle;
    private GUIStyle titleStyle;
    private GUIStyle normalStyle;
    private GUIStyle buttonStyle;

    private void Awake()
    {
        Instance = this;

        // The saved key must be loaded before the log line below prints its name.
        LoadPauseKey();

        harmony = new Harmony("Telberel.SpeedrunChrono");

        try
        {
            // Passing this type makes Harmony apply only the HarmonyPatch-attributed methods
            // declared in it. A failure is logged, and the plugin stays loaded without its game
            // hooks.
            harmony.PatchAll(typeof(SpeedrunChrono));
            Logger.LogInfo("[SpeedrunChrono] Harmony patches installed.");
        }
        catch (System.Exception e)
        {
            Logger.LogError("[SpeedrunChrono] Harmony error: " + e);
        }

        Logger.LogInfo("[SpeedrunChrono] Speedrun Chrono loaded.");
        Logger.LogInfo("[SpeedrunChrono] Pause key: " + GetReadableKeyName(pauseKey));
    }

    private void OnDestroy()
    {
        // Removes the patches made under this Harmony id, so the game methods no longer call into
        // a destroyed plugin.
        try { harmony?.UnpatchSelf(); } catch { }
        DestroyChronoHUD();
        DestroyMessage();
        Instance = null;
    }

    private void Update()
    {
        if (timerStarted && !timerPaused)
        {
            // Unscaled time keeps the chrono counting real seconds even when the game changes
            // Time.timeScale.
            timer += Time.unscaledDeltaTime;
        }

        // Update runs before OnGUI in a frame. So the key pressed to finish a capture is seen here
        // while waitingForKey is still true, and it does not also toggle the pause.
        if (!waitingForKey && timerStarted && Input.GetKeyDown(pauseKey))
        {
            TogglePause();
        }

        if (!waitingForKey && Input.GetKeyDown(KeyCode.F8))
        {
            showSettings = !showSettings;
        }

        // The countdown uses unscaled time, like the timer. When it crosses zero, the message
        // canvas is destroyed and the timer is reset to 0.
        if (messageTimer > 0f)
        {
            messageTimer -= Time.unscaledDeltaTime;
            if (messageTimer <= 0f)
            {
                DestroyMessage();
            }
        }

        // Redraws the HUD text every frame. The call returns at once when no HUD exists.
        UpdateChronoHUD();
    }

    private void TogglePause()
    {
        timerPaused = !timerPaused;

        if (timerPaused)
        {
            Logger.LogInfo("[SpeedrunChrono] Timer paused.");
        }
        else
        {
            Logger.LogInfo("[SpeedrunChrono] Timer resumed.");
        }

        UpdateChronoHUD();
    }

    // New game = first SvStartRound after join
    [HarmonyPatch(typeof(GameManager), "SvStartRound")]
    [HarmonyPostfix]
    private static void SvStartRoundPostfix()
    {
        if (Instance == null) return;

        Instance.OnRoundStarted();
    }

    /// <summary>
    /// Only the first round since load or since RestartGame starts a new game. Later rounds leave
    /// timer and pause state untouched.
    /// </summary>
    private void OnRoundStarted()
    {
        if (!gameRunning)
        {
            StartNewGame();
        }
        else
        {
            Logger.LogInfo("[SpeedrunChrono] New round - timer continues.");
        }

        timerStarted = true;
        UpdateChronoHUD();
    }

    private void StartNewGame()
    {
        gameRunning = true;

        // The timer starts unpaused from zero even if the previous game ended while paused.
        timer = 0f;
        timerPaused = false;
        timerStarted = true;

        CreateChronoHUD();
        // Must follow any HUD creation, since CreateMessage and the 7-second countdown are
        // independent of the chrono canvas.
        ShowStartMessage();

        Logger.LogInfo("[SpeedrunChrono] New game detected.");
        Logger.LogInfo("[SpeedrunChrono] Timer started at 00:00.000.");
    }

    // RestartGame resets the lobby for the next game
    [HarmonyPatch(typeof(GameManager), "RestartGame")]
    [HarmonyPostfix]
    private static void RestartGamePostfix()
    {
        if (Instance == null) return;

        Instance.PrepareNextGame();
    }

    /// <summary>
    /// Resets to the state Awake leaves, so the next SvStartRound counts as a new game.
    /// </summary>
    private void PrepareNextGame()
    {
        gameRunning = false;
        timerStarted = false;
        timerPaused = false;
        timer = 0f;

        DestroyChronoHUD();
        DestroyMessage();

        Logger.LogInfo("[SpeedrunChrono] Game ended. Waiting for next game.");
    }

    // ========================
    // CHRONO HUD
    // ========================

    private void CreateChronoHUD()
    {
        // Guards against building a second canvas if a new game starts while a HUD still exists.
        if (chronoCanvasObject != null) return;

        chronoCanvasObject = new GameObject("SpeedrunChronoHUD");
        // Keeps the HUD alive across scene loads within one game. Only DestroyChronoHUD removes
        // it.
        DontDestroyOnLoad(chronoCanvasObject);

        chronoCanvas = chronoCanvasObject.AddComponent<Canvas>();
        chronoCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The message canvas uses 501 so the hint draws over the chrono.
        chronoCanvas.sortingOrder = 500;

        CanvasScaler scaler = chronoCanvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // UI sizes below are in 1920x1080 units and scale with the real screen size.
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        chronoCanvasObject.AddComponent<GraphicRaycaster>();

        GameObject textObject = new GameObject("ChronoText");
        textObject.transform.SetParent(chronoCanvasObject.transform, false);

        chronoText = textObject.AddComponent<TextMeshProUGUI>();
        chronoText.text = "00:00.000";
        chronoText.fontSize = 32;
        chronoText.alignment = TextAlignmentOptions.Center;
        chronoText.textWrappingMode = TextWrappingModes.NoWrap;

        RectTransform rect = chronoText.GetComponent<RectTransform>();
        // Anchored and pivoted at the top centre, so the text box hangs 35 units below the top
        // edge whatever the screen width.
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -35f);
        rect.sizeDelta = new Vector2(500f, 60f);

        TryUseGameFont();
        UpdateChronoHUD();

        Logger.LogInfo("[SpeedrunChrono] Chrono HUD created.");
    }

    private void TryUseGameFont()
    {
        if (chronoText == null) return;

        try
        {
            // Borrows the font of the first PawnView's player-name label. If none exists yet, the
            // default TextMeshPro font stays, and it is not retried later.
            PawnView pawnView = FindFirstObjectByType<PawnView>();
            if (pawnView == null) return;

            if (pawnView.PlayerNameText != null && pawnView.PlayerNameText.font != null)
            {
                chronoText.font = pawnView.PlayerNameText.font;
                Logger.LogInfo("[SpeedrunChrono] Game font applied.");
            }
        }
        catch (System.Exception e)
        {
            Logger.LogWarning("[SpeedrunChrono] Could not get game font: " + e.Message);
        }
    }

    private void UpdateChronoHUD()
    {
        if (chronoText == null) return;

        // Minutes come from TotalMinutes cast to int, so they do not wrap at an hour. For example,
        // 3725.5 s shows as 62:05.500, and 125.25 s as 02:05.250.
        System.TimeSpan t = System.TimeSpan.FromSeconds(timer);

        string display = string.Format(
            "{0:00}:{1:00}.{2:000}",
            (int)t.TotalMinutes,
            t.Seconds,
            t.Milliseconds
        );

        if (timerPaused)
        {
            chronoText.text = display + " [PAUSED]";
        }
        else
        {
            chronoText.text = display;
        }
    }

    private void DestroyChronoHUD()
    {
        if (chronoCanvasObject != null)
        {
            Destroy(chronoCanvasObject);
        }

        // The references are cleared even when the object was already gone. CreateChronoHUD uses
        // the null canvas object as its signal to rebuild.
        chronoCanvasObject = null;
        chronoCanvas = null;
        chronoText = null;
    }

    // ========================
    // START MESSAGE
    // ========================

    private void ShowStartMessage()
    {
        CreateMessage();

        string keyName = GetReadableKeyName(pauseKey);

        // CreateMessage runs just before this, so messageText is set here.
        messageText.text =
            "The key to pause/resume the timer is " +
            keyName +
            ", and you can change it in the settings.";

        // Also restarts the countdown if a message was already showing.
        messageTimer = 7f;
    }

    private void CreateMessage()
    {
        if (messageCanvasObject != null) return;

        messageCanvasObject = new GameObject("SpeedrunChronoMessage");
        DontDestroyOnLoad(messageCanvasObject);

        messageCanvas = messageCanvasObject.AddComponent<Canvas>();
        messageCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sits one sorting step above the chrono canvas, so the message overlays it.
        messageCanvas.sortingOrder = 501;

        CanvasScaler scaler = messageCanvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        messageCanvasObject.AddComponent<GraphicRaycaster>();

        GameObject textObject = new GameObject("MessageText");
        textObject.transform.SetParent(messageCanvasObject.transform, false);

        messageText = textObject.AddComponent<TextMeshProUGUI>();
        messageText.fontSize = 28;
        messageText.alignment = TextAlignmentOptions.Center;
        // Unlike the one-line chrono, the message wraps inside its 1200x160 box, centred 100 units
        // below the screen middle.
        messageText.textWrappingMode = TextWrappingModes.Normal;

        RectTransform rect = messageText.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0f, -100f);
        rect.sizeDelta = new Vector2(1200f, 160f);

        TryUseMessageFont();
    }

    /// <summary>
    /// Same font lookup as TryUseGameFont, but failures are silently ignored.
    /// </summary>
    private void TryUseMessageFont()
    {
        if (messageText == null) return;

        try
        {
            PawnView pawnView = FindFirstObjectByType<PawnView>();
            if (pawnView == null) return;

            if (pawnView.PlayerNameText != null && pawnView.PlayerNameText.font != null)
            {
                messageText.font = pawnView.PlayerNameText.font;
            }
        }
        catch
        {
        }
    }

    private void DestroyMessage()
    {
        if (messageCanvasObject != null)
        {
            Destroy(messageCanvasObject);
        }

        messageCanvasObject = null;
        messageCanvas = null;
        messageText = null;
        // Zeroing the countdown stops Update from calling this again.
        messageTimer = 0f;
    }

    // ========================
    // SAVED KEY
    // ========================

    private void LoadPauseKey()
    {
        // The key is stored as its KeyCode enum name, which SavePauseKey writes with ToString.
        string saved = PlayerPrefs.GetString(SavedKeyName, "");

        if (string.IsNullOrEmpty(saved))
        {
            pauseKey = KeyCode.BackQuote;
            return;
        }

        try
        {
            // A stored name that is not a KeyCode makes Enum.Parse throw, and the default key is
            // used instead.
            pauseKey = (KeyCode)System.Enum.Parse(typeof(KeyCode), saved);
        }
        catch
        {
            pauseKey = KeyCode.BackQuote;
        }
    }

    private void SavePauseKey()
    {
        PlayerPrefs.SetString(SavedKeyName, pauseKey.ToString());
        // Writes the preference to disk at once rather than waiting for the game to quit.
        PlayerPrefs.Save();
        Logger.LogInfo("[SpeedrunChrono] Key saved: " + GetReadableKeyName(pauseKey));
    }

    /// <summary>
    /// Gives display names for a few keys. Any other key falls back to its enum name, such as F5 or
    /// Tab.
    /// </summary>
    private string GetReadableKeyName(KeyCode key)
    {
        if (key == KeyCode.BackQuote) return "²";

        switch (key)
        {
            case KeyCode.Return: return "Enter";
            case KeyCode.Space: return "Space";
            case KeyCode.Backspace: return "Backspace";
            case KeyCode.LeftShift: return "Left Shift";
            case KeyCode.RightShift: return "Right Shift";
            case KeyCode.LeftControl: return "Left Ctrl";
            case KeyCode.RightControl: return "Right Ctrl";
            case KeyCode.LeftAlt: return "Left Alt";
            case KeyCode.RightAlt: return "Right Alt";
            case KeyCode.UpArrow: return "Up Arrow";
            case KeyCode.DownArrow: return "Down Arrow";
            case KeyCode.LeftArrow: return "Left Arrow";
            case KeyCode.RightArrow: return "Right Arrow";
            default: return key.ToString();
        }
    }

    // ========================
    // F8 SETTINGS GUI
    // ========================

    private void InitGUI()
    {
        // Built lazily from OnGUI because GUI.skin can only be read during an OnGUI call. The
        // styles are made once and reused.
        if (guiInitialized) return;
        guiInitialized = true;

        windowStyle = new GUIStyle(GUI.skin.window);

        titleStyle = new GUIStyle(GUI.skin.label);
        titleStyle.fontSize = 22;
        titleStyle.alignment = TextAnchor.MiddleCenter;

        normalStyle = new GUIStyle(GUI.skin.label);
        normalStyle.fontSize = 17;

        buttonStyle = new GUIStyle(GUI.skin.button);
        buttonStyle.fontSize = 17;
    }

    private void OnGUI()
    {
        InitGUI();

        // Capture mode replaces the settings window for as long as waitingForKey is true. Keys are
        // handled before drawing, so a key that ends the capture has no effect on this frame's
        // prompt.
        if (waitingForKey)
        {
            HandleKeyCapture();
            DrawKeyCaptureWindow();
            return;
        }

        if (!showSettings) return;

        float width = 520f;
        float height = 330f;

        // A default Rect has zero width, which marks that the window has not been placed yet.
        if (settingsWindowRect.width == 0f)
        {
            settingsWindowRect = new Rect(
                (Screen.width - width) / 2f,
                (Screen.height - height) / 2f,
                width,
                height
            );
        }

        // Returns the rect as moved by DragWindow inside DrawSettingsWindow, which keeps the
        // window's position.
        settingsWindowRect = GUI.ModalWindow(987654, settingsWindowRect, DrawSettingsWindow, "Speedrun Chrono");
    }

    private void HandleKeyCapture()
    {
        Event e = Event.current;
        if (e == null) return;

        if (e.type != EventType.KeyDown) return;

        KeyCode key = e.keyCode;
        // Key events with no KeyCode, such as pure character events, are skipped.
        if (key == KeyCode.None) return;

        // F8 is reserved for opening the settings
        if (key == KeyCode.F8) return;

        // Escape cancels the capture
        if (key == KeyCode.Escape) return;

        pauseKey = key;
        waitingForKey = false;

        SavePauseKey();

        // Consumes the event so later GUI code this frame does not react to the same key press.
        e.Use();
    }

    private void DrawKeyCaptureWindow()
    {
        float width = 500f;
        float height = 190f;

        // The rect is recomputed each call, so the prompt stays centred and cannot be dragged.
        Rect windowRect = new Rect(
            (Screen.width - width) / 2f,
            (Screen.height - height) / 2f,
            width,
            height
        );

        GUI.Box(windowRect, "Speedrun Chrono");

        GUI.Label(new Rect(windowRect.x + 30f, windowRect.y + 55f, windowRect.width - 60f, 35f), "Press a key...", titleStyle);

        GUI.Label(new Rect(windowRect.x + 30f, windowRect.y + 95f, windowRect.width - 60f, 25f), "Press Escape to cancel.", normalStyle);

        if (GUI.Button(new Rect(windowRect.x + 150f, windowRect.y + 135f, 200f, 35f), "Cancel"))
        {
            waitingForKey = false;
        }

        Event e = Event.current;
        if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            waitingForKey = false;
            e.Use();
        }
    }

    private void DrawSettingsWindow(int windowID)
    {
        GUILayout.Space(10f);

        GUILayout.Label("Speedrun Chrono", titleStyle);

        GUILayout.Space(15f);

        GUILayout.Label("Pause / Resume Timer", normalStyle);

        GUILayout.Space(5f);

        GUILayout.Label("Current key: " + GetReadableKeyName(pauseKey), normalStyle);

        GUILayout.Space(10f);

        // Sets waitingForKey only. From the next OnGUI call, the capture prompt replaces this
        // window until a key is taken or cancelled.
        if (GUILayout.Button("Change Key", buttonStyle, GUILayout.Height(42f)))
        {
            waitingForKey = true;
        }

        GUILayout.Space(10f);

        // Restores the default key and saves it, so LoadPauseKey returns it on the next launch.
        if (GUILayout.Button("Reset to ²", buttonStyle, GUILayout.Height(42f)))
        {
            pauseKey = KeyCode.BackQuote;
            SavePauseKey();
        }

        GUILayout.Space(15f);

        GUILayout.Label("F8: Open / close this menu", normalStyle);

        GUILayout.Space(10f);

        if (GUILayout.Button("Close", buttonStyle, GUILayout.Height(40f)))
        {
            showSettings = false;
        }

        // Makes the top 25-pixel strip the drag handle. The 10000 width covers the whole title bar
        // at any window width.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 25f));
    }
}
