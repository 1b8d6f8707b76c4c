// Small replacement for Jotunn's PieceManager: makes custom pieces creatable by the game and buildable with their tool.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        private PieceManager()
        {
            // A newly started world has a new ZNetScene and item set: register the pieces there again.
            ZNetScene.OnPrefabsReady += () => m_pieces.ForEach(Register);
        }

        /// <summary>Registers the piece with the running game (now, and in every world started later); false if it was added before.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null)
                return false;
            if (m_pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
                return false;
            m_pieces.Add(customPiece);
            Register(customPiece);
            return true;
        }

        private static void Register(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                if (!scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
            PieceTable table = FindPieceTable(customPiece.PieceTable);
            if (table != null && !table.m_pieces.Contains(prefab))
                table.m_pieces.Add(prefab);
        }

        /// <summary>The build pieces of the tool item of that name (e.g. "Hammer"), or a PieceTable prefab of that name.</summary>
        private static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
                return null;
            ItemDrop tool = prefab.GetComponent<ItemDrop>();
            return tool != null ? tool.m_itemData.m_shared.m_buildPieces : prefab.GetComponent<PieceTable>();
        }
    }
}
