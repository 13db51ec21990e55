// Stand-in for Jotunn's CustomPiece: a piece prefab another mod added, with the mod that added it.
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, BepInPlugin sourceMod)
        {
            PiecePrefab = piecePrefab;
            SourceMod = sourceMod;
        }

        public GameObject PiecePrefab { get; }
        public BepInPlugin SourceMod { get; }
    }
}
