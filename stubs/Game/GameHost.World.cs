// Stand-in for the game's world scene: the item and piece prefabs (under an inactive holder, in ZNetScene),
// the ground, the HUD, the local player with the hammer, and the camera.
using System.Linq;
using UnityEngine;

public partial class GameHost
{
    private const Piece.UsageTagFlags Construction = Piece.UsageTagFlags.Construction;

    private static void BuildWorld()
    {
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        new ZDOMan();
        new GameObject("_GameMain", typeof(Game), typeof(ZoneSystem), typeof(MaterialMan));

        ItemDrop wood = MakeItem(holder, "Wood", "$item_wood", 50);
        ItemDrop stone = MakeItem(holder, "Stone", "$item_stone", 50);
        ItemDrop resin = MakeItem(holder, "Resin", "$item_resin", 50);
        ItemDrop roundLog = MakeItem(holder, "RoundLog", "$item_roundlog", 50);
        ItemDrop hammer = MakeItem(holder, "Hammer", "$item_hammer", 1);
        ItemDrop flint = MakeItem(holder, "Flint", "$item_flint", 50);
        ItemDrop coal = MakeItem(holder, "Coal", "$item_coal", 50);
        PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(holder.transform, false);
        ItemDrop.SharedData tool = hammer.m_itemData.m_shared;
        tool.m_buildPieces = table;
        tool.m_useDurability = true;
        tool.m_attack.m_attackStamina = 5f;
        tool.m_attack.m_attackAnimation = "swing_hammer";

        Piece repair = MakePiece(holder, "piece_repair", "$piece_repair", Piece.PieceCategory.Misc, 0, null, Vector3.zero, Vector3.zero);
        repair.m_repairPiece = true;
        Piece workbench = MakePiece(holder, "piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, Piece.UsageTagFlags.Crafting,
            null, new Vector3(1.5f, 1f, 1f), new Vector3(0f, 0.5f, 0f), (wood, 10));
        CraftingStation station = workbench.gameObject.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_icon = workbench.m_icon;
        Piece chest = MakePiece(holder, "piece_chest_wood", "$piece_chestwood", Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Misc,
            station, new Vector3(1f, 0.8f, 0.6f), new Vector3(0f, 0.4f, 0f), (wood, 10));
        chest.gameObject.AddComponent<Container>();
        table.m_pieces.AddRange(new[]
        {
            repair,
            Snaps(MakePiece(holder, "wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, Construction | Piece.UsageTagFlags.Structures,
                station, new Vector3(2f, 0.2f, 2f), new Vector3(0f, 0.1f, 0f), (wood, 2)), -1, 0.2f, -1, 1, 0.2f, -1, -1, 0.2f, 1, 1, 0.2f, 1),
            Snaps(MakePiece(holder, "wood_wall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, Construction | Piece.UsageTagFlags.Walls,
                station, new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), (wood, 2)), -1, 0, 0, 1, 0, 0, -1, 2, 0, 1, 2, 0),
            Snaps(MakePiece(holder, "wood_beam", "$piece_woodbeam", Piece.PieceCategory.BuildingWorkbench, Construction | Piece.UsageTagFlags.WoodSupport,
                station, new Vector3(2f, 0.2f, 0.2f), Vector3.zero, (wood, 2)), -1, 0, 0, 1, 0, 0),
            Snaps(MakePiece(holder, "stone_wall", "$piece_stonewall", Piece.PieceCategory.BuildingWorkbench, Construction | Piece.UsageTagFlags.Walls,
                station, new Vector3(2f, 1f, 0.5f), new Vector3(0f, 0.5f, 0f), (stone, 6)), -1, 0, 0, 1, 0, 0, -1, 1, 0, 1, 1, 0),
            Snaps(MakePiece(holder, "wood_pole_log", "$piece_woodpolelog", Piece.PieceCategory.BuildingWorkbench, Construction | Piece.UsageTagFlags.WoodSupport,
                station, new Vector3(0.2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), (roundLog, 2)), 0, 0, 0, 0, 2, 0),
            workbench,
            chest,
            MakePiece(holder, "piece_torch", "$piece_groundtorch", Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Light,
                station, new Vector3(0.2f, 1.5f, 0.2f), new Vector3(0f, 0.75f, 0f), (wood, 1), (resin, 2)),
            MakePiece(holder, "piece_bench", "$piece_bench", Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Comfort,
                station, new Vector3(1.5f, 0.5f, 0.5f), new Vector3(0f, 0.25f, 0f), (wood, 4)),
        }.Select(piece => piece.gameObject));

        var scene = new GameObject("_NetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(table.m_pieces.Concat(new[] { wood, stone, resin, roundLog, hammer, flint, coal }.Select(item => item.gameObject)));
        scene.SetActive(true);

        var ground = new GameObject("Ground", typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider groundBox = ground.AddComponent<BoxCollider>();
        groundBox.center = new Vector3(0f, -0.5f, 0f);
        groundBox.size = new Vector3(2000f, 1f, 2000f);

        Hud.Create();
        Player player = MakePlayer();
        foreach (GameObject piece in table.m_pieces)
        {
            player.AddKnownPiece(piece.GetComponent<Piece>());
        }
        Give("Hammer", 1);
        player.EquipItem(player.GetInventory().GetAllItems().Find(item => item.m_shared.m_buildPieces == table));
        player.SetSelectedPiece(table.m_pieces[1].GetComponent<Piece>());
        new GameObject("GameCamera", typeof(GameCamera));
        Aim(new Vector3(0f, 0f, 4f));
    }

    private static ItemDrop MakeItem(GameObject holder, string name, string token, int maxStack)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = token;
        item.m_itemData.m_shared.m_maxStackSize = maxStack;
        item.m_itemData.m_dropPrefab = go;
        return item;
    }

    // A piece prefab: network view, piece, health and one box collider on the piece layer.
    private static Piece MakePiece(GameObject holder, string name, string token, Piece.PieceCategory category, Piece.UsageTagFlags usage,
        CraftingStation station, Vector3 size, Vector3 center, params (ItemDrop item, int amount)[] resources)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        piece.m_icon.name = name;
        piece.m_category = category;
        piece.m_usage = usage;
        piece.m_craftingStation = station;
        piece.m_resources = resources.Select(resource => new Piece.Requirement { m_resItem = resource.item, m_amount = resource.amount }).ToArray();
        if (size != Vector3.zero)
        {
            go.AddComponent<WearNTear>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
        }
        return piece;
    }

    private static Player MakePlayer()
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.SetActive(true);
        return player;
    }

    // Adds children tagged "snappoint" at the given local points (x, y, z triples).
    private static Piece Snaps(Piece piece, params float[] points)
    {
        for (int i = 0; i + 2 < points.Length; i += 3)
        {
            var point = new GameObject("_snappoint") { tag = "snappoint" };
            point.transform.SetParent(piece.transform, false);
            point.transform.localPosition = new Vector3(points[i], points[i + 1], points[i + 2]);
        }
        return piece;
    }
}
