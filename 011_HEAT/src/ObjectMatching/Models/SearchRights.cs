/*
 * Serializable view, edit, delete and publish flags for a search; each one defaults to false.
 */
using System;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class SearchRights
    {
        public bool View { get; set; }

        public bool Edit { get; set; }

        public bool Delete { get; set; }

        public bool Publish { get; set; }
    }
}
