/*
 * Collage layouts; Diagonal is the only one defined.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    public enum CollageLayout
    {
        Diagonal
    }
}
