/*
 * Holds the player's ghost offset and extra rotation as static state, which the Harmony patches on
 * placement and snapping read every frame. While building and no chat, menu or inventory has
 * input, Update turns key presses into camera-relative moves and rotation steps. A held key
 * repeats after a delay. After each Update the offset's length is capped at MaxOffset and its axes
 * are rounded to millimetres. OnGUI draws a bottom-right panel listing the bound keys and the
 * current values. Building is written from outside by the ghost patch, and it gates both input and
 * the panel.
 */
using HarmonyLib;
using UnityEngine;

namespace AnyAngle;

// Local nudge and rotation of the currently shown build ghost.
internal class PlacementAdjust : MonoBehaviour
{
    /// <summary>
    /// Built from horizontal camera axes in Move plus world up, then capped and rounded at the end
    /// of Update.
    /// </summary>
    internal static Vector3 Offset;     // world-space offset in meters
    /// <summary>
    /// Degrees, applied by Nudge.Rotate as old * Euler(Euler), so it turns the ghost in its own
    /// local frame; it is never capped.
    /// </summary>
    internal static Vector3 Euler;      // pitch / yaw / roll, added to the vanilla spin
    /// <summary>
    /// Set each frame by the ghost patch: true only when the local player currently has a placement
    /// ghost.
    /// </summary>
    internal static bool Building;      // are we in build mode right now

    /// <summary>
    /// PosSteps, RotSteps and StepNames share the index step, so step 1 means 0.05 m and 5 degrees,
    /// labelled "medium".
    /// </summary>
    private static readonly float[] PosSteps = { 0.01f, 0.05f, 0.25f, 1f };
    private static readonly float[] RotSteps = { 1f, 5f, 15f, 45f };
    private static readonly string[] StepNames = { "fine", "medium", "coarse", "large" };
    private static int step = 1;

    /// <summary>
    /// Holding a key acts once on press, again after 0.4 s, then every 0.05 s, which is about 20
    /// steps a second.
    /// </summary>
    private const float RepeatDelay = 0.4f;
    private const float RepeatRate = 0.05f;
    private float nextRepeat;
    /// <summary>
    /// Only the most recently pressed key repeats; pressing another key takes over the repeat.
    /// </summary>
    private KeyCode held;

    /// <summary>
    /// When both are zero, Nudge.Ready is false and the patches leave the vanilla ghost untouched.
    /// </summary>
    internal static bool Active => Offset != Vector3.zero || Euler != Vector3.zero;

    internal static void Reset() { Offset = Vector3.zero; Euler = Vector3.zero; }

    private void Update()
    {
        if (!Plugin.Enabled.Value || !Building || !InputFree())
        {
            // Clearing held stops a key that was held while input was blocked from resuming its
            // repeat afterwards.
            held = KeyCode.None;
            return;
        }

        // Wraps from the last size back to the first, so 3 becomes 0.
        if (Input.GetKeyDown(Plugin.CycleStep.Value)) step = (step + 1) % PosSteps.Length;
        if (Input.GetKeyDown(Plugin.ResetKey.Value)) Reset();
        // This runs before the cap below, so a copied offset is still capped to MaxOffset in the
        // same frame.
        if (Plugin.CopyKey.Value.IsDown()) CopyFromTarget();

        // Read after cycling, so moves in the same frame already use the new step.
        float p = PosSteps[step], r = RotSteps[step];

        Try(Plugin.Forward.Value, () => Move(0, 0, p));
        Try(Plugin.Back.Value, () => Move(0, 0, -p));
        Try(Plugin.Right.Value, () => Move(p, 0, 0));
        Try(Plugin.Left.Value, () => Move(-p, 0, 0));
        Try(Plugin.Up.Value, () => Move(0, p, 0));
        Try(Plugin.Down.Value, () => Move(0, -p, 0));

        Try(Plugin.PitchUp.Value, () => Euler.x += r);
        Try(Plugin.PitchDown.Value, () => Euler.x -= r);
        Try(Plugin.YawRight.Value, () => Euler.y += r);
        Try(Plugin.YawLeft.Value, () => Euler.y -= r);
        Try(Plugin.RollRight.Value, () => Euler.z -= r);
        Try(Plugin.RollLeft.Value, () => Euler.z += r);

        // Caps the length, not each axis: with max 3, (3, 0, 4) of length 5 becomes (1.8, 0, 2.4).
        float max = Plugin.MaxOffset.Value;
        if (Offset.magnitude > max) Offset = Offset.normalized * max;
        Offset = new Vector3(Round(Offset.x), Round(Offset.y), Round(Offset.z));
    }

    /// <summary>
    /// A key bound to None is skipped. Otherwise the first press acts at once and arms the delay,
    /// and later frames act only while that same key is still held.
    /// </summary>
    private void Try(KeyCode key, System.Action act)
    {
        if (key == KeyCode.None) return;
        if (Input.GetKeyDown(key))
        {
            held = key;
            nextRepeat = Time.unscaledTime + RepeatDelay;
            act();
        }
        else if (held == key && Input.GetKey(key) && Time.unscaledTime >= nextRepeat)
        {
            // unscaledTime keeps the repeat timing independent of Time.timeScale.
            nextRepeat = Time.unscaledTime + RepeatRate;
            act();
        }
    }

    /// <summary>
    /// Forward and right lie flat on the ground plane, taken from the camera, so looking down and
    /// pressing forward never changes height. Only up and down use world up.
    /// </summary>
    private static void Move(float right, float up, float fwd)
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return;
        Nudge.CameraAxes(player, out Vector3 rightDir, out Vector3 fwdDir);
        Offset += rightDir * right + Vector3.up * up + fwdDir * fwd;
    }

    /// <summary>
    /// Raycasts up to 50 m from the camera against piece layers. It reads the values that the
    /// SetCreator patch stored on the hit piece's ZDO, and a piece without them yields zero for
    /// both.
    /// </summary>
    private static void CopyFromTarget()
    {
        Player? player = Player.m_localPlayer;
        if (player == null || GameCamera.instance == null) return;
        Transform cam = GameCamera.instance.transform;
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, mask)) return;
        ZDO? zdo = Nudge.ZdoOf(hit.collider.GetComponentInParent<Piece>());
        if (zdo == null) return;
        Offset = zdo.GetVec3(Nudge.OffsetKey, Vector3.zero);
        Euler = zdo.GetVec3(Nudge.RotKey, Vector3.zero);
        player.Message(MessageHud.MessageType.TopLeft, "Offset and rotation copied");
    }

    /// <summary>
    /// Rounds to three decimals: 1.23456 becomes 1.235.
    /// </summary>
    private static float Round(float v) => Mathf.Round(v * 1000f) / 1000f;

    // No editing while chatting, in a menu, or while the inventory is open.
    private static bool InputFree()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
            && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible();
    }

    // --- on-screen readout ---------------------------------------------------

    private static Texture2D? panelTex, chipTex;
    private static GUIStyle? titleStyle, labelStyle, chipStyle, footStyle;

    /// <summary>
    /// A 1x1 texture, stretched by DrawTexture or used as a style background, to give a flat
    /// colour.
    /// </summary>
    private static Texture2D Solid(Color c)
    {
        Texture2D t = new(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    private static void InitStyles()
    {
        // Runs only once. It is called from OnGUI because GUI.skin may only be used inside GUI
        // calls.
        if (panelTex != null) return;
        panelTex = Solid(new Color(0.08f, 0.07f, 0.06f, 0.78f));
        chipTex = Solid(new Color(0.93f, 0.89f, 0.80f, 0.95f));
        titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true };
        labelStyle = new GUIStyle(GUI.skin.label) { richText = true };
        footStyle = new GUIStyle(GUI.skin.label) { richText = true };
        chipStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false
        };
        chipStyle.normal.background = chipTex;
        chipStyle.normal.textColor = new Color(0.12f, 0.10f, 0.08f);
    }

    /// <summary>
    /// Short labels for the panel. Other keypad keys lose their six-letter prefix, so Keypad7
    /// becomes "Num 7".
    /// </summary>
    private static string Name(KeyCode k)
    {
        switch (k)
        {
            case KeyCode.UpArrow: return "Up";
            case KeyCode.DownArrow: return "Down";
            case KeyCode.LeftArrow: return "Left";
            case KeyCode.RightArrow: return "Right";
            case KeyCode.PageUp: return "PgUp";
            case KeyCode.PageDown: return "PgDn";
            case KeyCode.KeypadPlus: return "Num +";
            case KeyCode.KeypadMinus: return "Num -";
            case KeyCode.None: return "-";
            default:
                string s = k.ToString();
                return s.StartsWith("Keypad") ? "Num " + s.Substring(6) : s;
        }
    }

    private static string Pair(KeyCode a, KeyCode b) => Name(a) + " / " + Name(b);

    private void OnGUI()
    {
        if (!Plugin.ShowHud.Value || !Plugin.Enabled.Value || !Building) return;
        InitStyles();

        // Scales against a 1080-pixel-high screen, clamped to 0.7 to 2; at 2160 px s is 2 and the
        // font size is 30.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
        int fs = Mathf.RoundToInt(15 * s);
        titleStyle!.fontSize = labelStyle!.fontSize = chipStyle!.fontSize = footStyle!.fontSize = fs;
        titleStyle.normal.textColor = new Color(1f, 0.82f, 0.35f);
        labelStyle.normal.textColor = Color.white;
        footStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f);

        var rows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
        {
            new(Pair(Plugin.Forward.Value, Plugin.Back.Value), "Move forward / back"),
            new(Pair(Plugin.Left.Value, Plugin.Right.Value), "Move left / right"),
            new(Pair(Plugin.Up.Value, Plugin.Down.Value), "Move up / down"),
            new(Pair(Plugin.PitchUp.Value, Plugin.PitchDown.Value), "Tilt"),
            new(Pair(Plugin.RollLeft.Value, Plugin.RollRight.Value), "Roll"),
            new(Pair(Plugin.YawLeft.Value, Plugin.YawRight.Value), "Turn"),
            new(Name(Plugin.CycleStep.Value), "Step size: " + StepNames[step]),
            new(Name(Plugin.ResetKey.Value), "Reset"),
            new(Plugin.CopyKey.Value.ToString().Replace(" + ", "+"), "Copy from piece"),
        };

        float row = 28f * s, pad = 12f * s, col = 130f * s, w = 360f * s;
        // The title row, one row per entry and the footer row make rows.Count + 2; with nine
        // entries at s = 1 that is 24 + 11 * 28 = 332 px.
        float h = pad * 2 + row * (rows.Count + 2);
        // Anchored 24 px from the right edge and 110 px above the bottom, both scaled.
        Rect panel = new(Screen.width - w - 24f * s, Screen.height - h - 110f * s, w, h);
        GUI.DrawTexture(panel, panelTex);

        Piece? sel = SelectedPiece();
        string title = sel != null ? Localization.instance.Localize(sel.m_name) : "Build";
        float y = panel.y + pad;
        GUI.Label(new Rect(panel.x + pad, y, w - pad * 2, row), title, titleStyle!);
        y += row;
        foreach (var entry in rows)
        {
            GUI.Label(new Rect(panel.x + pad, y, col, row - 4 * s), entry.Key, chipStyle!);
            GUI.Label(new Rect(panel.x + pad * 2 + col, y - 2 * s, w - col - pad * 3, row), entry.Value, labelStyle!);
            y += row;
        }
        // side is the horizontal length of x and z, because the offset's direction depends on the
        // camera at the time of each move.
        string off = string.Format("Offset up {0:0.00}  side {1:0.00} m   Rot {2:0.#} / {3:0.#} / {4:0.#}",
            Offset.y, new Vector2(Offset.x, Offset.z).magnitude, Euler.x, Euler.y, Euler.z);
        GUI.Label(new Rect(panel.x + pad, y + 2 * s, w - pad * 2, row), off, footStyle!);
    }

    private static Piece? SelectedPiece()
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return null;
        // Reads the same private ghost field that the ghost patch reads.
        GameObject? ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost")(player);
        return ghost != null ? ghost.GetComponent<Piece>() : null;
    }
}
