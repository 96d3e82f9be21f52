/*
 * An enumeration of thumbnail generator exception types that declares no named values.
 */
namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public enum ThumbnailGeneratorExceptionType
    {
    }
}
