using System;

namespace HEAT.ImageManager
{
    /// <summary>
    /// An image found either as a file (FilePath) or as stored bytes (Buffer).
    /// </summary>
    public class ImageInfo
    {
        public string Name { get; set; }

        public string FilePath { get; set; }

        public byte[] Buffer { get; set; }

        public string ContentType { get; set; }

        public DateTime LastMod { get; set; }
    }
}
