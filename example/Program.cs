/*
 * The start: plays the host and no more. It builds a small scene in the stand-in game, loads
 * AnyAngle the way BepInEx does, then runs frames from commands read from standard input, one a
 * line ('#' starts a comment):
 *   hold KEY, release KEY   press or let go of a key (UpArrow, LeftShift, Mouse0, Z, ...)
 *   wheel N                 turn the mouse wheel N notches during the next frame
 *   frames N                run N frames of 1/60 s
 *   aim X Y Z               turn the camera to look at that point
 *   show                    print the ghost, what the last frame drew, and the placed pieces
 * Log lines and the game's messages print as they come.
 */
using System;
using System.Globalization;
using System.Linq;
using AnyAngle;
using HarmonyLib;
using UnityEngine;

// Ground, its top at y = 0.
var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
ground.transform.position = new Vector3(0f, -5f, 0f);
ground.AddComponent<Collider>().size = new Vector3(1000f, 10f, 1000f);

// The game camera at the local player's eye height.
var camera = new GameObject("camera") { tag = "MainCamera" };
camera.AddComponent<Camera>();
camera.AddComponent<GameCamera>();
camera.transform.position = new Vector3(0f, 1.6f, 0f);

// The selected build piece: a 2 x 0.25 x 2 m floor, its pivot at the centre of its bottom face and
// snap points at its four bottom corners. It stays inactive; the game copies it.
Localization.instance.AddWord("piece_woodfloor", "Wood floor");
var floor = new GameObject("wood_floor");
floor.AddComponent<Piece>().m_name = "$piece_woodfloor";
Part(floor, "box", new Vector3(0f, 0.125f, 0f)).AddComponent<Collider>().size = new Vector3(2f, 0.25f, 2f);
foreach (var (x, z) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
    Part(floor, "snappoint", new Vector3(x, 0f, z)).tag = "snappoint";
floor.SetActive(false);

var player = new GameObject("player").AddComponent<Player>();
player.m_playerId = 1;
player.m_buildPiece = floor;
Player.m_localPlayer = player;

// A ward that player 2 built, and a place where nobody may build.
var ward = new GameObject("guard_stone");
ward.transform.position = new Vector3(10f, 0f, 10f);
ward.AddComponent<Piece>().SetCreator(2);
ward.AddComponent<PrivateArea>().m_radius = 8f;
var location = new GameObject("location").AddComponent<Location>();
location.transform.position = new Vector3(-20f, 0f, 0f);
location.m_noBuild = true;
location.m_radius = 8f;

Aim(new Vector3(0f, 0f, 4f));

// As BepInEx loads a plugin: on a new object of its own.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var ghostOf = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
var statusOf = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
var looksValid = AccessTools.FieldRefAccess<Player, bool>("m_placementGhostValid");

string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] word = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (word.FirstOrDefault())
        {
            case null: break;
            case "hold": Host.Press(Enum.Parse<KeyCode>(word[1])); break;
            case "release": Host.Release(Enum.Parse<KeyCode>(word[1])); break;
            case "wheel": Host.Wheel(Number(word[1])); break;
            case "frames": for (int i = int.Parse(word[1]); i > 0; i--) Host.Frame(); break;
            case "aim": Aim(new Vector3(Number(word[1]), Number(word[2]), Number(word[3]))); break;
            case "show": Show(); break;
            default: throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        System.Console.WriteLine("? " + line);
    }
}

void Show()
{
    GameObject ghost = ghostOf(player);
    if (ghost != null)
        System.Console.WriteLine("ghost " + Place(ghost.transform) + (ghost.activeSelf ? " shown " : " hidden ")
            + statusOf(player) + ", looks " + (looksValid(player) ? "valid" : "invalid"));
    // Texts drawn on one row (within 10 px) share a line.
    float row = float.NaN;
    foreach (var (rect, text) in Host.Drawn.Where(d => d.text != null))
    {
        bool sameRow = Math.Abs(rect.y - row) < 10f;
        System.Console.Write(sameRow ? " | " + text : (float.IsNaN(row) ? "" : "\n") + "gui " + text);
        row = rect.y;
    }
    if (!float.IsNaN(row)) System.Console.WriteLine();
    foreach (Renderer part in Host.Components<Renderer>().Where(r => r.enabled))
    {
        string name = "gizmo " + part.gameObject.name;
        if (part is not LineRenderer stroke)
            System.Console.WriteLine(name + " at " + part.transform.position + " pointing " + part.transform.forward);
        else if (!stroke.loop)
            System.Console.WriteLine(name + " from " + stroke.GetPosition(0) + " to " + stroke.GetPosition(1));
        else
        {
            Vector3[] p = Enumerable.Range(0, stroke.positionCount).Select(stroke.GetPosition).ToArray();
            Vector3 centre = p.Aggregate((a, b) => a + b) / p.Length;
            System.Console.WriteLine(name + " centre " + centre + " radius " + Vector3.Distance(centre, p[0]).ToString("0.###", CultureInfo.InvariantCulture)
                + " about " + Vector3.Cross(p[0] - centre, p[p.Length / 4] - centre).normalized);
        }
    }
    foreach (ZNetView view in Host.Components<ZNetView>())
        System.Console.WriteLine("piece " + Place(view.transform) + " vbb_off " + Stored(view, "vbb_off")
            + " vbb_rot " + Stored(view, "vbb_rot"));
}

static string Place(Transform t) => t.gameObject.name + " at " + t.position + " fwd " + t.forward + " up " + t.up;

static string Stored(ZNetView view, string key)
{
    Vector3 value = view.GetZDO().GetVec3(key, new Vector3(float.NaN, 0f, 0f));
    return float.IsNaN(value.x) ? "none" : value.ToString();
}

void Aim(Vector3 target) =>
    camera.transform.rotation = Quaternion.LookRotation(target - camera.transform.position);

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static GameObject Part(GameObject parent, string name, Vector3 localPosition)
{
    var part = new GameObject(name);
    part.transform.SetParent(parent.transform, false);
    part.transform.localPosition = localPosition;
    return part;
}
