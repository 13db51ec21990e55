// Stand-in for the game's screen (no counterpart in the game's code): `show ...` prints a part of what
// the player sees, or of the world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

public partial class GameHost
{
    private static readonly int s_emission = Shader.PropertyToID("_EmissionColor");
    private static readonly int s_color = Shader.PropertyToID("_Color");

    private static void Show(string[] args, TextWriter output)
    {
        Player player = Player.m_localPlayer;
        switch (args[0])
        {
            case "pieces":
                List<ZNetView> pieces = ZNetScene.instance.Instances().FindAll(view => view.GetComponent<Piece>() != null);
                output.WriteLine("pieces: " + pieces.Count);
                pieces.ForEach(view => output.WriteLine("  " + Pose(view.gameObject) + Data(view.GetZDO())
                    + (MaterialMan.instance.HasValue(view.gameObject, s_emission) ? " glowing" : "")));
                break;
            case "inventory":
                output.WriteLine("inventory: " + Stacks(player.GetInventory().GetAllItems()));
                break;
            case "chests":
                output.WriteLine("chests:");
                foreach (ZNetView view in ZNetScene.instance.Instances())
                {
                    Container container = view.GetComponent<Container>();
                    ItemDrop drop = view.GetComponent<ItemDrop>();
                    if (container != null)
                    {
                        output.WriteLine("  chest " + Position(view.transform.position) + ": " + Stacks(container.GetInventory().GetAllItems()));
                    }
                    else if (drop != null)
                    {
                        output.WriteLine("  ground " + Position(view.transform.position) + ": " + Stacks(new List<ItemDrop.ItemData> { drop.m_itemData }));
                    }
                }
                break;
            case "hints":
                ShowHints(output);
                break;
            case "panel":
                ShowPanel(output);
                break;
            case "camera":
                output.WriteLine("camera: distance " + Number(GameCamera.instance.m_distance));
                break;
            case "ghost":
                GameObject ghost = player.m_placementGhost;
                output.WriteLine("ghost: " + (ghost != null && ghost.activeSelf ? Pose(ghost) + (MaterialMan.instance.HasValue(ghost, s_color) ? " red" : "") : "none")
                    + ", " + player.m_placementStatus + ", snap point " + player.m_manualSnapPoint + ", rotation " + player.m_placeRotation);
                foreach (Piece other in Piece.s_allPieces.Where(piece => piece.gameObject != ghost && piece.gameObject.activeInHierarchy && !IsBuilt(piece)))
                {
                    output.WriteLine("  also " + Pose(other.gameObject));
                }
                break;
            case "meshes":
                foreach (MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(filter => filter.sharedMesh != null && filter.sharedMesh.vertexCount > 0))
                {
                    output.WriteLine("mesh " + filter.name + ": " + filter.sharedMesh.vertexCount + " vertices around " + Position(filter.sharedMesh.bounds.center));
                }
                break;
            case "player":
                Piece selected = player.GetSelectedPiece();
                Piece hovered = player.GetHoveringPiece();
                output.WriteLine("player: at " + Position(player.transform.position) + ", selected " + (selected != null ? Utils.GetPrefabName(selected.gameObject) : "nothing")
                    + (player.InRepairMode() ? " (repair mode)" : "") + (Hud.IsPieceSelectionVisible() ? ", build menu open" : "") + ", hovering " + (hovered != null ? Pose(hovered.gameObject) : "nothing")
                    + ", stamina " + Number(player.m_stamina));
                break;
            default:
                throw new ArgumentException("show what? pieces|inventory|chests|hints|panel|camera|ghost|meshes|player");
        }
    }

    // The active build hint items with their texts, then the other visible hint rows as "label: keys".
    private static void ShowHints(TextWriter output)
    {
        GameObject root = KeyHints.instance.m_buildHints;
        if (!root.activeInHierarchy)
        {
            output.WriteLine("hints: hidden");
            return;
        }
        output.WriteLine("hints:");
        Transform keyboard = root.transform.Find("Keyboard");
        for (int i = 0; i < keyboard.childCount; i++)
        {
            Transform item = keyboard.GetChild(i);
            if (item.gameObject.activeSelf)
            {
                output.WriteLine("  " + item.name + ": " + string.Join(" ", Texts(item)));
            }
        }
        foreach (CanvasGroup row in root.GetComponentsInChildren<CanvasGroup>().Where(group => group.alpha > 0f))
        {
            List<string> texts = Texts(row.transform);
            output.WriteLine("  " + texts.FirstOrDefault() + ": " + string.Join(" ", texts.Skip(1)));
        }
    }

    private static void ShowPanel(TextWriter output)
    {
        Hud hud = Hud.instance;
        if (!hud.m_buildHud.activeInHierarchy)
        {
            output.WriteLine("panel: hidden");
            return;
        }
        output.WriteLine("panel: " + hud.m_buildSelection.text + (hud.m_pieceDescription.text.Length > 0 ? " - " + hud.m_pieceDescription.text : ""));
        foreach (GameObject slot in hud.m_requirementItems.Where(slot => slot.activeSelf))
        {
            TMP_Text amount = slot.transform.Find("res_amount").GetComponent<TMP_Text>();
            output.WriteLine("  " + slot.transform.Find("res_name").GetComponent<TMP_Text>().text + (amount.text.Length > 0 ? " " + amount.text : "")
                + (amount.color.Equals(Color.red) ? " (red)" : ""));
        }
    }

    private static bool IsBuilt(Piece piece)
    {
        ZNetView view = piece.GetComponent<ZNetView>();
        return view != null && view.IsValid();
    }

    private static List<string> Texts(Transform item)
    {
        return item.GetComponentsInChildren<TMP_Text>().Select(text => text.text).Where(text => text.Length > 0).ToList();
    }

    private static string Pose(GameObject go)
    {
        return Utils.GetPrefabName(go) + " " + Position(go.transform.position) + " yaw " + (Mathf.RoundToInt(go.transform.rotation.eulerAngles.y) % 360);
    }

    // The ZDO ints saved under a name, as name=value.
    private static string Data(ZDO zdo)
    {
        return string.Concat(ZDOExtraData.Pairs<int>(zdo.m_uid)
            .Where(pair => StringExtensionMethods.s_names.ContainsKey(pair.Key))
            .Select(pair => " " + StringExtensionMethods.s_names[pair.Key] + "=" + pair.Value)
            .OrderBy(text => text, StringComparer.Ordinal));
    }

    private static string Stacks(List<ItemDrop.ItemData> items)
    {
        return items.Count == 0 ? "empty" : string.Join(", ", items.Select(item => item.m_dropPrefab.name + " " + item.m_stack));
    }

    private static string Position(Vector3 p) => Number(p.x) + " " + Number(p.y) + " " + Number(p.z);

    private static string Number(float value) => (Math.Round(value, 2) + 0.0).ToString("0.00", CultureInfo.InvariantCulture);
}
