// Small working replacement of the Jotunn library for the ChurchGlass mod: one ingredient of an
// item recipe or a piece, named by the item's prefab name.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        /// <summary>Prefab name of the item, e.g. "Crystal".</summary>
        public string Item;
        public int Amount;
        /// <summary>Extra amount per quality level when the item is upgraded.</summary>
        public int AmountPerLevel;
        /// <summary>Whether the item comes back when the piece is taken down.</summary>
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, or null (with a warning) when no item has this name.</summary>
        public Piece.Requirement GetRequirement()
        {
            ItemDrop drop = Lookup.Item(Item);
            if (drop == null)
            {
                Main.Log.LogWarning("Requirement: no item named '" + Item + "'.");
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover
            };
        }
    }
}
