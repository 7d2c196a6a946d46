using System.Linq;
using UnityEngine;

/// <summary>The menus as a person uses them: the 3D menu's buttons' labels, and a click with the pointer on one; the OnGUI
/// buttons and fields drawn in the last frame, a click on one and typing.</summary>
public static class MenuButtons
{
    public static string[] Labels() => Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None)
        .Select(b => b.name.Substring("Button_".Length)).ToArray();

    /// <summary>The pointer on the button as the camera (the menu camera unless told) sees it, the left
    /// button down for a frame, then up, so Menu3D's or the pause menu's own Update takes the click.</summary>
    public static void Click(string label, Camera cam = null)
    {
        var b = Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None).Single(x => x.name == "Button_" + label);
        ClickAt((cam ?? MenuCamera.Instance.Cam).WorldToScreenPoint(b.transform.position));
    }

    static void ClickAt(Vector3 screenPoint)
    {
        Input.SimulateMousePosition(screenPoint);
        PlayerLoop.Step();
        Input.SimulateMouseButton(0, true);
        PlayerLoop.Step();
        Input.SimulateMouseButton(0, false);
        PlayerLoop.Step(2);
    }

    /// <summary>The same click on the centre of the index-th OnGUI button, field or slider drawn last frame with this text,
    /// so the game's own OnGUI takes it.</summary>
    public static void ClickGui(string text, int index = 0)
    {
        var shown = GUI.Drawn.Where(c => c.text == text).ToList();
        Xunit.Assert.True(shown.Count > index, "no OnGUI control \"" + text + "\" #" + index + " among: " + string.Join(", ", GUI.Drawn.Select(c => c.text)));
        var r = shown[index].rect;
        ClickAt(new Vector3(r.center.x, Screen.height - r.center.y));
    }

    /// <summary>Types text into the field that has the keyboard.</summary>
    public static void Type(string text)
    {
        Input.SimulateText(text);
        PlayerLoop.Step();
    }
}
