namespace ChurchGlass.Gameplay
{
    // Network names shared by the panes.
    internal static class Keys
    {
        public const string RpcSetColor = "sg_SetColor";
        /// <summary>
        /// The hash of the ZDO key is computed once; every peer computes the same value.
        /// </summary>
        public static readonly int Color = "sg_color".GetStableHashCode();
    }
}
