/*
 * Holds one capture job's settings as public mutable fields, each starting with a default such as
 * 60 fps, a 30-second duration and a 1920x1080 resolution.
 */
using System.Text;
using System.Text.Json;

namespace SelleLia;

internal sealed class CaptureRequest
{
    public string Source = "game";
    public string Monitor = "";
    public string Resolution = "1920x1080";
    public string Quality = "high";
    public string Encoder = "auto";
    public string Mode = "clip";
    public string AudioInputDevice = "";
    public string AudioOutputDevice = "";
    public string AudioInputDevices = "";
    public string AudioOutputDevices = "";
    public string ControllerStyle = "xbox";
    public string ControllerOverlayUrl = "";
    public int Fps = 60;
    public int DurationSeconds = 30;
    /// <summary>
    /// Controller overlay position and width are plain integers with no range check here.
    /// </summary>
    public int ControllerX = 28;
    public int ControllerY = 28;
    public int ControllerWidth = 330;
    public bool SystemAudio = true;
    /// <summary>
    /// Microphone, Cursor and ControllerOverlay start false, as bool fields default to false.
    /// </summary>
    public bool Microphone;
    public bool Cursor;
    public bool Preview = true;
    public bool ControllerOverlay;
}
