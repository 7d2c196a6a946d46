using System.Linq;
using UnityEngine;

/// <summary>The 3D menu as a person uses it: its buttons' labels, and a click with the pointer on one.</summary>
public static class MenuButtons
{
    public static string[] Labels() => Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None)
        .Select(b => b.name.Substring("Button_".Length)).ToArray();

    /// <summary>The pointer on the button as the camera (the menu camera unless told) sees it, the left
    /// button down for a frame, then up, so Menu3D's or the pause menu's own Update takes the click.</summary>
    public static void Click(string label, Camera cam = null)
    {
        var b = Object.FindObjectsByType<MenuButton3D>(FindObjectsSortMode.None).Single(x => x.name == "Button_" + label);
        Input.SimulateMousePosition((cam ?? MenuCamera.Instance.Cam).WorldToScreenPoint(b.transform.position));
        PlayerLoop.Step();
        Input.SimulateMouseButton(0, true);
        PlayerLoop.Step();
        Input.SimulateMouseButton(0, false);
        PlayerLoop.Step(2);
    }
}
