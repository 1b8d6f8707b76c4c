// Small replacement for Jotunn's PieceConfig and RequirementConfig: what a custom piece is called and costs.
using System;
using UnityEngine;
using Jotunn.Managers;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        /// <summary>Name token of the piece, e.g. "$piece_name".</summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Tool whose build menu lists the piece, e.g. "Hammer".</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, its item looked up among the game's prefabs.</summary>
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
                throw new InvalidOperationException("No item prefab '" + Item + "' for a piece requirement.");
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
