// Small working replacement of the Jotunn library for the ChurchGlass mod: what a CustomPiece
// changes on its clone and where it is offered for building.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Unset (null or empty) values leave the cloned piece as it was.</summary>
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;

        /// <summary>The piece table the piece is added to, named after its tool, e.g. "Hammer".</summary>
        public string PieceTable;
        /// <summary>A build category of the mod's own, which gets its own tab.</summary>
        public string Category;
        /// <summary>Prefab name of the station that has to be near.</summary>
        public string CraftingStation;

        /// <summary>The build cost; a piece with none keeps the cost of its base.</summary>
        internal List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}
