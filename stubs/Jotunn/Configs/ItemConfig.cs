// Small working replacement of the Jotunn library for the ChurchGlass mod: what a CustomItem
// changes on its clone and the recipe it gets.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Unset (null) values leave the cloned item as it was.</summary>
    public class ItemConfig
    {
        /// <summary>The item's name token, e.g. "$sg_glass_ruby".</summary>
        public string Name;
        /// <summary>Not used: nothing here shows an item's description.</summary>
        public string Description;
        public float? Weight;
        public int? StackSize;
        /// <summary>Replaces the item's icons when set.</summary>
        public Sprite Icon;

        /// <summary>Prefab name of the station the recipe needs; empty for none.</summary>
        public string CraftingStation;
        /// <summary>How many items one craft yields.</summary>
        public int Amount = 1;

        /// <summary>The recipe's ingredients; an item with none gets no recipe.</summary>
        internal List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}
