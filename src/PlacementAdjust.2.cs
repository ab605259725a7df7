/*
 * Lets the player shift and tilt the build ghost: each frame, while building with input free, key
 * presses and mouse-wheel turns add step-sized amounts to the shared static Offset and Euler.
 * Offset is then clamped to MaxOffset and rounded to millimetres. One step index drives both the
 * position and the rotation tables, so a single cycle changes both sizes. Movement keys go through
 * Try, which fires once on press and then repeats while the key is held. Wheel turns are routed by
 * whatever modifier HeldAxis finds. OnGUI draws a help panel from the same config keys, and
 * LateUpdate tells AxisGizmo which axis was touched recently.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AnyAngle
{
    /// Drives the offset of the build ghost: cumulative steps plus autorepeat while a key is held.
    internal class PlacementAdjust : MonoBehaviour
    {
        /// <summary>
        /// Distance from the ghost's usual spot, in metres, summed from Move calls; Update keeps
        /// its length at or below MaxOffset.
        /// </summary>
        internal static Vector3 Offset;
        /// <summary>
        /// Tilt in degrees per axis: x grows with Shift + wheel up, and z shrinks with Ctrl + wheel
        /// up.
        /// </summary>
        internal static Vector3 Euler;
        internal static bool Building;

        /// <summary>
        /// Step is not a spatial axis; it marks Shift + Ctrl held, where the wheel changes the step
        /// size instead of moving anything.
        /// </summary>
        internal enum Axis { None, Pitch, Yaw, Roll, Depth, Side, Height, Step }

        /// <summary>
        /// Seconds a movement key must stay down before it repeats, then seconds between repeats:
        /// held from t = 0, acts fire at 0, 0.4, 0.45, 0.5 and so on, never more than once per
        /// frame.
        /// </summary>
        const float RepeatDelay = 0.4f;
        const float RepeatRate = 0.05f;

        /// <summary>
        /// The three tables are indexed by the same step, so they must keep equal lengths; the
        /// starting step 1 means 0.05 m and 5 degrees.
        /// </summary>
        static readonly float[] PosSteps = { 0.01f, 0.05f, 0.25f, 1f };
        static readonly float[] RotSteps = { 1f, 5f, 15f, 45f };
        static readonly string[] StepNames = { "fine", "medium", "coarse", "large" };
        static int step = 1;

        /// <summary>
        /// Only one key repeats at a time: held names it, and nextRepeat is the unscaled time of
        /// its next act.
        /// </summary>
        float nextRepeat;
        KeyCode held;

        /// <summary>
        /// Axis the gizmo highlights until shownUntil passes.
        /// </summary>
        static Axis shown;
        static float shownUntil;

        internal static bool Active => Offset != Vector3.zero || Euler != Vector3.zero;
        /// <summary>
        /// Uses unscaled time, so the highlight still fades when the game's time scale is changed.
        /// </summary>
        internal static Axis Shown => Time.unscaledTime <= shownUntil ? shown : Axis.None;
        internal static string StepName => StepNames[step];

        void LateUpdate()
        {
            // When the add-on is disabled or not building, Axis.None is passed so no axis is
            // highlighted.
            AxisGizmo.Tick(Plugin.Enabled.Value && Building ? Shown : Axis.None);
        }

        static void CycleStep(int dir)
        {
            // Adding the length before the modulo keeps the index positive: from step 0 with dir
            // -1, (0 - 1 + 4) % 4 = 3, so it wraps to large; from 3 with +1 it wraps to fine.
            step = (step + dir + PosSteps.Length) % PosSteps.Length;
        }

        static Axis HeldAxis()
        {
            // Move keys are checked first, so the depth key plus Shift and the wheel moves the
            // piece instead of tilting it.
            if (Input.GetKey(Plugin.WheelDepth.Value)) return Axis.Depth;
            if (Input.GetKey(Plugin.WheelSide.Value)) return Axis.Side;
            if (Input.GetKey(Plugin.WheelHeight.Value)) return Axis.Height;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Both modifiers are tested before either one alone; otherwise Shift + Ctrl would be
            // read as Pitch.
            if (shift && ctrl) return Axis.Step;
            if (shift) return Axis.Pitch;  // tilt forward / back
            if (ctrl) return Axis.Roll;    // tilt sideways
            return Axis.None;
        }

        /// <summary>
        /// True while one of the three wheel-move keys is down during enabled building.
        /// </summary>
        internal static bool MoveKeyHeld => Building && Plugin.Enabled.Value &&
            (Input.GetKey(Plugin.WheelDepth.Value) || Input.GetKey(Plugin.WheelSide.Value) ||
             Input.GetKey(Plugin.WheelHeight.Value));

        /// <summary>
        /// True when a move key or Shift/Ctrl claims the wheel; a plain wheel gives Axis.None, so
        /// it is left to the game's own turning.
        /// </summary>
        internal static bool WheelTaken => Building && Plugin.Enabled.Value &&
            InputFree() && HeldAxis() != Axis.None;

        internal static void Reset()
        {
            Offset = Vector3.zero;
            Euler = Vector3.zero;
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                // Also zeroes the game's own placement turn through reflection on a private Player
                // field, so the wheel yaw starts over too.
                AccessTools.FieldRefAccess<Player, int>("m_placeRotation")(local) = 0;
            }
            Plugin.Log.LogInfo("Reset offset and rotation");
        }

        void Update()
        {
            if (!Plugin.Enabled.Value || !Building || !InputFree())
            {
                // Clearing held means a key still down when input comes back must be pressed again
                // before it repeats.
                held = KeyCode.None;
                return;
            }

            if (Input.GetKeyDown(Plugin.StepUp.Value)) CycleStep(1);
            if (Input.GetKeyDown(Plugin.StepDown.Value)) CycleStep(-1);
            if (Input.GetKeyDown(Plugin.ResetKey.Value)) Reset();
            // CopyKey is a shortcut that can carry modifiers, so it is tested with IsDown rather
            // than GetKeyDown.
            if (Plugin.CopyKey.Value.IsDown()) CopyFromTarget();

            // Read after the step keys, so a step change made this frame already applies to this
            // frame's moves.
            float p = PosSteps[step];
            float r = RotSteps[step];

            Try(Plugin.Forward.Value, () => Move(0, 0, p));
            Try(Plugin.Back.Value, () => Move(0, 0, -p));
            Try(Plugin.Right.Value, () => Move(p, 0, 0));
            Try(Plugin.Left.Value, () => Move(-p, 0, 0));
            Try(Plugin.Up.Value, () => Move(0, p, 0));
            Try(Plugin.Down.Value, () => Move(0, -p, 0));

            Axis axis = HeldAxis();
            float now = Time.unscaledTime;
            if (axis != Axis.None)
            {
                shown = axis;
                // Holding a modifier keeps pushing the deadline forward; the highlight fades 0.8 s
                // after release.
                shownUntil = now + 0.8f;
            }

            // Collapses any scroll to -1, 0 or 1, so one fast flick moves a single step: y = 3
            // gives 1 × 1 = 1, and y = -2 gives -1.
            int delta = Mathf.RoundToInt(Mathf.Sign(Input.mouseScrollDelta.y)
                * Mathf.Min(1f, Mathf.Abs(Input.mouseScrollDelta.y)));
            if (delta != 0)
            {
                switch (axis)
                {
                    case Axis.None: // plain wheel turns the piece itself (placement rotation)
                        // Offset and Euler stay unchanged; only the yaw highlight is shown, and
                        // for longer.
                        shown = Axis.Yaw;
                        shownUntil = now + 1.2f;
                        break;
                    case Axis.Pitch: Euler.x += delta * r; break;   // tilt X
                    case Axis.Yaw: break;
                    case Axis.Roll: Euler.z -= delta * r; break;    // tilt Z
                    // Wheel up picks the next size and wheel down the previous one, wrapping at
                    // both ends.
                    case Axis.Step: CycleStep(delta); break;
                    case Axis.Depth: Move(0, 0, delta * p); break;  // forward / back
                    case Axis.Side: Move(delta * p, 0, 0); break;   // left / right
                    case Axis.Height: Move(0, delta * p, 0); break; // up / down
                }
            }

            float max = Plugin.MaxOffset.Value;
            // Scales back along the same direction: with max 3, an offset of (3, 0, 4) with length
            // 5 becomes (1.8, 0, 2.4); an offset copied earlier in this frame is clamped here too.
            if (Offset.magnitude > max) Offset = Offset.normalized * max;

            // Rounds each part to the millimetre, so 0.12345 becomes 0.123.
            Offset = new Vector3(Round(Offset.x), Round(Offset.y), Round(Offset.z));
        }

        static void Move(float right, float up, float fwd)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            GameObject ghost = GhostOf(local);
            if (ghost == null) return;

            // Each amount is scaled onto one of the three direction vectors Nudge.MoveAxes gives
            // for the ghost transform, and the sum is added to Offset; with no player or no ghost,
            // nothing moves.
            Nudge.MoveAxes(ghost.transform, out Vector3 r, out Vector3 u, out Vector3 f);
            Offset += r * right + u * up + f * fwd;
        }

        static void CopyFromTarget()
        {
            Player local = Player.m_localPlayer;
            GameCamera cam = GameCamera.instance;
            if (local == null || cam == null) return;

            Transform t = cam.transform;
            // Casts up to 50 m along the camera's view and tests only the two piece layers, so
            // colliders on other layers are passed through.
            if (!Physics.Raycast(t.position, t.forward, out RaycastHit hit, 50f,
                    LayerMask.GetMask("piece", "piece_nonsolid")))
            {
                return;
            }

            // The hit collider may sit on a child object, so the Piece is looked up through its
            // parents.
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            ZDO zdo = Nudge.ZdoOf(piece);
            if (zdo == null) return;

            // Both values replace the current ones outright; a piece without these keys gives
            // zero, which clears the offset and the tilt.
            Offset = zdo.GetVec3(Nudge.OffsetKey, Vector3.zero);
            Euler = zdo.GetVec3(Nudge.RotKey, Vector3.zero);
            local.Message(MessageHud.MessageType.TopLeft, "Offset and rotation copied");
        }

        /// Movement keys react once per press and repeat while the key stays down.
        void Try(KeyCode key, Action act)
        {
            // A binding of None turns that key off.
            if (key == KeyCode.None) return;
            if (Input.GetKeyDown(key))
            {
                held = key;
                nextRepeat = Time.unscaledTime + RepeatDelay;
                act();
            }
            else if (held == key && Input.GetKey(key) && Time.unscaledTime >= nextRepeat)
            {
                // Later repeats use the shorter rate, counted from the time this act ran.
                nextRepeat = Time.unscaledTime + RepeatRate;
                act();
            }
        }

        static float Round(float v) => Mathf.Round(v * 1000f) / 1000f;

        static bool InputFree()
        {
            // While chat, console, text input, menu, inventory or the piece picker is open, Update
            // does nothing and drops the repeating key.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible()) return false;
            return true;
        }

        // ------------------------------------------------------------------ HUD

        static Texture2D panelTex;
        static Texture2D chipTex;
        static GUIStyle titleStyle;
        static GUIStyle labelStyle;
        static GUIStyle chipStyle;
        static GUIStyle footStyle;

        static Texture2D Solid(Color c)
        {
            // A 1x1 texture, stretched by DrawTexture or used as a style background, gives a flat
            // colour fill.
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        static void InitStyles()
        {
            // Textures and styles are built once, on the first OnGUI call, because GUI.skin can
            // only be used inside OnGUI.
            if (panelTex != null) return;

            panelTex = Solid(new Color(0.08f, 0.07f, 0.06f, 0.78f));
            chipTex = Solid(new Color(0.93f, 0.89f, 0.8f, 0.95f));

            titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true };
            labelStyle = new GUIStyle(GUI.skin.label) { richText = true };
            footStyle = new GUIStyle(GUI.skin.label) { richText = true };
            chipStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
            };
            chipStyle.normal.background = chipTex;
            chipStyle.normal.textColor = new Color(0.12f, 0.1f, 0.08f);
        }

        static string Name(KeyCode k)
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
            }
            string s = k.ToString();
            // Keypad names lose their prefix, so Keypad5 becomes Num 5; plus and minus are named
            // in the switch above.
            return s.StartsWith("Keypad") ? "Num " + s.Substring(6) : s;
        }

        static string Pair(KeyCode a, KeyCode b) => Name(a) + " / " + Name(b);

        void OnGUI()
        {
            if (!Plugin.ShowHud.Value || !Plugin.Enabled.Value || !Building) return;
            InitStyles();

            // Scales the panel to screen height, with 1080 counting as 1: at 1440, s is about 1.33
            // and the font is 20 px, and the clamp keeps s between 0.7 and 2.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            int fs = Mathf.RoundToInt(15 * s);
            titleStyle.fontSize = labelStyle.fontSize = chipStyle.fontSize = footStyle.fontSize = fs;
            titleStyle.normal.textColor = new Color(1f, 0.82f, 0.35f);
            labelStyle.normal.textColor = Color.white;
            footStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f);

            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Wheel", "Turn (Y)"),
                new KeyValuePair<string, string>("Shift + Wheel", "Tilt (X)"),
                new KeyValuePair<string, string>("Ctrl + Wheel", "Roll (Z)"),
                new KeyValuePair<string, string>(Name(Plugin.WheelDepth.Value) + " + Wheel", "Move forward / back"),
                new KeyValuePair<string, string>(Name(Plugin.WheelSide.Value) + " + Wheel", "Move left / right"),
                new KeyValuePair<string, string>(Name(Plugin.WheelHeight.Value) + " + Wheel", "Move up / down"),
                new KeyValuePair<string, string>("Shift + Ctrl + Wheel", "Step size: " + StepNames[step]),
                new KeyValuePair<string, string>(Pair(Plugin.StepUp.Value, Plugin.StepDown.Value), "Step size up / down"),
                new KeyValuePair<string, string>("Arrows, PgUp, PgDn", "Move with keys"),
                new KeyValuePair<string, string>(Name(Plugin.ResetKey.Value), "Reset"),
                new KeyValuePair<string, string>(Plugin.CopyKey.Value.ToString().Replace(" + ", "+"), "Copy from piece"),
            };

            float rowH = 28f * s, pad = 12f * s, chipW = 190f * s, w = 440f * s;
            // Two extra rows hold the title and the status line: at s = 1 with 11 rows, the height
            // is 24 + 28 × 13 = 388 px.
            float h = pad * 2 + rowH * (rows.Count + 2);
            // Anchored to the bottom right corner, 24 px from the side and 110 px above the
            // bottom, both scaled.
            Rect panel = new Rect(Screen.width - w - 24f * s, Screen.height - h - 110f * s, w, h);
            GUI.DrawTexture(panel, panelTex);

            Piece piece = SelectedPiece();
            // Falls back to a plain title when there is no ghost or it has no Piece.
            string title = piece != null ? Localization.instance.Localize(piece.m_name) : "Build";
            float y = panel.y + pad;
            GUI.Label(new Rect(panel.x + pad, y, w - pad * 2, rowH), title, titleStyle);
            y += rowH;

            foreach (KeyValuePair<string, string> row in rows)
            {
                GUI.Label(new Rect(panel.x + pad, y, chipW, rowH - 4f * s), row.Key, chipStyle);
                // The value label starts after the chip plus a gap and sits slightly higher so it
                // lines up with the chip text.
                GUI.Label(new Rect(panel.x + pad * 2 + chipW, y - 2f * s, w - chipW - pad * 3, rowH),
                    row.Value, labelStyle);
                y += rowH;
            }

            // Side is the horizontal length of the offset built from x and z, so it does not tell
            // left/right apart from forward/back.
            string status = string.Format("Offset up {0:0.00}  side {1:0.00} m   " +
                "Rot {2:0.#} / {3:0.#} / {4:0.#}",
                Offset.y, new Vector2(Offset.x, Offset.z).magnitude, Euler.x, Euler.y, Euler.z);
            GUI.Label(new Rect(panel.x + pad, y + 2f * s, w - pad * 2, rowH), status, footStyle);

            AxisGizmo.DrawLabel(s, titleStyle);
        }

        static Piece SelectedPiece()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return null;
            GameObject ghost = GhostOf(local);
            return ghost != null ? ghost.GetComponent<Piece>() : null;
        }

        internal static GameObject GhostOf(Player p)
        {
            // Reads the game's private placement ghost field through a reflection accessor that is
            // built on every call.
            return AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost")(p);
        }
    }
}
