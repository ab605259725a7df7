/*
 * Rotates and shifts the build ghost each time the game updates it, then rechecks where it may be
 * placed and stores the adjustment on the placed piece. Harmony patches on the ghost update, the
 * ray test and the snap search share the static state in Nudge. The ray test records the aimed
 * piece and point. The snap prefix turns and moves the ghost before snapping and sets Applied. The
 * ghost postfix finishes the job when no snap search ran or when a snap moved the ghost.
 * PlacePiece brackets SetCreator, so the offset and the turn are written to the new piece's ZDO.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AnyAngle
{
    // Tilt, turn and nudge the build ghost before placing.
    //
    // The game rebuilds the ghost transform every update, so the rotation and the
    // offset are applied again each time, before and after snapping.
    internal static class Nudge
    {
        // Keys on the placed piece's ZDO holding the nudge and the turn.
        internal const string OffsetKey = "vbb_off";
        internal const string RotKey = "vbb_rot";

        // Ghost moved and turned, snap not yet computed.
        internal static bool Applied;

        // Ghost position after the move and before the snap search, so a snap that
        // moved the ghost afterwards can be detected.
        internal static Vector3 PreSnapPos;

        // Piece owning the snap point the ghost snapped to.
        internal static Piece SnapTarget;

        // Piece the ray test hit, and where it hit.
        internal static Piece HitPiece;
        internal static Vector3 HitPoint;

        /// <summary>
        /// Both the plugin setting and PlacementAdjust.Active must be on; the ghost, snap and place
        /// patches all check this before touching anything.
        /// </summary>
        internal static bool Ready =>
            Plugin.Enabled.Value && PlacementAdjust.Active;

        // Flatten the camera's forward onto the ground and derive right from it.
        internal static void CameraAxes(Player player, out Vector3 right, out Vector3 fwd)
        {
            Transform cam = GameCamera.instance != null
                ? GameCamera.instance.transform : player.transform;
            // Projecting onto the ground drops the camera's pitch. When the camera looks nearly
            // straight down, the squared length falls under 0.0001, so the player's facing is used
            // instead.
            fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = player.transform.forward;
            fwd.Normalize();
            // Up crossed with a level forward gives right in Unity's frame, and it is unit length
            // because both inputs are unit and perpendicular.
            right = Vector3.Cross(Vector3.up, fwd);
        }

        // Axes used to move a piece: world up, and the piece's facing flattened onto
        // the ground as forward.
        internal static void MoveAxes(Transform piece, out Vector3 right, out Vector3 up, out Vector3 fwd)
        {
            up = Vector3.up;
            fwd = Vector3.ProjectOnPlane(piece.forward, up);
            // A squared length below 0.01 means forward is within about six degrees of vertical,
            // as for a piece tilted 90°, so the piece's up, which then lies near level, supplies
            // the facing.
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.ProjectOnPlane(piece.up, up);
            if (fwd.sqrMagnitude < 1e-4f)
                fwd = Vector3.forward; // straight up or down: fall back to world
            fwd.Normalize();
            right = Vector3.Cross(up, fwd);
        }

        // Rotate the ghost about the ray hit point so it stays on the surface.
        internal static void Rotate(Transform ghost)
        {
            Quaternion baseRot = ghost.rotation;
            // The turn is applied in the ghost's own frame. The hit point is stored in that frame
            // before the turn and mapped back after it, so it stays where it was. Example: an
            // unrotated ghost at the origin, a hit at (0,0,1) and Euler (0,90,0) give an anchor of
            // (0,0,1), rotated to (1,0,0), and a new position of (-1,0,1).
            Quaternion rot = baseRot * Quaternion.Euler(PlacementAdjust.Euler);
            Vector3 anchor = Quaternion.Inverse(baseRot) * (HitPoint - ghost.position);
            ghost.rotation = rot;
            ghost.position = HitPoint - rot * anchor;
        }

        // World move recorded on a placed piece, zero if it has none.
        internal static Vector3 OffsetOf(Piece piece)
        {
            // A null piece, or one without a valid network view, yields zero, so callers subtract
            // nothing.
            ZDO zdo = ZdoOf(piece);
            return zdo == null
                ? Vector3.zero
                : zdo.GetVec3(OffsetKey, Vector3.zero);
        }

        internal static ZDO ZdoOf(Piece piece)
        {
            var view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // A view that exists but is not valid has no ZDO to read, so it is treated like a
            // missing piece.
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }

    // Re-apply the tilt and nudge after the game has finished positioning the ghost.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class GhostPatch
    {
        /// <summary>
        /// Refs to the player's private ghost and status fields; assigning through Status writes
        /// the field back.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

        /// <summary>
        /// SetPlacementGhostValid is private, so it is called through reflection.
        /// </summary>
        static readonly MethodInfo SetValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        static void Prefix()
        {
            // Cleared before the game's update, so each frame starts with no snap and no hit.
            // RayPatch and SnapPatch fill these during the update, and a frame without a snap
            // search leaves Applied false.
            Nudge.Applied = false;
            Nudge.SnapTarget = null;
            Nudge.HitPiece = null;
        }

        static void Postfix(Player __instance)
        {
            GameObject ghost = Ghost(__instance);

            // Track whether the local player currently has a build ghost.
            bool building = ghost != null && __instance == Player.m_localPlayer;
            // Logs only when the state changes, not every frame.
            if (building != PlacementAdjust.Building)
                Plugin.Log.LogInfo("Build ghost "
                    + (building ? "active" : "gone")
                    + (ghost != null ? " (" + ghost.name + ")" : ""));
            PlacementAdjust.Building = building;

            if (!PlacementAdjust.Building || !Nudge.Ready || !ghost.activeSelf)
                return;

            // If the snap search did not run, rotate and move the ghost here. If a
            // snap moved the ghost after it was moved, apply the offset again.
            Vector3 offset = PlacementAdjust.Offset;
            // The net move is the wanted offset minus the offset stored on the aimed piece. For
            // example, an offset of (0,0.5,0) aimed at a piece placed with (0,0.5,0) adds nothing,
            // and with no hit piece the full offset applies.
            if (!Nudge.Applied)
            {
                Nudge.Rotate(ghost.transform);
                ghost.transform.position += offset - Nudge.OffsetOf(Nudge.HitPiece);
            }
            else if ((ghost.transform.position - Nudge.PreSnapPos).sqrMagnitude > 1e-6f)
            {
                // A change larger than 0.001 units since PreSnapPos means the snap replaced the
                // moved position. The offset is therefore added again, less the one stored on the
                // piece that owns the snap point.
                ghost.transform.position += offset - Nudge.OffsetOf(Nudge.SnapTarget);
            }

            // Recheck no-build and private areas at the moved position, and
            // optionally accept an invalid placement zone.
            // The checks run in priority order: a no-build location wins over a private area, and
            // when ignoring is on, only InvalidPlacementZone becomes Valid; any other status from
            // the game is kept.
            Player.PlacementStatus status = Status(__instance);
            Vector3 pos = ghost.transform.position;
            Piece ghostPiece = ghost.GetComponent<Piece>();
            // The ghost's own PrivateArea, if it has one, supplies the radius and the flag passed
            // to the access check.
            PrivateArea area = ghostPiece != null
                ? ghostPiece.GetComponent<PrivateArea>() : null;
            if (Location.IsInsideNoBuildLocation(pos))
                status = Player.PlacementStatus.NoBuildZone;
            else if (!PrivateArea.CheckAccess(pos,
                area ? area.m_radius : 0f, false, area != null))
                status = Player.PlacementStatus.PrivateZone;
            else if (Plugin.IgnoreInvalid.Value
                && status == Player.PlacementStatus.InvalidPlacementZone)
                status = Player.PlacementStatus.Valid;
            // Writes the final status back into the player's field.
            Status(__instance) = status;

            // The ghost's material follows its validity, so set it from the final status.
            SetValid.Invoke(__instance,
                new object[] { status == Player.PlacementStatus.Valid });
        }
    }

    // Keep which piece is aimed at, and where, for the pivot put back on it.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class RayPatch
    {
        static void Postfix(bool __result, Piece piece, Vector3 point)
        {
            // HitPoint is kept even on a miss while HitPiece is cleared, so OffsetOf then yields
            // zero.
            Nudge.HitPiece = __result ? piece : null;
            Nudge.HitPoint = point;
        }
    }

    // Rotate and shift the ghost before the snap search, so snap points are found
    // from where it will be drawn.
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class SnapPatch
    {
        static void Prefix(Transform ghost)
        {
            if (!Nudge.Ready || Player.m_localPlayer == null)
                return;

            Nudge.Rotate(ghost);
            ghost.position += PlacementAdjust.Offset - Nudge.OffsetOf(Nudge.HitPiece);
            Nudge.PreSnapPos = ghost.position;
            // Applied tells the ghost postfix not to turn the ghost a second time, and PreSnapPos
            // lets it detect whether the snap then moved the ghost.
            Nudge.Applied = true;
        }

        static void Postfix(bool __result, Transform b)
        {
            // b is the matched snap point. Its parent Piece supplies the offset to subtract if the
            // snap moves the ghost.
            if (__result && b != null)
                Nudge.SnapTarget = b.GetComponentInParent<Piece>();
        }
    }

    // Hide the mouse wheel from the game while the adjustment uses it.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class WheelPatch
    {
        static bool Prefix(ref float __result)
        {
            if (!PlacementAdjust.WheelTaken)
                return true;

            // Returning false skips the game's method, so the game reads no scroll.
            __result = 0f;
            return false;
        }
    }

    // Game buttons that are suppressed while a move key is held.
    internal static class MoveKeyPatch
    {
        /// <summary>
        /// Exact, case-sensitive matches against the game's button names.
        /// </summary>
        internal static bool Blocked(string name) =>
            name == "Sit" || name == "AutoRun" || name == "Crouch"
            || name == "Inventory" || name == "Map" || name == "Hide"
            || name == "Jump";
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    internal static class MoveKeyDownPatch
    {
        static bool Prefix(string name, ref bool __result)
        {
            // Same rule as the held-button patch below, so a blocked button neither fires nor
            // counts as held.
            if (!PlacementAdjust.MoveKeyHeld || !MoveKeyPatch.Blocked(name))
                return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) })]
    internal static class MoveKeyHeldPatch
    {
        static bool Prefix(string name, ref bool __result)
        {
            if (!PlacementAdjust.MoveKeyHeld || !MoveKeyPatch.Blocked(name))
                return true;

            __result = false;
            return false;
        }
    }

    // Mark a placement made while adjusting, and reset afterwards if configured.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlacePatch
    {
        internal static bool Placing;

        /// <summary>
        /// Placing is true only between this prefix and the postfix, so StoreNudgePatch writes only
        /// for SetCreator calls made during PlacePiece while adjusting.
        /// </summary>
        static void Prefix() => Placing = Nudge.Ready;

        static void Postfix()
        {
            // The reset runs after SetCreator has stored the values, so the placed piece keeps
            // them.
            Placing = false;
            if (Plugin.ResetAfterPlace.Value)
                PlacementAdjust.Reset();
        }
    }

    // Record the nudge and the turn on the placed piece's ZDO.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class StoreNudgePatch
    {
        static void Postfix(Piece __instance)
        {
            if (!PlacePatch.Placing)
                return;

            ZDO zdo = Nudge.ZdoOf(__instance);
            if (zdo == null)
                return;

            // The stored offset is what OffsetOf reads back when this piece is later aimed at or
            // snapped to; the turn is kept as Euler angles.
            zdo.Set(Nudge.OffsetKey, PlacementAdjust.Offset);
            zdo.Set(Nudge.RotKey, PlacementAdjust.Euler);
        }
    }
}
