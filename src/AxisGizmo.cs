/*
 * Draws a move arrow or a turn ring for the active adjustment axis at the build ghost, plus a text
 * label. Tick runs per update: it builds the scene objects on first use and hides them when there
 * is no mode, ghost or camera. Otherwise it positions, sizes and colours them and picks the label.
 * DrawLabel runs in the IMGUI pass and reads the anchor, label, colour and visibility that the
 * last Tick left in static fields, so Tick must run first for the label to be current. Every
 * object hangs under one root that is kept across scene loads.
 */
using UnityEngine;

namespace AnyAngle
{
    // Shows the currently active axis the way a transform tool does: a shaft with an
    // arrowhead for a move, a ring for a turn.
    //
    // These are world-space renderers drawn after the scene and on top of it. Only
    // the wording is IMGUI.
    //
    // The gizmo sits on the ghost's snap point nearest the aim point when the aim is
    // close to the ghost.
    internal static class AxisGizmo
    {
        /// <summary>
        /// Null until the first visible Tick builds the gizmo; toggling it shows or hides
        /// everything at once.
        /// </summary>
        static GameObject root;
        /// <summary>
        /// All lines share this material and take their colour from vertex colours set per line.
        /// </summary>
        static Material lineMat;
        static Mesh coneMesh;

        static readonly LineRenderer[] shafts = new LineRenderer[3];
        static readonly LineRenderer[] rings = new LineRenderer[3];
        static readonly Transform[] cones = new Transform[3];
        /// <summary>
        /// Each cone gets its own material because a mesh renderer's colour comes from its
        /// material, and the three axes differ.
        /// </summary>
        static readonly Material[] coneMats = new Material[3];

        /// <summary>
        /// Indexed like the axes: 0 is right or X, 1 is up or Y, 2 is forward or Z.
        /// </summary>
        static readonly Color[] AxisColors =
        {
            new Color(1f, 0.25f, 0.2f),
            new Color(0.4f, 1f, 0.3f),
            new Color(0.3f, 0.55f, 1f)
        };
        static readonly Color RingColor = new Color(1f, 0.9f, 0.1f);

        /// <summary>
        /// Ring resolution; the line renderer's loop flag joins the last point to the first.
        /// </summary>
        const int RingPoints = 64;

        /// <summary>
        /// Written by Tick and read by DrawLabel.
        /// </summary>
        static Vector3 anchor;
        static string label;
        static Color labelColor;

        // Whether anything is on screen, so the IMGUI label knows not to draw.
        static bool visible;

        static GUIStyle labelStyle;

        // UI/Default draws vertex-coloured, blended and unlit. RenderQueue 4000
        // (overlay) puts it after every other object in the scene.
        static Material NewMaterial()
        {
            // The chain uses the first shader of these that is found.
            var m = new Material(Shader.Find("UI/Default")
                                 ?? Shader.Find("Sprites/Default")
                                 ?? Shader.Find("Hidden/Internal-Colored"))
            {
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay
            };
            // Draw regardless of depth, so nothing in the scene hides the gizmo.
            m.SetInt("unity_GUIZTestMode",
                     (int)UnityEngine.Rendering.CompareFunction.Always);
            return m;
        }

        static Mesh MakeCone()
        {
            // A tip on +z, open circle at z = 0, closed by a fan to the centre.
            const int segs = 20;
            // 20 rim vertices, then the tip at index 20 and the base centre at 21. Each segment
            // adds a side triangle and a base triangle, so there are 120 indices.
            var verts = new Vector3[segs + 2];
            var tris = new int[segs * 6];
            for (int i = 0; i < segs; i++)
            {
                float a = i / (float)segs * Mathf.PI * 2f;
                // A radius of 0.5 makes the base one unit wide, so the cone's x and y scale equal
                // the arrowhead's width and its z scale equals its length.
                verts[i] = new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, 0f);
            }
            verts[segs] = new Vector3(0f, 0f, 1f);      // tip
            verts[segs + 1] = Vector3.zero;     // fan centre

            for (int i = 0; i < segs; i++)
            {
                // j wraps to 0 after the last rim vertex, which closes the cone.
                int j = (i + 1) % segs;

                tris[i * 6] = i;
                tris[i * 6 + 1] = j;
                tris[i * 6 + 2] = segs;

                // The base triangle takes the rim pair in the opposite order to the side triangle.
                tris[i * 6 + 3] = i;
                tris[i * 6 + 4] = segs + 1;
                tris[i * 6 + 5] = j;
            }

            var mesh = new Mesh { vertices = verts, triangles = tris };
            mesh.RecalculateBounds();
            return mesh;
        }

        static LineRenderer NewLine(string name, int points, bool loop)
        {
            var go = new GameObject(name);
            // The lines draw in world space, so the root's transform does not shift their points.
            go.transform.SetParent(root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = lineMat;
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.numCapVertices = 4;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        static void Build()
        {
            // The root and the line material must exist before NewLine, which parents to the root
            // and assigns lineMat.
            root = new GameObject("AnyAngle gizmo");
            Object.DontDestroyOnLoad(root);
            lineMat = NewMaterial();
            coneMesh = MakeCone();

            for (int i = 0; i < 3; i++)
            {
                shafts[i] = NewLine("shaft" + i, 2, false);
                rings[i] = NewLine("ring" + i, RingPoints, true);

                var c = new GameObject("cone" + i);
                c.transform.SetParent(root.transform, false);
                var mf = c.AddComponent<MeshFilter>();
                mf.sharedMesh = coneMesh;
                var mr = c.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                coneMats[i] = NewMaterial();
                mr.sharedMaterial = coneMats[i];
                cones[i] = c.transform;
            }
        }

        // A wider stroke where the widths differ, so the active axis reads as such.
        static void SetLine(LineRenderer lr, Color c, float width)
        {
            lr.startColor = lr.endColor = c;
            lr.startWidth = lr.endWidth = width;
        }

        // The ghost's own axes for a turn, the move axes for a move, and the index
        // of the axis the mode works on (-1 for none).
        static void Basis(PlacementAdjust.Axis mode, Transform ghost, Player player,
            out Vector3[] axes, out int active)
        {
            // Turn modes use the ghost's own axes, tilt included, so the ring follows the turned
            // piece.
            axes = new[] { ghost.right, ghost.up, ghost.forward };
            if (mode == PlacementAdjust.Axis.Side || mode == PlacementAdjust.Axis.Height
                || mode == PlacementAdjust.Axis.Depth)
            {
                // Move modes use the level axes that Nudge.MoveAxes gives for moving a piece.
                Nudge.MoveAxes(ghost, out Vector3 right, out Vector3 up, out Vector3 fwd);
                axes = new Vector3[] { right, up, fwd };
                active = mode == PlacementAdjust.Axis.Height ? 1
                    : mode == PlacementAdjust.Axis.Side ? 0 : 2;
                return;
            }

            // Any other mode gets -1, so no axis counts as active.
            active = mode == PlacementAdjust.Axis.Roll ? 2
                : mode == PlacementAdjust.Axis.Yaw ? 1
                : mode == PlacementAdjust.Axis.Pitch ? 0 : -1;
        }

        // Place and colour the gizmo for the current mode, and pick the label.
        internal static void Tick(PlacementAdjust.Axis mode)
        {
            Player player = Player.m_localPlayer;
            GameObject ghost = player != null ? PlacementAdjust.GhostOf(player) : null;
            Camera cam = Camera.main;

            // All four conditions must hold; otherwise the root is hidden and DrawLabel skips
            // drawing.
            visible =
                mode != PlacementAdjust.Axis.None
                && ghost != null
                && ghost.activeSelf
                && cam != null;

            if (!visible)
            {
                // Deactivates only when the root exists and is still showing.
                if (root != null && root.activeSelf) root.SetActive(false);
                return;
            }
            // Built on the first frame the gizmo is needed.
            if (root == null) Build();
            root.SetActive(true);

            Vector3 centre = ghost.transform.position;
            Vector3 hit = Nudge.HitPoint;

            // When the aim is near the ghost, anchor on the ghost's snap point nearest
            // the aim, or on the aim point if the ghost has none.
            if ((hit - centre).sqrMagnitude < 6f * 6f)
            {
                // Applies when the aim is within 6 units of the ghost (squared, 36). The search
                // covers the ghost and every child tagged snappoint, and if nearest stays at
                // MaxValue, none was found.
                float nearest = float.MaxValue;
                foreach (Transform t in ghost.GetComponentsInChildren<Transform>())
                {
                    if (!t.CompareTag("snappoint")) continue;
                    float d = (t.position - hit).sqrMagnitude;
                    if (d < nearest) { nearest = d; centre = t.position; }
                }
                if (nearest == float.MaxValue) centre = hit;
            }
            anchor = centre;

            // Size grows with camera distance but stays between 0.5 and 1.6: at 5 units it is 0.7,
            // at 2 it is raised to 0.5, and at 20 it is capped at 1.6. Strokes are 2.5% of size,
            // or 5% for the active axis.
            float distance = Vector3.Distance(cam.transform.position, centre);
            float size = Mathf.Clamp(distance * 0.14f, 0.5f, 1.6f);
            float shaftWidth = size * 0.025f;
            float activeWidth = size * 0.05f;

            Basis(mode, ghost.transform, player, out Vector3[] axes, out int active);
            bool ringMode = mode == PlacementAdjust.Axis.Pitch
                            || mode == PlacementAdjust.Axis.Yaw
                            || mode == PlacementAdjust.Axis.Roll;

            // All three axes are placed every frame, and the enabled flags decide what shows.
            for (int i = 0; i < 3; i++)
            {
                bool isActive = i == active;

                // Only the active axis is shown: a ring for a turn, an arrow for a move.
                rings[i].enabled = isActive && ringMode;
                shafts[i].enabled = isActive && !ringMode;
                cones[i].gameObject.SetActive(isActive && !ringMode);

                Color c = AxisColors[i];
                // Non-active axes are faded: 0.9 alpha when no axis is active, 0.3 when another
                // one is.
                if (!isActive)
                    c.a = active < 0 ? 0.9f : 0.3f;

                Vector3 axis = axes[i];

                // Shaft with an arrowhead, the way any transform tool does it.
                float shaftLength = size * 0.28f;
                // The mesh tip lies at local +z, so LookRotation points the cone along the axis,
                // running from tip minus shaftLength up to the tip. The shaft stops halfway into
                // the cone, which leaves no gap. With size 1, the tip is at 1, the cone starts at
                // 0.72 and the shaft ends at 0.86.
                float headSize = size * (isActive ? 0.16f : 0.12f);
                Vector3 tip = centre + axis * size;
                shafts[i].SetPosition(0, centre);
                shafts[i].SetPosition(1, tip - axis * shaftLength * 0.5f);
                SetLine(shafts[i], c, isActive ? activeWidth : shaftWidth);

                cones[i].position = tip - axis * shaftLength;
                cones[i].rotation = Quaternion.LookRotation(axis);
                cones[i].localScale = new Vector3(headSize, headSize, shaftLength);
                coneMats[i].color = c;

                // Ring about the axis with the other two as the circle's basis.
                Vector3 dir1 = axes[(i + 1) % 3];
                // Both bases are orthonormal, so the other two axes span the plane perpendicular
                // to axis i. The ring has radius 0.8 times size.
                Vector3 dir2 = axes[(i + 2) % 3];
                float r = size * 0.8f;
                for (int k = 0; k < RingPoints; k++)
                {
                    // The angle steps by 2π/64 per point.
                    float a = k * Mathf.PI * 2f / RingPoints;
                    rings[i].SetPosition(k,
                        centre + (dir1 * Mathf.Cos(a) + dir2 * Mathf.Sin(a)) * r);
                }
                Color rc = RingColor;
                // Non-active rings fade to 0.55 alpha when no axis is active, or 0.25 when another
                // one is.
                if (!isActive)
                    rc.a = active < 0 ? 0.55f : 0.25f;
                SetLine(rings[i], rc, isActive ? activeWidth : shaftWidth);
            }

            // Each label takes the colour of its axis index; modes without an axis show the step
            // name in white.
            switch (mode)
            {
                case PlacementAdjust.Axis.Pitch:
                    label = "Tilt (X)";
                    labelColor = AxisColors[0];
                    break;
                case PlacementAdjust.Axis.Yaw:
                    label = "Turn (Y)";
                    labelColor = AxisColors[1];
                    break;
                case PlacementAdjust.Axis.Roll:
                    label = "Roll (Z)";
                    labelColor = AxisColors[2];
                    break;
                case PlacementAdjust.Axis.Depth:
                    label = "Forward / back";
                    labelColor = AxisColors[2];
                    break;
                case PlacementAdjust.Axis.Side:
                    label = "Left / right";
                    labelColor = AxisColors[0];
                    break;
                case PlacementAdjust.Axis.Height:
                    label = "Up / down";
                    labelColor = AxisColors[1];
                    break;
                default:
                    label = "Step: " + PlacementAdjust.StepName;
                    labelColor = Color.white;
                    break;
            }
        }

        // The word for the active axis, over the gizmo, with a dark drop shadow.
        internal static void DrawLabel(float s, GUIStyle unused)
        {
            // Drawing only on Repaint means the label is drawn once per frame rather than also on
            // layout and input events.
            if (!visible || Event.current.type != EventType.Repaint) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Screen pixels have their origin at the bottom left, and z is the depth in front of
            // the camera; below 0.05 the point is behind or at the camera, so no label is drawn.
            Vector3 screenPoint = cam.WorldToScreenPoint(anchor + Vector3.up * 0.1f);
            if (screenPoint.z < 0.05f) return;

            // Scales from the camera's pixel size to the screen's and flips y, because GUI counts
            // from the top; the label then sits 70·s pixels above the point.
            float textX = screenPoint.x / cam.pixelWidth * Screen.width;
            float textY = Screen.height - screenPoint.y / cam.pixelHeight * Screen.height - 70f * s;

            // The style is made once and reused. The font size is recomputed each call so a change
            // in s applies; s of 1.5 gives 27.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }
            labelStyle.fontSize = Mathf.RoundToInt(18 * s);

            // A 280 by 28 box, scaled by s and centred on the projected point.
            var rect = new Rect(textX - 140 * s, textY - 14 * s, 280 * s, 28 * s);
            Color prev = GUI.color;
            // The black copy is drawn first, one pixel down and right, and the coloured text over
            // it forms the shadow.
            labelStyle.normal.textColor = Color.black;
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), label, labelStyle);
            labelStyle.normal.textColor = labelColor;
            GUI.Label(rect, label, labelStyle);
            GUI.color = prev;
        }
    }
}
