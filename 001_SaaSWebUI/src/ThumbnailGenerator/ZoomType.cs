/*
 * Zoom modes, where NoZoom, None and NONE are one value, zero, and FitToMaxSize and Proportional
 * follow as 1 and 2.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    public enum ZoomType
    {
        NoZoom = 0,
        None = NoZoom,
        NONE = NoZoom,
        FitToMaxSize,
        Proportional
    }
}
