/*
 * Declares an empty serializable class with no members.
 */
using System;

namespace SaaS.Shared.Thumbnails
{
    [Serializable]
    public class ThumbMarkup
    {
    }
}
