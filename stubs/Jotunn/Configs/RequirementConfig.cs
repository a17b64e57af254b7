// Small working replacement of the Jotunn library for the ChurchGlass mod: one ingredient of an
// item recipe or a piece, named by the item's prefab name.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        private readonly string _item;
        private readonly int _amount;
        private readonly bool _recover;

        /// <summary>
        /// item is a prefab name, e.g. "Crystal"; recover: whether the item comes back when the
        /// piece is taken down. amountPerLevel is not kept: nothing here upgrades items.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            _item = item;
            _amount = amount;
            _recover = recover;
        }

        /// <summary>The game's requirement, or null (with a warning) when no item has this name.</summary>
        internal Piece.Requirement GetRequirement()
        {
            ItemDrop drop = Lookup.Item(_item);
            if (drop == null)
            {
                Main.Log.LogWarning("Requirement: no item named '" + _item + "'.");
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = _amount,
                m_recover = _recover
            };
        }
    }
}
