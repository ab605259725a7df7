/*
 * Stand-in for the building game that AnyAngle is an add-on to, which can't be had here: the
 * player's building (ghost, ray test, snapping, overlap check, placing), pieces and their network
 * data, the game's buttons, the zones where building is refused, and the windows that take the
 * input. Everything is computed from the scene and the input. The methods that the add-on patches
 * are never inlined and keep the parameter names its patches bind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public enum PlacementStatus { Valid, InvalidPlacementZone, NoBuildZone, PrivateZone }

    public static Player m_localPlayer;
    public long m_playerId;
    // The piece picked for building; the ghost and each placed piece are copies of it.
    public GameObject m_buildPiece;

    GameObject m_placementGhost;
    PlacementStatus m_placementStatus;
    int m_placeRotation;
    // The ghost's look: shown as placeable or not.
    bool m_placementGhostValid;
    readonly List<Piece> m_tempPieces = new List<Piece>();

    static readonly string[] Actions = { "Jump", "Crouch", "Sit", "AutoRun", "Hide", "Map" };

    void Update()
    {
        if (m_placementGhost == null && m_buildPiece != null)
            m_placementGhost = Copy(m_buildPiece, "ghost");
        if (m_placementGhost == null) return;

        // One 22.5 degree step a notch.
        m_placeRotation += Mathf.RoundToInt(ZInput.GetMouseScrollWheel());
        UpdatePlacementGhost(false);

        if (ZInput.GetButtonDown("Attack"))
        {
            if (m_placementGhost.activeSelf && m_placementStatus == PlacementStatus.Valid)
                PlacePiece(m_placementGhost.GetComponent<Piece>());
            else
                Message(MessageHud.MessageType.Center, "Can't place: " + m_placementStatus);
        }
        if (ZInput.GetButtonDown("Inventory"))
        {
            InventoryGui.visible = !InventoryGui.visible;
            System.Console.WriteLine("[Game] Inventory " + (InventoryGui.visible ? "open" : "closed"));
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Menu.visible = !Menu.visible;
            System.Console.WriteLine("[Game] Menu " + (Menu.visible ? "open" : "closed"));
        }
        foreach (string action in Actions)
            if (ZInput.GetButtonDown(action))
                System.Console.WriteLine("[Game] " + action);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        Transform ghost = m_placementGhost.transform;
        ghost.position = point;
        ghost.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        if (FindClosestSnapPoints(ghost, 0.5f, out Transform a, out Transform b, m_tempPieces))
            ghost.position += b.position - a.position;

        Collider[] placedBoxes = m_tempPieces.SelectMany(p => p.GetComponentsInChildren<Collider>()).ToArray();
        bool overlaps = m_placementGhost.GetComponentsInChildren<Collider>().Any(mine =>
            placedBoxes.Any(theirs => Overlap(mine, theirs)));
        m_placementStatus = overlaps ? PlacementStatus.InvalidPlacementZone : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // Boxes that share more than a millimetre on every axis; pieces that only touch don't overlap.
    static bool Overlap(Collider a, Collider b)
    {
        Vector3 gap = a.transform.position - b.transform.position, reach = (a.size + b.size) / 2f;
        return Mathf.Abs(gap.x) < reach.x - 0.001f && Mathf.Abs(gap.y) < reach.y - 0.001f
            && Mathf.Abs(gap.z) < reach.z - 0.001f;
    }

    // From the game camera along its view, 50 m, over pieces and terrain. The ghost stands upright
    // here, so the surface's normal is not worked out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece)
    {
        Transform cam = GameCamera.instance.transform;
        bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit info, 50f,
            LayerMask.GetMask("piece", "piece_nonsolid", "terrain"));
        point = info.point;
        normal = Vector3.up;
        piece = hit ? info.collider.GetComponentInParent<Piece>() : null;
        return hit;
    }

    // The nearest pair of a ghost snap point and a placed piece's snap point, under the distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        pieces.Clear();
        int placed = LayerMask.NameToLayer("piece");
        pieces.AddRange(Piece.s_allPieces.Where(p => p.gameObject.layer == placed && p.gameObject.activeInHierarchy));
        float best = maxSnapDistance;
        Transform[] placedPoints = pieces.SelectMany(p => SnapPoints(p.transform)).ToArray();
        foreach (Transform mine in SnapPoints(ghost))
            foreach (Transform theirs in placedPoints)
            {
                float distance = Vector3.Distance(mine.position, theirs.position);
                if (distance >= best) continue;
                best = distance;
                a = mine;
                b = theirs;
            }
        return a != null;
    }

    static IEnumerable<Transform> SnapPoints(Transform piece) =>
        piece.GetComponentsInChildren<Transform>().Where(t => t.CompareTag("snappoint"));

    void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PlacePiece(Piece piece)
    {
        GameObject placed = Copy(piece.gameObject, "piece");
        placed.transform.position = piece.transform.position;
        placed.transform.rotation = piece.transform.rotation;
        placed.AddComponent<ZNetView>();
        placed.GetComponent<Piece>().SetCreator(m_playerId);
        return true;
    }

    // A new object with the source's name, piece name and parts (boxes and snap points).
    static GameObject Copy(GameObject source, string layer)
    {
        var copy = new GameObject(source.name) { layer = LayerMask.NameToLayer(layer) };
        copy.AddComponent<Piece>().m_name = source.GetComponent<Piece>().m_name;
        foreach (Transform part in source.GetComponentsInChildren<Transform>().Skip(1))
        {
            var child = new GameObject(part.gameObject.name) { layer = copy.layer, tag = part.gameObject.tag };
            child.transform.SetParent(copy.transform, false);
            child.transform.localPosition = part.localPosition;
            Collider box = part.GetComponent<Collider>();
            if (box != null) child.AddComponent<Collider>().size = box.size;
        }
        return copy;
    }

    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[" + type + "] " + msg);
}

public class Piece : MonoBehaviour
{
    internal static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name;
    public long m_creator;

    void Awake() => s_allPieces.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;
}

public class ZNetView : MonoBehaviour
{
    // Each new networked object gets a fresh ZDO.
    readonly ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

// A networked object's data, kept by key.
public class ZDO
{
    readonly Dictionary<string, Vector3> m_vec3 = new Dictionary<string, Vector3>();

    public void Set(string name, Vector3 value) => m_vec3[name] = value;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_vec3.TryGetValue(name, out Vector3 v) ? v : defaultValue;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() => instance = this;
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild;
    public float m_radius;

    void Awake() => s_allLocations.Add(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_radius);
}

// A ward: only the player who built it may build inside its radius.
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius;

    void Awake() => s_allAreas.Add(this);

    // False inside another player's ward, its radius grown by radius.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !s_allAreas.Any(a => a.GetComponent<Piece>().m_creator != Player.m_localPlayer.m_playerId
            && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> Bindings = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl,
        ["Sit"] = KeyCode.X, ["AutoRun"] = KeyCode.Q, ["Hide"] = KeyCode.R, ["Map"] = KeyCode.M,
        ["Inventory"] = KeyCode.Tab,
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Bindings[name]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Input.GetKey(Bindings[name]);
}

// The windows that take the input. The inventory opens with its button and the menu with Escape;
// this stand-in has no chat, console, text input or piece picker, so those are never open.
public class Chat
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    internal static bool visible;

    public static bool IsVisible() => visible;
}

public static class InventoryGui
{
    internal static bool visible;

    public static bool IsVisible() => visible;
}

public static class Hud
{
    public static bool IsPieceSelectionVisible() => false;
}

// Words for the $tokens the game shows; the host fills the table.
public class Localization
{
    public static Localization instance { get; } = new Localization();

    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string token, string text) => m_words[token] = text;

    public string Localize(string text) =>
        text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}
