/*
 * Entry point for the BepInEx plugin. Awake binds every setting and key into static fields, which
 * the other classes read through .Value without null checks. After that it adds the
 * PlacementAdjust component to the plugin's own object and applies all Harmony patches in this
 * assembly. The binding must come first, because Update, OnGUI and the patches read these fields
 * as soon as they run.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AnyAngle;

/// <summary>
/// ModGuid also serves as the Harmony instance id when the patches are applied.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.ellenor.anyangle";
    public const string ModName = "AnyAngle";
    public const string ModVersion = "0.1.0";

    /// <summary>
    /// Starts as null! and is assigned at the start of Awake.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> IgnoreInvalid = null!;
    internal static ConfigEntry<bool> ResetAfterPlace = null!;
    internal static ConfigEntry<bool> ShowHud = null!;
    internal static ConfigEntry<float> MaxOffset = null!;

    internal static ConfigEntry<KeyCode> Forward = null!;
    internal static ConfigEntry<KeyCode> Back = null!;
    internal static ConfigEntry<KeyCode> Left = null!;
    internal static ConfigEntry<KeyCode> Right = null!;
    internal static ConfigEntry<KeyCode> Up = null!;
    internal static ConfigEntry<KeyCode> Down = null!;
    internal static ConfigEntry<KeyCode> PitchUp = null!;
    internal static ConfigEntry<KeyCode> PitchDown = null!;
    internal static ConfigEntry<KeyCode> RollLeft = null!;
    internal static ConfigEntry<KeyCode> RollRight = null!;
    internal static ConfigEntry<KeyCode> YawLeft = null!;
    internal static ConfigEntry<KeyCode> YawRight = null!;
    internal static ConfigEntry<KeyCode> CycleStep = null!;
    internal static ConfigEntry<KeyCode> ResetKey = null!;
    internal static ConfigEntry<KeyboardShortcut> CopyKey = null!;

    private void Awake()
    {
        Log = Logger;

        Enabled = Config.Bind("General", "Enabled", true, "Allow nudging and rotating the build ghost before placing.");
        // The ghost patch applies this only after its no-build and ward checks, and it turns only
        // an Invalid status into Valid, and only while an offset or rotation is set.
        IgnoreInvalid = Config.Bind("General", "IgnoreInvalid", true,
            "While a nudge/rotation is active, a ghost that Valheim marks invalid " +
            "(clipping, slope, ...) can still be placed. Ward zones and no-build zones are always respected.");
        // Checked in the PlacePiece postfix, after the new piece has already stored its offset and
        // rotation.
        ResetAfterPlace = Config.Bind("General", "ResetAfterPlace", false,
            "Reset offset and rotation after each placed piece. Off = the same offset/rotation stays " +
            "for the next pieces, which still snap to the (nudged) pieces already built.");
        // Caps the length of the offset vector, not each axis separately.
        MaxOffset = Config.Bind("General", "MaxOffset", 3f,
            "Maximum distance in meters the ghost can be moved away from its normal spot.");
        ShowHud = Config.Bind("General", "ShowHud", true, "Show offset/rotation/step on screen while building.");

        Forward = Config.Bind("Keys (hold to repeat)", "Forward", KeyCode.UpArrow, "Move the piece away from you.");
        Back = Config.Bind("Keys (hold to repeat)", "Back", KeyCode.DownArrow, "Move the piece towards you.");
        Left = Config.Bind("Keys (hold to repeat)", "Left", KeyCode.LeftArrow, "Move the piece left.");
        Right = Config.Bind("Keys (hold to repeat)", "Right", KeyCode.RightArrow, "Move the piece right.");
        Up = Config.Bind("Keys (hold to repeat)", "Up", KeyCode.PageUp, "Move the piece up.");
        Down = Config.Bind("Keys (hold to repeat)", "Down", KeyCode.PageDown, "Move the piece down.");
        PitchUp = Config.Bind("Keys (hold to repeat)", "PitchUp", KeyCode.Keypad2, "Tilt the piece forward.");
        PitchDown = Config.Bind("Keys (hold to repeat)", "PitchDown", KeyCode.Keypad8, "Tilt the piece back.");
        RollLeft = Config.Bind("Keys (hold to repeat)", "RollLeft", KeyCode.Keypad4, "Roll the piece to the left.");
        RollRight = Config.Bind("Keys (hold to repeat)", "RollRight", KeyCode.Keypad6, "Roll the piece to the right.");
        YawLeft = Config.Bind("Keys (hold to repeat)", "YawLeft", KeyCode.Keypad7, "Extra turn left (on top of the vanilla mouse wheel).");
        YawRight = Config.Bind("Keys (hold to repeat)", "YawRight", KeyCode.Keypad9, "Extra turn right.");
        // Steps through the four sizes and wraps back to the first.
        CycleStep = Config.Bind("Keys (hold to repeat)", "CycleStep", KeyCode.KeypadPlus,
            "Switch between the fine / medium / coarse / large step sizes.");
        ResetKey = Config.Bind("Keys (hold to repeat)", "Reset", KeyCode.Keypad5, "Reset offset and rotation.");
        // A KeyboardShortcut, so the modifier must be held too; the default is Alt+C.
        CopyKey = Config.Bind("Keys (hold to repeat)", "CopyNudge",
            new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt),
            "Look at a piece you built with this mod and press this to take over its offset and rotation.");

        // Update and OnGUI run on the plugin's own GameObject for as long as it exists.
        gameObject.AddComponent<PlacementAdjust>();
        // Patches every class marked with [HarmonyPatch] in this assembly.
        new Harmony(ModGuid).PatchAll(Assembly.GetExecutingAssembly());
        Logger.LogInfo(ModName + " v" + ModVersion + " loaded.");
    }
}
