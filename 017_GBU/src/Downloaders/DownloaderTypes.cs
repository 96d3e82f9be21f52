/*
 * Four download source kinds, numbered 0 to 3 in declared order.
 */
namespace GBU.Downloaders
{
    public enum DownloaderTypes
    {
        FTP,
        Web,
        Shared,
        Manual
    }
}
