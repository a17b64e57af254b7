/*
 * ZDO field ids and RPC names for panes; stable hashing gives every client the same field ids.
 */
namespace ChurchGlass.Gameplay
{
    static class Keys
    {
        public static readonly int Color   = "sg_color".GetStableHashCode();
        public static readonly int Outline = "sg_outline".GetStableHashCode();
        public static readonly int Units   = "sg_units".GetStableHashCode();
        public const string RpcCut      = "sg_Cut";
        public const string RpcSetColor = "sg_SetColor";
    }
}
