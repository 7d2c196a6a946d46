/*
 * Holds the player's audio, graphics and control settings as static fields and stores them in
 * PlayerPrefs. Load reads them once and then calls Apply, which pushes volume, vsync, frame cap
 * and render-pipeline quality into the engine. Draw shows the tabbed settings panel, calling Load
 * first so the fields are filled. Each edit runs Apply and Save. DrawFps is a separate overlay
 * that depends on the ShowFps flag.
 */
using UnityEngine;

// Player preferences: audio mix, mouse, video, help screen.
// Everything persists through PlayerPrefs and applies on load.
public static class GameSettings
{
    public static float Master = 1f, Music = 0.8f, Sfx = 1f, Voice = 1f;
    public static float Sensitivity = 2.2f;
    public static float Fov = 75f;
    public static float Shake = 1f;
    public static float PadSensitivity = 1f;
    public static bool  Vibration = true;
    public static bool  AimAssist = true;
    public static bool  InvertY, ShowFps;
    public static bool  VSync = true;
    public static int   Quality = 2;      // 0 Low, 1 Medium, 2 High, 3 Ultra
    /// <summary>
    /// Index into FpsNames and FpsValues; Apply clamps it, so 7 maps to index 4.
    /// </summary>
    public static int   FpsCap = 1;       // index into the lists below
    public static readonly string[] QualityNames = { "Low", "Medium", "High", "Ultra" };
    public static readonly string[] FpsNames  = { "30", "60", "120", "144", "Unlimited" };
    /// <summary>
    /// The -1 entry is Unity's "platform default" frame rate, shown as "Unlimited".
    /// </summary>
    static readonly int[] FpsValues = { 30, 60, 120, 144, -1 };
    static bool loaded;
    /// <summary>
    /// Selected tab of the panel; it is static, so it stays the same between frames and menu
    /// openings.
    /// </summary>
    static int tab;

    public static void Load()
    {
        // Draw calls Load on every GUI pass, so this guard makes every call after the first do
        // nothing.
        if (loaded) return;
        loaded = true;
        // Each stored value falls back to the field's current value. If a read throws, the fields
        // read before it keep their stored values, the rest keep their defaults, and Apply still
        // runs.
        try
        {
            Master = PlayerPrefs.GetFloat("set_master", Master);
            Music = PlayerPrefs.GetFloat("set_music", Music);
            Sfx = PlayerPrefs.GetFloat("set_sfx", Sfx);
            Voice = PlayerPrefs.GetFloat("set_voice", Voice);
            Sensitivity = PlayerPrefs.GetFloat("set_sens", Sensitivity);
            Fov = PlayerPrefs.GetFloat("set_fov", Fov);
            Shake = PlayerPrefs.GetFloat("set_shake", Shake);
            InvertY = PlayerPrefs.GetInt("set_invert", 0) == 1;
            ShowFps = PlayerPrefs.GetInt("set_fps", 0) == 1;
            VSync = PlayerPrefs.GetInt("set_vsync", 1) == 1;
            Quality = PlayerPrefs.GetInt("set_quality", Quality);
            FpsCap = PlayerPrefs.GetInt("set_fpscap", FpsCap);
            PadSensitivity = PlayerPrefs.GetFloat("set_padsens", PadSensitivity);
            Vibration = PlayerPrefs.GetInt("set_vibration", 1) == 1;
            AimAssist = PlayerPrefs.GetInt("set_aimassist", 1) == 1;
        }
        catch { }
        Apply();
    }

    public static void Save()
    {
        try
        {
            PlayerPrefs.SetFloat("set_master", Master);
            PlayerPrefs.SetFloat("set_music", Music);
            PlayerPrefs.SetFloat("set_sfx", Sfx);
            PlayerPrefs.SetFloat("set_voice", Voice);
            PlayerPrefs.SetFloat("set_sens", Sensitivity);
            PlayerPrefs.SetFloat("set_fov", Fov);
            PlayerPrefs.SetFloat("set_shake", Shake);
            PlayerPrefs.SetInt("set_invert", InvertY ? 1 : 0);
            PlayerPrefs.SetInt("set_fps", ShowFps ? 1 : 0);
            PlayerPrefs.SetInt("set_vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt("set_quality", Quality);
            PlayerPrefs.SetInt("set_fpscap", FpsCap);
            PlayerPrefs.SetFloat("set_padsens", PadSensitivity);
            PlayerPrefs.SetInt("set_vibration", Vibration ? 1 : 0);
            PlayerPrefs.SetInt("set_aimassist", AimAssist ? 1 : 0);
            PlayerPrefs.Save();
        }
        catch { }
    }

    public static void Apply()
    {
        AudioListener.volume = Master;
        QualitySettings.vSyncCount = VSync ? 1 : 0;
        // With vsync on, the frame cap is set to -1 so vsync sets the pace and FpsCap is ignored.
        Application.targetFrameRate = VSync ? -1 : FpsValues[Mathf.Clamp(FpsCap, 0, FpsValues.Length - 1)];
        // Quality presets only take effect when a URP asset is the active pipeline; otherwise
        // Quality is stored but changes nothing.
        if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset u)
            switch (Quality)
            {
                case 0: u.renderScale = 0.75f; u.shadowDistance = 30; u.msaaSampleCount = 1; break;
                case 1: u.renderScale = 0.9f;  u.shadowDistance = 60; u.msaaSampleCount = 2; break;
                case 2: u.renderScale = 1f;    u.shadowDistance = 90; u.msaaSampleCount = 4; break;
                // The default case covers Ultra (3) and also any out-of-range stored value.
                default: u.renderScale = 1.25f; u.shadowDistance = 130; u.msaaSampleCount = 8; break;
            }
    }

    // Main menu settings tab.
    public static void Draw(Rect r)
    {
        Load();
        UI.Panel(r);
        float x = r.x + 22, w = r.width - 44, y = r.y + 14;
        GUI.Label(new Rect(x, y, w, 34), "SETTINGS", new GUIStyle(UI.Title) { fontSize = 28, alignment = TextAnchor.MiddleLeft });
        y += 44;

        var tabNames = new[] { "Audio", "Graphics", "Controls" };
        float tw = (w - 12) / 3;
        for (int i = 0; i < 3; i++)
            if (GUI.Button(new Rect(x + i * (tw + 6), y, tw, 32), tabNames[i], tab == i ? UI.TabOn : UI.Tab)) tab = i;
        y += 48;

        const float rh = 40;
        // Each call returns the next row and moves y down 40 pixels; the rect is 34 high, which
        // leaves a 6-pixel gap.
        Rect Row() { var rect = new Rect(x, y, w, rh - 6); y += rh; return rect; }
        // Stores the caller's GUI.changed and clears it, so the check below only sees edits made
        // in this panel.
        bool changed = GUI.changed;
        GUI.changed = false;

        switch (tab)
        {
            case 0:
                Master = UI.Slider(Row(), "Master volume", Master, 0, 1, Pct(Master));
                Music = UI.Slider(Row(), "Music", Music, 0, 1, Pct(Music));
                Sfx = UI.Slider(Row(), "Sound effects", Sfx, 0, 1, Pct(Sfx));
                Voice = UI.Slider(Row(), "Voice chat", Voice, 0, 1, Pct(Voice));
                break;
            case 1:
                Quality = UI.Choice(Row(), "Quality", Quality, QualityNames);
                bool fs = UI.Toggle(Row(), "Fullscreen", Lobby.IsFullscreen);
                if (fs != Lobby.IsFullscreen) Lobby.ToggleFullscreen();
                VSync = UI.Toggle(Row(), "V-Sync", VSync);
                // The FPS limit row only appears with vsync off, because Apply ignores FpsCap
                // while vsync is on.
                if (!VSync) FpsCap = UI.Choice(Row(), "FPS limit", FpsCap, FpsNames);
                Shake = UI.Slider(Row(), "Screen shake", Shake, 0, 1, Pct(Shake));
                ShowFps = UI.Toggle(Row(), "Show FPS", ShowFps);
                break;
            case 2:
                Sensitivity = UI.Slider(Row(), "Mouse sensitivity", Sensitivity, 0.3f, 6, Sensitivity.ToString("0.0"));
                InvertY = UI.Toggle(Row(), "Invert mouse Y", InvertY);
                // Rounded so the stored field of view is always a whole number.
                Fov = Mathf.Round(UI.Slider(Row(), "Field of view", Fov, 60, 100, Mathf.RoundToInt(Fov).ToString()));
                PadSensitivity = UI.Slider(Row(), "Controller look speed", PadSensitivity, 0.3f, 2.5f, PadSensitivity.ToString("0.0"));
                AimAssist = UI.Toggle(Row(), "Controller aim assist", AimAssist);
                Vibration = UI.Toggle(Row(), "Controller vibration", Vibration);
                y += 6;
                GUI.Label(new Rect(x, y, w, 120),
                    "WASD move  -  Space jump  -  Shift sprint  -  Ctrl crouch\n" +
                    "E gather / brew / challenge  -  1-9 pick potion\n" +
                    "Left click throw  -  hold right click drink\n" +
                    "Q wand  -  Tab scoreboard  -  V push-to-talk  -  Esc pause",
                    new GUIStyle(UI.Small) { fontSize = 13 });
                break;
        }

        if (GUI.changed) { Apply(); Save(); }
        // Restores any change flag the caller had before this panel was drawn.
        GUI.changed |= changed;

        // Reset puts every field back to its declared default and then applies and saves directly,
        // without the GUI.changed path.
        if (GUI.Button(new Rect(r.xMax - 22 - 150, r.yMax - 52, 150, 36), "RESET", UI.Button))
        {
            Master = 1; Music = .8f; Sfx = 1; Voice = 1; Sensitivity = 2.2f; Fov = 75; Shake = 1; InvertY = false; ShowFps = false;
            VSync = true; Quality = 2; FpsCap = 1;
            PadSensitivity = 1; AimAssist = true; Vibration = true;
            Apply(); Save();
        }
    }

    static string Pct(float v) { return Mathf.RoundToInt(v * 100) + "%"; }

    // In-game counter overlay (call OnGUI when ShowFps).
    static float fpsSmooth;
    public static void DrawFps()
    {
        if (!ShowFps) return;
        // Exponential smoothing that moves 5% toward the current frame rate on each call, starting
        // from 0. Unscaled time keeps it correct while the game is paused or slowed, and the
        // 0.0001 floor prevents division by zero.
        fpsSmooth = Mathf.Lerp(fpsSmooth, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f), 0.05f);
        UI.ShadowLabel(new Rect(8, 4, 120, 20), Mathf.RoundToInt(fpsSmooth) + " FPS", UI.Small);
    }
}
