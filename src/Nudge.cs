using HarmonyLib;
using UnityEngine;

namespace AnyAngle;

internal static class Nudge
{
    /// <summary>
    /// These keys are stored on pieces already in the world. Renaming either one means pieces built
    /// earlier lose their saved nudge, and copying from them then returns zero.
    /// </summary>
    internal const string OffsetKey = "vbb_off"; // persisted on the piece ZDO
    internal const string RotKey = "vbb_rot";

    /// <summary>
    /// Cleared in GhostPatch.Prefix and set by SnapPatch.Prefix. GhostPatch.Postfix reads it to
    /// tell whether the adjustment was already applied before snapping or still has to be applied.
    /// </summary>
    internal static bool Applied;             // applied to the ghost this frame already
    /// <summary>
    /// Ghost position right after our adjustment and before snapping. If the ghost ends up
    /// elsewhere after the call, vanilla snapping moved it.
    /// </summary>
    internal static Vector3 PreSnapPos;
    internal static Piece? SnapTarget;        // the piece you are snapping to, if any
    internal static Piece? HitPiece;          // what the ray hit, if any
    /// <summary>
    /// Not cleared per frame. When the ray test fails, this still holds the point the test
    /// reported.
    /// </summary>
    internal static Vector3 HitPoint;         // where the ray hit, if any

    /// <summary>
    /// With a zero offset and zero rotation nothing is patched, so placement behaves exactly as
    /// vanilla.
    /// </summary>
    internal static bool Ready => Plugin.Enabled.Value && PlacementAdjust.Active;

    internal static void CameraAxes(Player player, out Vector3 right, out Vector3 fwd)
    {
        // Falls back to the player's transform when there is no game camera.
        Transform? cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
        // Looking straight up or down projects forward to almost nothing. The player's facing is
        // used instead so the axes never become NaN.
        if (fwd.sqrMagnitude < 1e-4f) fwd = player.transform.forward;
        fwd.Normalize();
        // Up × forward points to the camera's right on the ground plane, so nudges stay horizontal
        // whatever the pitch.
        right = Vector3.Cross(Vector3.up, fwd);
    }

    // Apply the extra rotation around the spot where the ray hit, so that spot
    // stays in place while the ghost turns.
    internal static void Rotate(Transform ghost)
    {
        Quaternion old = ghost.rotation;
        Quaternion target = old * Quaternion.Euler(PlacementAdjust.Euler);
        // The hit point in the ghost's local space, taken before the turn. Example: a hit 1 m
        // right of the pivot with 90° of yaw added puts the pivot 1 m from the hit point on the
        // turned side, and the hit point itself does not move.
        Vector3 anchor = Quaternion.Inverse(old) * (HitPoint - ghost.position);
        ghost.rotation = target;
        ghost.position = HitPoint - target * anchor;
    }

    internal static Vector3 OffsetOf(Piece? piece)
    {
        ZDO? zdo = ZdoOf(piece);
        // Pieces without a valid network view or without the key count as un-nudged.
        return zdo == null ? Vector3.zero : zdo.GetVec3(OffsetKey, Vector3.zero);
    }

    internal static ZDO? ZdoOf(Piece? piece)
    {
        ZNetView? view = piece != null ? piece.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }
}

// Keep the ghost moved/rotated after the ray has hit, so snapping works off the moved ghost.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class GhostPatch
{
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

    private static readonly System.Reflection.MethodInfo SetValid =
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

    // Reset the per-frame state.
    private static void Prefix()
    {
        Nudge.Applied = false;
        Nudge.SnapTarget = null;
        Nudge.HitPiece = null;
    }

    private static void Postfix(Player __instance)
    {
        // Field read through reflection because the member is private.
        GameObject? ghost = Ghost(__instance);
        PlacementAdjust.Building = ghost != null && __instance == Player.m_localPlayer;
        // The Building flag is set before the early return, so the panel still knows about build
        // mode even when no adjustment is active.
        if (!PlacementAdjust.Building || !Nudge.Ready || ghost == null || !ghost.activeSelf) return;

        Vector3 ours = PlacementAdjust.Offset;
        if (!Nudge.Applied)
        {
            // Snapping did not run: rotate and apply our own offset here.
            Nudge.Rotate(ghost.transform);
            // The piece under the ray already carries its own stored offset. Only the difference
            // is added, so copying that piece's offset shifts nothing. Example: a hit piece with
            // stored up 0.5 and ours at up 0.5 gives a net shift of 0.
            ghost.transform.position += ours - Nudge.OffsetOf(Nudge.HitPiece);
        }
        else if ((ghost.transform.position - Nudge.PreSnapPos).sqrMagnitude > 1e-6f)
        {
            // Vanilla snapped to another piece or a corner: follow it, keep our offset.
            ghost.transform.position += ours - Nudge.OffsetOf(Nudge.SnapTarget);
        }

        // Recompute validity for the final position.
        Player.PlacementStatus st = Status(__instance);
        Vector3 pos = ghost.transform.position;
        Piece? piece = ghost.GetComponent<Piece>();
        PrivateArea? pa = piece != null ? piece.GetComponent<PrivateArea>() : null;
        if (Location.IsInsideNoBuildLocation(pos)) st = Player.PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(pos, pa ? pa.m_radius : 0f, false, pa != null))
            st = Player.PlacementStatus.PrivateZone;
        else if (Plugin.IgnoreInvalid.Value && st == Player.PlacementStatus.Invalid)
            st = Player.PlacementStatus.Valid;

        Status(__instance) = st;
        // Invoked through reflection on a private method. It also has to run when the status did
        // not change, so the ghost's look matches the status.
        SetValid.Invoke(__instance, new object[] { st == Player.PlacementStatus.Valid });
    }
}

// Remember what the ray hit, and where, this frame.
[HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
internal static class RayPatch
{
    private static void Postfix(bool __result, Piece piece, Vector3 point)
    {
        // When the ray misses, the hit piece is null, so OffsetOf returns zero and the full offset
        // applies.
        Nudge.HitPiece = __result ? piece : null;
        Nudge.HitPoint = point;
    }
}

// Correct the ghost before snapping, so snapping aligns with the visible position.
[HarmonyPatch(typeof(Player), nameof(Player.FindClosestSnapPoints))]
internal static class SnapPatch
{
    private static void Prefix(Transform ghost)
    {
        if (!Nudge.Ready || Player.m_localPlayer == null) return;
        Nudge.Rotate(ghost);
        // Runs before FindClosestSnapPoints, so vanilla searches for snap points from the adjusted
        // ghost.
        ghost.position += PlacementAdjust.Offset - Nudge.OffsetOf(Nudge.HitPiece);
        Nudge.PreSnapPos = ghost.position;
        Nudge.Applied = true;
    }

    // Remember which piece the ghost snapped to, if any.
    private static void Postfix(bool __result, Transform? b)
    {
        // Snapping to a point on a nudged piece already includes that piece's offset. GhostPatch
        // subtracts it using this.
        if (__result && b != null) Nudge.SnapTarget = b.GetComponentInParent<Piece>();
    }
}

// Mark the time while the local player places a piece.
[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class PlacePatch
{
    internal static bool Placing;   // we are running our own placement

    /// <summary>
    /// True only while an adjustment is active, so plain placements store no keys.
    /// </summary>
    private static void Prefix() { Placing = Nudge.Ready; }

    private static void Postfix()
    {
        Placing = false;
        // Runs after the piece is created, so StoreNudgePatch still saw the values that were used.
        if (Plugin.ResetAfterPlace.Value) PlacementAdjust.Reset();
    }
}

// Store the active nudge on the new piece, so it does not jump back when you look away.
// Only pieces created during our own placement get it.
[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class StoreNudgePatch
{
    private static void Postfix(Piece __instance)
    {
        // SetCreator may run outside this mod's placement. The flag limits the stored keys to
        // pieces placed here.
        if (!PlacePatch.Placing) return;
        ZDO? zdo = Nudge.ZdoOf(__instance);
        if (zdo == null) return;
        zdo.Set(Nudge.OffsetKey, PlacementAdjust.Offset);
        zdo.Set(Nudge.RotKey, PlacementAdjust.Euler);
    }
}
