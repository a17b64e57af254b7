// Small working replacement of the Jotunn library for the ChurchGlass mod: the recipe that crafts
// a custom item.
namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        internal CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }
    }
}
