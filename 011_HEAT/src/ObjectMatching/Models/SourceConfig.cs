/*
 * Serializable display settings for a search source: its table, title and preview fields, and its
 * buttons, which start as an empty list.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class SourceConfig
    {
        public string TableRef { get; set; }

        public string TitleField { get; set; }

        public string PreviewField { get; set; }

        public List<ObjectMatchingButton> Buttons { get; set; } = new List<ObjectMatchingButton>();
    }
}
