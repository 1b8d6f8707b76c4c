// Small replacement for Jotunn's CustomPiece: a copy of a game piece under a new name with its config applied.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>The copied prefab; null when the base prefab does not exist.</summary>
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }

        public CustomPiece(string name, string basePieceName, PieceConfig config)
        {
            PieceTable = config.PieceTable;
            Category = config.Category;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePieceName);
            if (basePrefab == null)
            {
                Console.WriteLine("[Error  :Jotunn] No base prefab '" + basePieceName + "' for piece '" + name + "'.");
                return;
            }
            Piece.Requirement[] requirements = (config.Requirements ?? new RequirementConfig[0]).Select(r => r.GetRequirement()).ToArray();

            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            if (config.Name != null)
                Piece.m_name = config.Name;
            if (config.Description != null)
                Piece.m_description = config.Description;
            Piece.m_resources = requirements;
        }
    }
}
