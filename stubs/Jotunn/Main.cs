// Stand-in for Jotunn's own plug-in: patches the build menu's usage list so custom piece categories
// show as tags, and adds the script command `modpiece PREFAB NEWNAME MODNAME [ITEM N ...]` (another mod
// adding a piece through Jotunn, with its own recipe when items are given).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        private static GameObject _prefabHolder;

        /// <summary>
        /// Jotunn's own Awake sets up its managers; this stub only applies every Harmony patch
        /// found in its assembly and registers the script command.
        /// </summary>
        private void Awake()
        {
            new Harmony("com.jotunn.jotunn").PatchAll(typeof(Main).Assembly);
            GameHost.Commands["modpiece"] = AddModPiece;
        }

        private void AddModPiece(string[] args, TextWriter output)
        {
            GameObject original = args.Length >= 3 && args.Length % 2 == 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
            Player player = Player.m_localPlayer;
            if (original == null || player == null || player.m_buildPieces == null)
            {
                Logger.LogWarning("modpiece: no such prefab, or no player with a hammer (modpiece PREFAB NEWNAME MODNAME [ITEM N ...])");
                return;
            }

            if (_prefabHolder == null)
            {
                _prefabHolder = new GameObject("Jotunn_Prefabs");
                _prefabHolder.SetActive(false);
                DontDestroyOnLoad(_prefabHolder);
            }
            GameObject prefab = Instantiate(original, Vector3.zero, Quaternion.identity, _prefabHolder.transform);
            prefab.name = args[1];
            if (args.Length > 3)
            {
                prefab.GetComponent<Piece>().m_resources = Enumerable.Range(0, (args.Length - 3) / 2).Select(i => new Piece.Requirement
                {
                    m_resItem = ZNetScene.instance.GetPrefab(args[3 + 2 * i]).GetComponent<ItemDrop>(),
                    m_amount = int.Parse(args[4 + 2 * i]),
                }).ToArray();
            }

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, new BepInPlugin("mod." + args[2].ToLowerInvariant(), args[2], "1.0.0")));
            ZNetScene.instance.AddPrefab(prefab);
            player.m_buildPieces.m_pieces.Add(prefab);
            player.UpdateAvailablePiecesList();
            Logger.LogInfo("Added piece " + args[1] + " from " + args[2]);
        }

        /// <summary>Each custom category with available pieces is a tag after the usage tags: tag id = m_usageTags.Length + its index.</summary>
        [HarmonyPatch(typeof(ByUsagePieceList))]
        private static class CategoryTags
        {
            [HarmonyPostfix]
            [HarmonyPatch("UpdateAvailableTags")]
            private static void UpdateAvailableTags(ByUsagePieceList __instance, PieceTable pieceTable)
            {
                for (int i = 0; i < PieceManager.Instance.Categories.Count; i++)
                {
                    if (PiecesOf(pieceTable, i).Any())
                    {
                        __instance.m_availableTags.Add(__instance.m_usageTags.Length + i);
                    }
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch("GetAvailablePiecesWithTag")]
            private static void GetAvailablePiecesWithTag(ByUsagePieceList __instance, int tagId, PieceTable pieceTable, IList<Piece> resultOut)
            {
                int index = tagId - __instance.m_usageTags.Length;
                if (index >= 0 && index < PieceManager.Instance.Categories.Count)
                {
                    foreach (Piece piece in PiecesOf(pieceTable, index))
                    {
                        resultOut.Add(piece);
                    }
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch("GetTagDisplayName")]
            private static void GetTagDisplayName(ByUsagePieceList __instance, int index, ref string __result)
            {
                if (index < 0 || index >= __instance.m_availableTags.Count)
                {
                    return;
                }
                int category = __instance.m_availableTags[index] - __instance.m_usageTags.Length;
                if (category >= 0 && category < PieceManager.Instance.Categories.Count)
                {
                    __result = PieceManager.Instance.Categories[category];
                }
            }

            private static IEnumerable<Piece> PiecesOf(PieceTable pieceTable, int index)
            {
                Piece.PieceCategory category = PieceManager.CategoryAt(index);
                return pieceTable == null ? Enumerable.Empty<Piece>() : pieceTable.m_availablePieces.Where(piece => piece != null && piece.m_category == category);
            }
        }
    }
}
