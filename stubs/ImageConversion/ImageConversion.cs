/*
 * Stand-in for the engine's image module (assembly UnityEngine.ImageConversionModule). LoadImage
 * decodes a PNG with StbImageSharp and loads its pixels into the texture, resized to the image.
 * Data that is no image throws.
 */
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Textures keep their bottom row first.
            StbImage.stbi_set_flip_vertically_on_load(1);
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            tex.Reinitialize(image.Width, image.Height);
            tex.LoadRawTextureData(image.Data);
            return true;
        }
    }
}
