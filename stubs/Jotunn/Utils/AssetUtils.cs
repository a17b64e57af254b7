// Small working replacement of the Jotunn library for the ChurchGlass mod: loading pictures.
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// Decodes PNG (or other image) bytes into the texture, which takes the picture's size;
        /// false when the bytes are no readable image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }
}
