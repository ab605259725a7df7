/*
 * Registers the add-on with BepInEx and binds its settings in a General and a Keys section. It
 * then adds PlacementAdjust to the plugin's own object and applies every Harmony patch in the
 * assembly. Log and all config entries are set before the component and the patches are added,
 * because both read these static fields.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AnyAngle
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string ModGuid = "com.ellenor.anyangle";
        public const string ModName = "AnyAngle";
        public const string ModVersion = "0.1.2";

        /// <summary>
        /// Kept static so other classes, such as PlacementAdjust.Reset, can write to the plugin's
        /// log.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> IgnoreInvalid;
        internal static ConfigEntry<bool> ResetAfterPlace;
        internal static ConfigEntry<bool> ShowHud;
        /// <summary>
        /// Read every frame by PlacementAdjust.Update as the largest allowed length of Offset.
        /// </summary>
        internal static ConfigEntry<float> MaxOffset;

        /// <summary>
        /// A key bound to None is skipped by the repeat logic and shown as "-" in the help panel.
        /// </summary>
        internal static ConfigEntry<KeyCode> Forward, Back, Left, Right, Up, Down;
        internal static ConfigEntry<KeyCode> WheelDepth, WheelSide, WheelHeight;
        internal static ConfigEntry<KeyCode> StepUp, StepDown, ResetKey;
        /// <summary>
        /// A shortcut can require modifiers, Ctrl + C by default, and is tested with IsDown.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CopyKey;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Allow nudging and rotating the build ghost before placing.");
            IgnoreInvalid = Config.Bind("General", "IgnoreInvalid", true,
                "While a nudge/rotation is active, a ghost that Valheim marks invalid (clipping, slope, ...) " +
                "can still be placed. Ward zones and no-build zones are always respected.");
            ResetAfterPlace = Config.Bind("General", "ResetAfterPlace", false,
                "Reset offset and rotation after each placed piece. Off = the same offset/rotation stays for " +
                "the next pieces, which still snap to the (nudged) pieces already built.");
            MaxOffset = Config.Bind("General", "MaxOffset", 3f,
                "Maximum distance in meters the ghost can be moved away from its normal spot.");
            ShowHud = Config.Bind("General", "ShowHud", true, "Show offset/rotation/step on screen while building.");

            Forward = Config.Bind("Keys", "Forward", KeyCode.UpArrow, "Move the piece away from you (hold to repeat).");
            Back = Config.Bind("Keys", "Back", KeyCode.DownArrow, "Move the piece towards you.");
            Left = Config.Bind("Keys", "Left", KeyCode.LeftArrow, "Move the piece left.");
            Right = Config.Bind("Keys", "Right", KeyCode.RightArrow, "Move the piece right.");
            Up = Config.Bind("Keys", "Up", KeyCode.PageUp, "Move the piece up.");
            Down = Config.Bind("Keys", "Down", KeyCode.PageDown, "Move the piece down.");
            WheelDepth = Config.Bind("Keys", "WheelDepth", KeyCode.Z,
                "Hold this and turn the mouse wheel to move the piece away from / towards you.");
            WheelSide = Config.Bind("Keys", "WheelSide", KeyCode.X,
                "Hold this and turn the mouse wheel to move the piece left / right.");
            WheelHeight = Config.Bind("Keys", "WheelHeight", KeyCode.V,
                "Hold this and turn the mouse wheel to move the piece up / down.");
            StepUp = Config.Bind("Keys", "StepUp", KeyCode.KeypadPlus,
                "Next step size (fine / medium / coarse / large). Shift + Ctrl + mouse wheel does the same.");
            StepDown = Config.Bind("Keys", "StepDown", KeyCode.KeypadMinus, "Previous step size.");
            ResetKey = Config.Bind("Keys", "Reset", KeyCode.Delete, "Reset offset and rotation.");
            CopyKey = Config.Bind("Keys", "CopyNudge", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
                "Look at a piece you built with this mod and press this to take over its offset and rotation.");

            // The component lives on the plugin's own object, so it shares that object's lifetime.
            gameObject.AddComponent<PlacementAdjust>();
            // Patches every Harmony-annotated class in this assembly under the mod id.
            new Harmony(ModGuid).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Logger.LogInfo(ModName + " v" + ModVersion + " loaded.");
        }
    }
}
