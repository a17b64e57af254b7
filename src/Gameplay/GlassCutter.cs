namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// Marks the handheld that cuts glass; <see cref="Tool"/> says which kind of cut it makes.
    /// </summary>
    public class GlassCutter : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The key guide reads this to choose which setting and key it shows.
        /// </summary>
        public ChurchGlass.Core.CutTool Tool;
    }
}
